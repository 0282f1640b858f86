/*
 * Session kinds numbered 0 to 5, with Undefined as the default 0.
 */
namespace Push.Client
{
	public enum SessionState
	{
		Undefined = 0,
		NoSession = 1,
		AnonymousSession = 2,
		PunterSession = 3,
		TelebetSession = 4,
		TelebetUserSession = 5,
	}
}
