/*
 * Parses a market's name. Regex group 1 gives the market id, and the record stream's ordinal 1
 * gives the name, which is noted in SetInMessage. MessageDetail reports the name through
 * HasProperty under the same key.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Push.Client.Messaging.ServerMessages.TopicMessages
{
    public class Language7 : MessageBase<Language7>
    {
        #region Properties

        public String Name { get; private set; }

        public long MarketId { get; private set; }

        #endregion Properties

        #region Parsing and Formatting

        public override Language7 ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            try
            {
                // An empty or non-numeric group makes Convert.ToInt64 throw; it is logged and
                // rethrown before the record loop.
                MarketId = Convert.ToInt64(match.Groups[1].Value);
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
                    // Any other ordinal is skipped, and the last ordinal 1 record decides the
                    // name.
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
            var sb = new StringBuilder();
            sb.AppendFormat("Name: {0}",
                            HasProperty("Name", Name));
            return sb.ToString();
        }

        #endregion Parsing and Formatting
    }
}
