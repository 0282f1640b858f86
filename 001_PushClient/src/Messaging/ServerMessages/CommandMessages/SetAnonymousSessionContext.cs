/*
 * Parses the context sent for an anonymous session. ParseMessage reads records until the parser
 * has no more and stores ordinal 2 as the 64-bit MaximumMessageSize that MessageDetail reports.
 */
using PushTechnology.DiffusionCore.Messaging.Topic;
using System.Text.RegularExpressions;

namespace Push.Client.Messaging.ServerMessages.CommandMessages
{
    public class SetAnonymousSessionContext : MessageBase<SetAnonymousSessionContext>
    {
        public SetAnonymousSessionContext() { }
        public long MaximumMessageSize { get; private set; }

        protected override string MessageDetail()
        {
            return "Maximum Message Size: " + MaximumMessageSize;
        }

        public override SetAnonymousSessionContext ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            // The current record is processed first. Ordinals other than 2 are ignored, and a
            // later 2 overwrites an earlier one, so the size stays zero if ordinal 2 never
            // arrives.
            do
            {
                var marker = messageParser.moveNextOrdinal();
                string value = messageParser.getFieldValue();
                switch (marker.FieldOrdinal)
                {
                    case 2:
                        this.MaximumMessageSize = value.ParseInt64RecordNVP();
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }
    }
}
