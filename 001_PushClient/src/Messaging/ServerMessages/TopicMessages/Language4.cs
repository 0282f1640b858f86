/*
 * Parses an event's name. Regex group 1 gives the event id, and the record stream's ordinal 1
 * gives the name, which is also noted in SetInMessage. MessageDetail shows the name through
 * HasProperty under that same key.
 */
using System;
using System.Text.RegularExpressions;

namespace Push.Client.Messaging.ServerMessages.TopicMessages
{
    public class Language4 : MessageBase<Language4>
    {
        #region Properties

        public String Name { get; private set; }

        public long EventId { get; private set; }

        #endregion Properties

        #region Parsing and Formatting

        public override Language4 ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            try
            {
                // An empty or non-numeric group makes Convert.ToInt64 throw; it is logged and
                // rethrown, so no records are read.
                EventId = Convert.ToInt64(match.Groups[1].Value);
            }
            catch (Exception e)
            {
                logger.Error("Exception matching for event id", e);
                throw;
            }

            do
            {
                Marker marker = messageParser.moveNextOrdinal();
                String value = messageParser.getFieldValue();

                switch (marker.FieldOrdinal)
                {
                    // Ordinals other than 1 are read and ignored, and a repeated ordinal 1 keeps
                    // the last value.
                    case 1:
                        Name = value;
                        SetInMessage.Add("Name");
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }

        protected override string MessageDetail()
        {
            return String.Format("| Name: {0} |", HasProperty("Name", Name));
        }

        #endregion Parsing and Formatting
    }
}
