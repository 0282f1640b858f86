/*
 * Parses a selection's language fields. Regex groups 1 and 2 give the market id and selection id,
 * and ordinals 1 and 2 of the record stream give the name and the selection blurb. Each field that
 * arrives is noted in SetInMessage, and MessageDetail reports both through HasProperty under the
 * same keys.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Push.Client.Messaging.ServerMessages.TopicMessages
{
    public class Language6 : MessageBase<Language6>
    {
        #region Properties

        public String Name { get; private set; }

        public String SelectionBlurb { get; private set; }

        public long MarketId { get; private set; }

        public long SelectionId { get; private set; }

        #endregion Properties

        #region Parsing and Formatting

        public override Language6 ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            try
            {
                // Group 1 is the market and group 2 the selection. Swapping them in the regex
                // would silently swap these ids, because both are plain longs.
                MarketId = Convert.ToInt64(match.Groups[1].Value);
                SelectionId = Convert.ToInt64(match.Groups[2].Value);
            }
            catch (Exception e)
            {
                // The log text mentions only the market id even when the selection id failed; the
                // rethrow keeps the original exception.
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
                        Name = value;
                        SetInMessage.Add("Name");
                        break;
                    case 2:
                        SelectionBlurb = value;
                        // "SelectionBlurb" must stay identical to the key used in MessageDetail.
                        SetInMessage.Add("SelectionBlurb");
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }

        protected override string MessageDetail()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("Name: {0} | SelectionBlurb: {1}",
                            HasProperty("Name", Name),
                            HasProperty("SelectionBlurb", SelectionBlurb));
            return sb.ToString();
        }

        #endregion Parsing and Formatting
    }
}
