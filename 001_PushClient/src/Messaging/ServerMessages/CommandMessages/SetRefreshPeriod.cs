/*
 * Parses an incoming command that sets the refresh period. ParseMessage keeps field ordinal 2 as
 * RefreshPeriodMS, and MessageDetail reports it.
 */
using PushTechnology.DiffusionCore.Messaging.Topic;
using System.Text.RegularExpressions;

namespace Push.Client.Messaging.ServerMessages.CommandMessages
{
    public class SetRefreshPeriod : MessageBase<SetRefreshPeriod>
    {
        public SetRefreshPeriod(){}
        public int RefreshPeriodMS{get;private set;}

        public override SetRefreshPeriod ParseMessage(CALLETIXTopicMessageParser messageParser, Match regexMatch)
        {
            // The do-while handles the current record before checking for another. Unknown
            // ordinals are skipped, and the value stays zero if ordinal 2 is absent.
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
