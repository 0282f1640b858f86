/*
 * Parses an incoming refresh-period command. ParseMessage walks the parser's records and keeps the
 * value at field ordinal 2 as RefreshPeriodMS, which MessageDetail then reports.
 */
using PushTechnology.DiffusionCore.Messaging.Topic;
using System.Text.RegularExpressions;

namespace Push.Client.Messaging.ServerMessages.CommandMessages
{
    public class GetRefreshPeriod : MessageBase<GetRefreshPeriod>
    {
        public GetRefreshPeriod(){}

        public int RefreshPeriodMS
        {
            get;
            private set;
        }

        public override GetRefreshPeriod ParseMessage(CALLETIXTopicMessageParser messageParser, Match regexMatch)
        {
            // The do-while handles the current record before asking readNextRecord for another.
            // Unknown ordinals are skipped, and a repeated ordinal 2 leaves the last value in
            // place.
            do
            {
                var marker = messageParser.moveNextOrdinal();
                string value = messageParser.getFieldValue();
                switch (marker.FieldOrdinal)
                {
                    case 2:
                        RefreshPeriodMS = value.ParseInt32RecordNVP();
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }

        protected override string MessageDetail()
        {
            return "RefreshPeriodMS: " + RefreshPeriodMS;
        }
    }
}
