/*
 * Holds the outcome of a successful subscription: its id and any inactive market ids.
 */
using System;

namespace Push.Director
{
    public class MarketInfoSubscriptionEventArgs : EventArgs
    {
        public long? SubscriptionId { get; set; }
        public long[] InactiveMarkets { get; set; }

        public MarketInfoSubscriptionEventArgs()
        {
        }
    }
}
