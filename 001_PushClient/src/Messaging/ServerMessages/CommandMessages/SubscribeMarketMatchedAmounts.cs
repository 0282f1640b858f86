/*
 * Reads the reply to a matched amounts subscription with the same record walk as the other
 * subscribe replies. Ordinal 2 sets the subscription id, and ordinal 3 becomes a list of inactive
 * market ids split on '~'. Any other ordinal passes through untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ServiceUtilities;

namespace Push.Client.Messaging.ServerMessages.CommandMessages
{
    public class SubscribeMarketMatchedAmounts:MessageBase<SubscribeMarketMatchedAmounts>
    {
        #region Properties

        public long SubscriptionId { get; private set; }

        /// <summary>
        /// This is null until ordinal 3 is parsed; MessageDetail prints "Not Set" in that case
        /// instead of an empty join.
        /// </summary>
        public List<Int64> InactiveMarkets { get; private set; }

        #endregion

        #region Overrides of MessageBase<SubscribeMarketMatchedAmounts>

        protected override string MessageDetail()
        {
            return String.Concat("Inactive Markets: ", InactiveMarkets != null ? InactiveMarkets.Join("~") : "Not Set",
                                 " | Subscription Id: ", SubscriptionId);
        }

        public override SubscribeMarketMatchedAmounts ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            do
            {
                Marker marker = messageParser.moveNextOrdinal();
                String value = messageParser.getFieldValue();

                switch (marker.FieldOrdinal)
                {
                    case 2:
                        SubscriptionId = value.ParseInt64RecordNVP();
                        break;
                    case 3:
                        // With "5~~9" the empty middle token is removed, leaving 5 and 9; an empty
                        // value gives a non-null empty list.
                        String[] sids = value.Split(new[] { '~' }, StringSplitOptions.RemoveEmptyEntries);

                        // Creating the list here means a second ordinal 3 record discards the ids
                        // from the first.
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
