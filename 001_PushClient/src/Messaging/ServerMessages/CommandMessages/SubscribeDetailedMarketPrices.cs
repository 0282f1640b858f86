/*
 * Reads the server's reply to a detailed market prices subscription. A do-while loop takes one
 * record at a time from the parser. It keeps the subscription id from ordinal 2 and the
 * tilde-separated inactive market ids from ordinal 3, and ignores every other ordinal.
 * MessageDetail turns both values into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ServiceUtilities;

namespace Push.Client.Messaging.ServerMessages.CommandMessages
{
    public class SubscribeDetailedMarketPrices : MessageBase<SubscribeDetailedMarketPrices>
    {
        public long SubscriptionId { get; private set; }

        public List<Int64> InactiveMarkets { get; private set; }

        #region Overrides

        protected override string MessageDetail()
        {
            return String.Concat("Inactive Markets: ", InactiveMarkets != null ? InactiveMarkets.Join("~") : "Not Set",
                                 " | Subscription Id: ", SubscriptionId);
        }

        public override SubscribeDetailedMarketPrices ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            do
            {
                // The do-while handles the current record before asking readNextRecord for
                // another, so the first record is always examined.
                Marker marker = messageParser.moveNextOrdinal();
                String value = messageParser.getFieldValue();

                switch (marker.FieldOrdinal)
                {
                    case 2:
                        SubscriptionId = value.ParseInt64RecordNVP();
                        break;
                    case 3:
                        // Empty tokens are dropped, so "101~~202~" yields 101 and 202, and an
                        // empty value yields an empty list; a token Convert.ToInt64 cannot read
                        // throws.
                        String[] sids = value.Split(new[] { '~' }, StringSplitOptions.RemoveEmptyEntries);

                        // A new list is made for each ordinal 3 record, so a repeated field
                        // replaces the earlier ids rather than adding to them.
                        InactiveMarkets = new List<long>();

                        sids.ToList().ForEach(d => InactiveMarkets.Add(Convert.ToInt64(d)));
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }

        #endregion
    }
}
