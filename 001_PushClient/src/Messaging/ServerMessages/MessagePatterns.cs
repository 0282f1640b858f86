/*
 * Regex constants for topic paths; each E_ group captures a numeric id, and all but CommandPattern
 * are anchored only at the end, so they match a path suffix.
 */
namespace Push.Client.Messaging.ServerMessages
{
	internal static class MessagePatterns
	{
		/// <summary>
		/// Anchored at both ends: digits then /D, e.g. 42/D.
		/// </summary>
		public const string CommandPattern = "^[0-9]+/D$";
		/// <summary>
		/// Captures the market id, two one-to-three digit numbers, one number of any length, a
		/// three-letter code and a digit from 1 to 3.
		/// </summary>
		public const string BackLayVolumeCurrencyOddsFormat = @"/M/E_([0-9]+)/MEI/MDP/(\d{1,3})_(\d{1,3})_(\d+)_([a-zA-Z]{3})_([1-3])$";
		public const string SExchangeInfo = @"/M/E_([0-9]+)/S/E_([0-9]+)/SEI$";
		public const string Selection1 = @"/M/E_([0-9]+)/S/E_([0-9]+)$";
		/// <summary>
		/// Each _1 pattern takes a two-letter code, each _2 the literal --; neither captures it.
		/// </summary>
		public const string Language5_1 = @"/M/E_([0-9]+)/S/E_([0-9]+)/SL/[a-zA-Z]{2}$";
		public const string Language5_2 = @"/M/E_([0-9]+)/S/E_([0-9]+)/SL/--$";
		public const string Language6_1 = @"/M/E_([0-9]+)/S/E_([0-9]+)/SEI/SEL/[a-zA-Z]{2}$";
		public const string Language6_2 = @"/M/E_([0-9]+)/S/E_([0-9]+)/SEI/SEL/--$";
		public const string MExchangeInfo = @"/M/E_([0-9]+)/MEI$";
		public const string Market1 = @"/M/E_([0-9]+)$";
		public const string Language7_1 = @"/M/E_([0-9]+)/ML/[a-zA-Z]{2}$";
		public const string Language7_2 = @"/M/E_([0-9]+)/ML/--$";
		public const string Language3_1 = @"/M/E_([0-9]+)/MEI/MEL/[a-zA-Z]{2}$";
		public const string Language3_2 = @"/M/E_([0-9]+)/MEI/MEL/--$";
		public const string Currency3 = @"/M/E_([0-9]+)/MEI/MMA/([a-zA-Z]{3})$";
		public const string Event1 = @"/E/E_([0-9]+)$";
		public const string Language4_1 = @"/E/E_([0-9]+)/EL/[a-zA-Z]{2}$";
		public const string Language4_2 = @"/E/E_([0-9]+)/EL/--$";
		public const string EExchangeInfo = @"/E/E_([0-9]+)/EEI$";
		public const string Language2_1 = @"/E/E_([0-9]+)/EEI/EEL/[a-zA-Z]{2}$";
		public const string Language2_2 = @"/E/E_([0-9]+)/EEI/EEL/--$";
	}
}
