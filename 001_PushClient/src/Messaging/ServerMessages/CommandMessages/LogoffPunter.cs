/*
 * Represents an incoming logoff command with no fields. ParseMessage reads nothing from the
 * parser, and MessageDetail adds no text.
 */
using PushTechnology.DiffusionCore.Messaging.Topic;
using System.Text.RegularExpressions;

namespace Push.Client.Messaging.ServerMessages.CommandMessages
{
    public class LogoffPunter : MessageBase<LogoffPunter>
    {
        public LogoffPunter(){}

        public override LogoffPunter ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            return this;
        }

        protected override string MessageDetail()
        {
            return string.Empty;
        }
    }
}
