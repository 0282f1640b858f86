/*
 * Maps result names to explicit integer codes, with Success as 0; values are not in declaration
 * order, e.g. EventClassifierDoesNotExist is 5, after 308 and 531. Casting an unlisted integer
 * still yields an unnamed value.
 */
namespace Push.Client
{
	public enum ReturnCode
	{
		Success = 0,
		ResourceError = 1,
		SystemError = 2,
		PunterSuspended = 208,
		UnacceptableIPAddress = 437,
		PunterNotRegisteredToIntegrationPartner = 500,
		IntegrationPartnerDoesNotExist = 504,
		PartnerTokenNotAuthenticated = 511,
		SessionTokenNotAuthenticated = 512,
		PunterIntegrationPartnerMismatch = 513,
		SessionTokenNoLongerValid = 514,
		UsernameDoesNotExist = 518,
		PasswordAuthenticationNotAllowed = 521,
		IncorrectVersionNumber = 308,
		DeprecatedAPIVersion = 531,
		PunterNotAuthenticated = 612,
		EventClassifierDoesNotExist = 5,
		ConcurrentSessionLimitReached = 671,
		ConnectionInInvalidState = 672,
		PunterIsBanned = 675,
	}
}
