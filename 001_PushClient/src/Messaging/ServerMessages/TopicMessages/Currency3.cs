/*
 * Parses a market's for-side and against-side amounts. Regex groups 1 and 2 give the market id and
 * currency. Ordinals 1 and 2 of the record stream then fill the two amounts, and each name is
 * noted in SetInMessage. MessageDetail reports each amount through HasProperty under those same
 * names, so the names link arrival to output.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Push.Client.Messaging.ServerMessages.TopicMessages
{
    public class Currency3 : MessageBase<Currency3>
    {
        #region Properties

        public decimal ForSideAmount { get; private set; }

        public decimal AgainstSideAmount { get; private set; }

        public long MarketId { get; private set; }

        public string Currency { get; private set; }

        #endregion Properties

        #region Parsing and Formatting

        public override Currency3 ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            try
            {
                // An empty or non-numeric group 1 makes Convert.ToInt64 throw. It is logged and
                // rethrown, so no records are read for that topic.
                MarketId = Convert.ToInt64(match.Groups[1].Value);
                Currency = match.Groups[2].Value;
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
                        ForSideAmount = value.ParseDecimalRecordNVP();
                        // These names must stay identical to the strings passed to HasProperty in
                        // MessageDetail.
                        SetInMessage.Add("ForSideAmount");
                        break;
                    case 2:
                        AgainstSideAmount = value.ParseDecimalRecordNVP();
                        SetInMessage.Add("AgainstSideAmount");
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }

        protected override string MessageDetail()
        {
            var sb = new StringBuilder();
            // Only the two amounts are printed; the market id and currency are left out of this
            // text.
            sb.AppendFormat("ForSideAmount: {0} | AgainstSideAmount: {1} ", 
                            HasProperty("ForSideAmount", ForSideAmount),
                            HasProperty("AgainstSideAmount", AgainstSideAmount));
            return sb.ToString();
        }

        #endregion Parsing and Formatting
    }
}
