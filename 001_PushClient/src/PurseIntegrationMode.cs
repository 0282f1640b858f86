/*
 * Purse integration modes; Undefined is 0, so an unset value reads as Undefined.
 */
namespace Push.Client
{
	public enum PurseIntegrationMode
	{
		Undefined = 0,
		SinglePurse = 1,
		FundsTransfer = 2,
	}
}
