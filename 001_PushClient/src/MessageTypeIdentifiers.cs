namespace Push.Client
{
    /// <summary>
    /// Command ids of the subscription commands; MessageDirector pairs the same ids with their
    /// replies.
    /// </summary>
    public static class MessageTypeIdentifiers
    {
        public enum To
        {
            SubscribeMarketInformation = 9,
            SubscribeDetailedMarketPrices = 10,
            SubscribeEventHeirarchy = 12,
            SubscribeMarketMatchedAmounts = 14,
            Unsubscribe = 20
        }
    }
}
