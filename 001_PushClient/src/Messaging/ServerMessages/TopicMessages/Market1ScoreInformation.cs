/*
 * Reads one score entry, a time and the raw score text, from the parser that Market1 passes in for
 * each ordinal-2 marker. It uses the same loop as the message classes but keeps no record of which
 * fields arrived, so a field that is not received stays null.
 */
using System;
using System.Text;

namespace Push.Client.Messaging.ServerMessages.TopicMessages
{
    public class Market1ScoreInformation : IMessageItem<Market1ScoreInformation>
    {
        public DateTime? OccurredAt { get; private set; }
        public string Score { get; private set; }

        #region Public methods
        /// <summary>
        /// Returns this instance; the loop ends only when readNextRecord returns false, leaving the
        /// shared parser at the point where it stopped.
        /// </summary>
        public Market1ScoreInformation ParseItem(CALLETIXTopicMessageParser messageParser, int iteration)
        {
            int ordinal;
            string fieldValue;

            do
            {
                Marker fieldInformation = messageParser.moveNextOrdinal();

                ordinal = fieldInformation.FieldOrdinal;

                fieldValue = messageParser.getFieldValue();

                switch (ordinal)
                {
                    // If a message carries this ordinal more than once, only the last value is
                    // kept.
                    case 1://MarketScoreInformation_OccurredAt
                        OccurredAt = fieldValue.ParseDateTimeRecordNVP();
                        break;
                    // Stored as raw field text, with no parsing.
                    case 2://MarketScoreInformation_Score
                        Score = fieldValue;
                        break;
                    default:
                        break;
                }
            }while (messageParser.readNextRecord());
                return this;
        }

        /// <summary>
        /// Generate a string of the contents of the class fields
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            string toBeAppendedField = "| Score - Occurred At: {0} Score: {1} |";

            sb.AppendFormatLine(toBeAppendedField, OccurredAt, Score);

            return sb.ToString();
        }
        #endregion
    }
}
