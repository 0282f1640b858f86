/*
 * Reads the reply to an event hierarchy subscription by walking the parser's records in a do-while
 * loop. It keeps only the subscription id carried at ordinal 2 and skips every other ordinal.
 */
using System;
using System.Text.RegularExpressions;

namespace Push.Client.Messaging.ServerMessages.CommandMessages
{
    public class SubscribeEventHierarchy : MessageBase<SubscribeEventHierarchy>
    {
        public long SubscriptionId { get; private set; }

        #region Overrides

        protected override string MessageDetail()
        {
            return "Subscription Id: " + SubscriptionId;
        }

        public override SubscribeEventHierarchy ParseMessage(CALLETIXTopicMessageParser messageParser, Match regexMatch)
        {
            do
            {
                Marker marker = messageParser.moveNextOrdinal();
                String value = messageParser.getFieldValue();

                // If ordinal 2 never arrives, SubscriptionId keeps its default of 0, and
                // MessageDetail prints that.
                switch (marker.FieldOrdinal)
                {
                    case 2:
                        SubscriptionId = value.ParseInt64RecordNVP();
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }

        #endregion
    }
}
