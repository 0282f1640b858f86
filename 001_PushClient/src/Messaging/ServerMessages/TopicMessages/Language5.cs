/*
 * Parses a selection's name within a market. Regex groups 1 and 2 give the market id and selection
 * id, and the record stream's ordinal 1 gives the name. The name is noted in SetInMessage, and
 * MessageDetail reports it through HasProperty.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Push.Client.Messaging.ServerMessages.TopicMessages
{
    public class Language5 : MessageBase<Language5>
    {
        #region Properties

        public String Name { get; private set; }

        public long MarketId { get; private set; }

        public long SelectionId { get; private set; }

        #endregion Properties

        #region Parsing and Formatting

        public override Language5 ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            try
            {
                // Both ids must parse. If either Convert.ToInt64 throws, the error is logged and
                // rethrown, and the records are left unread.
                MarketId = Convert.ToInt64(match.Groups[1].Value);
                SelectionId = Convert.ToInt64(match.Groups[2].Value);
            }
            catch (Exception e)
            {
                logger.Error("Exception matching for market id", e);
                throw;
            }

            do
            {
                Marker marker = messageParser.moveNextOrdinal();
                String value = messageParser.getFieldValue();

                switch (marker.FieldOrdinal)
                {
                    case 1:
                        // The name is kept as raw text; other ordinals have no effect.
                        Name = value;
                        SetInMessage.Add("Name");
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }

        protected override string MessageDetail()
        {
            var sb = new StringBuilder();
            // Only the name is printed; the market and selection ids are left out.
            sb.AppendFormat("Name: {0}",
                            HasProperty("Name", Name));
            return sb.ToString();
        }

        #endregion Parsing and Formatting
    }
}
