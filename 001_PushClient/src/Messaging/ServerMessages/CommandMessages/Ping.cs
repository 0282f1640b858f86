/*
 * Parses an incoming ping command. ParseMessage walks the records and keeps field ordinal 2 as
 * MessagesInQueue, which MessageDetail reports.
 */
namespace Push.Client.Messaging.ServerMessages.CommandMessages
{
    using PushTechnology.DiffusionCore.Messaging.Topic;
    using System.Text.RegularExpressions;

    public class Ping : MessageBase<Ping>
    {
        public Ping()
        {
        }

        public int MessagesInQueue { get; private set; }

        protected override string MessageDetail()
        {
            return "MessagesInQueue: " + MessagesInQueue;
        }

        public override Ping ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            // The current record is handled before readNextRecord is checked. Other ordinals are
            // ignored, and a repeated ordinal 2 keeps its last value, so the count stays zero if
            // ordinal 2 never appears.
            do
            {
                var marker = messageParser.moveNextOrdinal();
                string value = messageParser.getFieldValue();
                switch (marker.FieldOrdinal)
                {
                    case 2:
                        MessagesInQueue = value.ParseInt32RecordNVP();
                        break;
                }
            } 
            while (messageParser.readNextRecord());
            
            return this;
        }
    }
}
