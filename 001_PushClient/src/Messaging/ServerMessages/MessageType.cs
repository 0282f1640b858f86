/*
 * Enumerates message kinds; NotDefined comes first, so it takes the default value 0, and the rest
 * number upward in declaration order.
 */
namespace Push.Client.Messaging.ServerMessages
{
	public enum MessageType
	{
		NotDefined,
		BackLayVolumeCurrencyOddsFormat,
		SExchangeInfo,
		Selection1,
		Language5,
		Language6,
		MExchangeInfo,
		Market1,
		Language7,
		Language3,
		Ping,
		GetRefreshPeriod,
		SetRefreshPeriod,
		LogoffPunter,
		LogonPunter,
		SetAnonymousSessionContext,
		SubscribeDetailedMarketPrices,
		SubscribeMarketInformation,
		SubscribeEventHierarchy,
		Unsubscribe,
		SubscribeMarketMatchedAmounts,
		Currency3,
		Language2,
		Language4,
		Event1,
		EExchangeInfo,
	}
}
