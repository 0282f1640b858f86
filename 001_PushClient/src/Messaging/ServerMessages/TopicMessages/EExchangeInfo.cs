/*
 * Parses an event classifier's exchange settings. The loop reads ordinal 1 as the classifier id
 * and ordinal 2 as a flag for multiples, and marks each in SetInMessage. MessageDetail prints both
 * values directly, so a value that never arrived shows as 0 or False.
 */
using System;
using System.Text.RegularExpressions;

namespace Push.Client.Messaging.ServerMessages.TopicMessages
{
    public class EExchangeInfo : MessageBase<EExchangeInfo>
    {
        #region Properties

        public Int64 EventClassifierId { get; private set; }

        public bool IsEnabledForMultiples { get; private set; }

        #endregion

        #region Overrides of MessageBase<EExchangeInfo>

        public override EExchangeInfo ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            do
            {
                // Every record is read, but ordinals other than 1 and 2 change nothing.
                Marker marker = messageParser.moveNextOrdinal();

                String value = messageParser.getFieldValue();

                switch (marker.FieldOrdinal)
                {
                    case 1:
                        EventClassifierId = value.ParseInt64RecordNVP();
                        SetInMessage.Add("EventClassifierId");
                        break;
                    case 2:
                        // "IsEnabledForMultiples" is added only when ordinal 2 is present, which
                        // lets callers tell a real false apart from an absent field.
                        IsEnabledForMultiples = value.ParseBooleanRecordNVP();
                        SetInMessage.Add("IsEnabledForMultiples");
                        break;
                }
            } while (messageParser.readNextRecord());

            return this;
        }

        protected override string MessageDetail()
        {
            return String.Format("Event Classifier Id: {0} | Enabled For Multiples: {1} |", EventClassifierId, IsEnabledForMultiples);
        }

        #endregion
    }
}
