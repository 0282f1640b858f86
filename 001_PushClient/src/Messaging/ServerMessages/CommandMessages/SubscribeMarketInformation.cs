/*
 * Reads the reply to a market information subscription. It stores the subscription id from ordinal
 * 2 and the inactive market ids from ordinal 3, where they arrive as one tilde-separated string.
 * MessageDetail prints "Not Set" for the ids when no ordinal 3 record was parsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ServiceUtilities;

namespace Push.Client.Messaging.ServerMessages.CommandMessages
{
    public class SubscribeMarketInformation : MessageBase<SubscribeMarketInformation>
    {
        #region Properties

        public long SubscriptionId { get; private set; }

        /// <summary>
        /// This stays null until an ordinal 3 record is parsed, which lets MessageDetail tell
        /// "absent" apart from "empty".
        /// </summary>
        public List<Int64> InactiveMarkets { get; private set; }

        #endregion

        #region Overrides of MessageBase<SubscribeMarketInformation>

        protected override string MessageDetail()
        {
            return String.Concat("Inactive Markets: ", InactiveMarkets != null ? InactiveMarkets.Join("~") : "Not Set",
                                 " | Subscription Id: ", SubscriptionId);
        }

        public override SubscribeMarketInformation ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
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
                        // RemoveEmptyEntries means "7~8~" gives two ids; a non-numeric or
                        // out-of-range token makes Convert.ToInt64 throw and abandons the parse.
                        String[] sids = value.Split(new[] { '~' }, StringSplitOptions.RemoveEmptyEntries);

                        // Each ordinal 3 record replaces the list, so only the last such record's
                        // ids survive.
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
