/*
 * Parses a language topic for a market. The market id comes from regex group 1, and ordinals 1 to
 * 3 of the record stream give the name, description and market blurb as raw strings. Each field
 * that arrives is noted in SetInMessage, and MessageDetail reports all three through HasProperty
 * under the same names.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Push.Client.Messaging.ServerMessages.TopicMessages
{
    public class Language3 : MessageBase<Language3>
    {
        #region Properties

        public String Name { get; private set; }

        public String Description { get; private set; }

        public String MarketBlurb { get; private set; }

        public long MarketId { get; private set; }

        #endregion Properties

        #region Parsing and Formatting

        public override Language3 ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            try
            {
                // Convert.ToInt64 throws on an empty or non-numeric group. The error is logged and
                // rethrown, so parsing stops before the record loop.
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
                    case 1:
                        // Fields are stored as received; a later record with the same ordinal
                        // overwrites the earlier value.
                        Name = value;
                        SetInMessage.Add("Name");
                        break;
                    case 2:
                        Description = value;
                        // "Description" must stay identical to the HasProperty key in
                        // MessageDetail.
                        SetInMessage.Add("Description");
                        break;
                    case 3:
                        MarketBlurb = value;
                        SetInMessage.Add("MarketBlurb");
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }

        protected override string MessageDetail()
        {
            var sb = new StringBuilder();
            // The market id is not part of this text; only the three language fields are shown.
            sb.AppendFormat("Name: {0} | Description: {1} | MarketBlurb: {2}",
                            HasProperty("Name", Name),
                            HasProperty("Description", Description),
                            HasProperty("MarketBlurb", MarketBlurb));
            return sb.ToString();
        }

        #endregion Parsing and Formatting
    }
}
