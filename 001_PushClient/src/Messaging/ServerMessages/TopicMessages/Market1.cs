/*
 * Reads a market message that holds a display order and a list of score entries. ParseMessage
 * takes the market id from the topic match and then walks the records by ordinal. Each ordinal-2
 * record passes the shared parser to a new Market1ScoreInformation, whose own loop reads the
 * following records.
 */
namespace Push.Client.Messaging.ServerMessages.TopicMessages
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;

    #endregion

    public class Market1 : MessageBase<Market1>
    {
        #region Private fields

        /// <summary>
        /// Created once with the object and never replaced; the property below returns this same
        /// list, so callers can change its contents.
        /// </summary>
        private readonly List<Market1ScoreInformation> _marketScoreInformation = new List<Market1ScoreInformation>();

        #endregion

        #region Public Properties

        public int DisplayOrder { get; private set; }

        public long MarketId { get; private set; }

        public List<Market1ScoreInformation> MarketScoreInformation
        {
            get { return _marketScoreInformation; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns this instance after all records are read; a bad market id in the match is logged
        /// and rethrown before any record is read.
        /// </summary>
        public override Market1 ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            try 
            {
                MarketId = Convert.ToInt64(match.Groups[1].Value);
            }
            catch(Exception e)
            {
                logger.Error("Exception matching for market id", e);
                throw;
            }
            int ordinal;
            string fieldValue;

            // The body runs once before readNextRecord is called, so the parser must already be on
            // a record.
            do
            {
                Marker fieldInformation = messageParser.moveNextOrdinal();

                ordinal = fieldInformation.FieldOrdinal;

                fieldValue = messageParser.getFieldValue();

                switch (ordinal)
                {
                    case 1:
                        DisplayOrder = fieldValue.ParseInt32RecordNVP();
                        SetInMessage.Add("DisplayOrder");
                        break;
                    // ParseItem keeps calling readNextRecord on the same parser until it returns
                    // false, so the records after this marker are read by the item's loop and not
                    // by this one.
                    case 2:
                        SetInMessage.Add("MarketScoreInformation");
                        MarketScoreInformation.Add(new Market1ScoreInformation().ParseItem(messageParser,fieldInformation.Iteration));
                        break;
                    default:
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }


        #endregion

        #region Protected Methods
        /// <summary>
        /// Writes the display order and then each score entry's own text, in the order the entries
        /// were added.
        /// </summary>
        protected override string MessageDetail()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("DisplayOrder: {0} | ", HasProperty("DisplayOrder", DisplayOrder));

            if (MarketScoreInformation != null)
            {
                MarketScoreInformation.ForEach((d => sb.Append(d.ToString())));
            }

            return sb.ToString();
        }
        #endregion

    }
}
