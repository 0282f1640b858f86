/*
 * Market states with explicit values 1 through 7, Inactive to Voided.
 */
namespace Push.Client
{
	public enum MarketStatus
	{
		Inactive = 1,
		Active = 2,
		Suspended = 3,
		Completed = 4,
		ResultsSet = 5,
		Settled = 6,
		Voided = 7,
	}
}
