/*
 * Reads exchange information for one selection in a market. ParseMessage takes the market id and
 * the selection id from the first two capture groups of the topic match. It then fills status,
 * reset count, settlement and percentage fields by ordinal from the shared parser, recording each
 * received field by name in SetInMessage. MessageDetail passes those same names to HasProperty
 * when it builds its text.
 */
namespace Push.Client.Messaging.ServerMessages.TopicMessages
{
    #region Using Directives

    using System;
    using System.Text;
    using System.Text.RegularExpressions;

    #endregion

    public class SExchangeInfo : MessageBase<SExchangeInfo>
    {
        #region Public methods
        #region Public Properties

        /// <summary>
        /// Filled first from the second capture group and replaced again if the body carries
        /// ordinal 1.
        /// </summary>
        public long SelectionId { get; private set; }

        /// <summary>
        /// Filled only from the topic match; no ordinal in the body sets it and no name for it is
        /// recorded.
        /// </summary>
        public long MarketId { get; private set; }

        public SelectionStatus SelectionStatus { get; private set; }

        public int SelectionResetCount { get; private set; }

        /// <summary>
        /// The decimal fields are nullable, and the parse helper's result is assigned to them
        /// directly.
        /// </summary>
        public decimal? WithdrawalFactor { get; private set; }

        public DateTime? SettledTime { get; private set; }

        public string ResultString { get; private set; }

        public decimal? VoidPercentage { get; private set; }

        public decimal? LeftSidePercentage { get; private set; }

        public decimal? RightSidePercentage { get; private set; }

        public string RedboxSelection { get; private set; }
        #endregion

        /// <summary>
        /// Returns this instance after readNextRecord returns false.
        /// </summary>
        public override SExchangeInfo ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            try
            {
                // A failure on either id is logged with the same message and rethrown; if the
                // second conversion fails, MarketId has already been set but no record is read.
                MarketId = Convert.ToInt64(match.Groups[1].Value);
                SelectionId = Convert.ToInt64(match.Groups[2].Value);
            }
            catch (Exception e)
            {
                logger.Error("Exception matching for market id", e);
                throw;
            }
            int ordinal;
            string fieldValue;

            // The body runs once before readNextRecord is called, so the parser must already be on
            // the first record.
            do
            {
                Marker fieldInformation = messageParser.moveNextOrdinal();

                ordinal = fieldInformation.FieldOrdinal;

                fieldValue = messageParser.getFieldValue();

                switch (ordinal)
                {

                    // An ordinal that is received again overwrites the earlier value.
                    case 1://SelectionId
                        SelectionId = fieldValue.ParseInt64RecordNVP();
                        SetInMessage.Add("SelectionId");
                        break;
                    case 2://SelectionStatus
                        SelectionStatus = fieldValue.ParseSelectionStatusRecordNVP();
                        SetInMessage.Add("SelectionStatus");
                        break;
                    case 3://SelectionResetCount
                        SelectionResetCount = fieldValue.ParseInt32RecordNVP();
                        SetInMessage.Add("SelectionResetCount");
                        break;
                    case 4://WithdrawalFactor
                        WithdrawalFactor = fieldValue.ParseDecimalRecordNVP();
                        SetInMessage.Add("WithdrawalFactor");
                        break;
                    case 5://SettledTime
                        SettledTime = fieldValue.ParseDateTimeRecordNVP();
                        SetInMessage.Add("SettledTime");
                        break;
                    // ResultString and RedboxSelection keep the raw field text.
                    case 6://ResultString
                        ResultString = fieldValue;
                        SetInMessage.Add("ResultString");
                        break;
                    case 7://VoidPercentage
                        VoidPercentage = fieldValue.ParseDecimalRecordNVP();
                        SetInMessage.Add("VoidPercentage");
                        break;
                    case 8://LeftSidePercentage
                        LeftSidePercentage = fieldValue.ParseDecimalRecordNVP();
                        SetInMessage.Add("LeftSidePercentage");
                        break;
                    case 9://RightSidePercentage
                        RightSidePercentage = fieldValue.ParseDecimalRecordNVP();
                        SetInMessage.Add("RightSidePercentage");
                        break;
                    case 10://RedboxSelection
                        RedboxSelection = fieldValue;
                        SetInMessage.Add("RedboxSelection");
                        break;
                    // Ordinals outside 1 to 10 are skipped.
                    default:
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }
        #endregion

        /// <summary>
        /// Writes four lines in a fixed order, passing each value with the name it was recorded
        /// under; the three percentages are printed as left, right, void.
        /// </summary>
        protected override string MessageDetail()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormatLine("Selection Id: {0} | Selection Status: {1}", HasProperty("SelectionId", SelectionId), HasProperty("SelectionStatus", SelectionStatus));
            sb.AppendFormatLine("Selection Reset Count: {0} | Withdrawal Factor: {1}", HasProperty("SelectionResetCount", SelectionResetCount), HasProperty("WithdrawalFactor", WithdrawalFactor));
            sb.AppendFormatLine("Settled Time: {0} | Result String: {1} | Percentages: L {2} R {3} Void {4}", HasProperty("SettledTime", SettledTime), HasProperty("ResultString", ResultString), HasProperty("LeftSidePercentage", LeftSidePercentage), HasProperty("RightSidePercentage", RightSidePercentage), HasProperty("VoidPercentage", VoidPercentage));

            sb.AppendFormatLine("RedboxSelection: {0}", HasProperty("RedboxSelection", RedboxSelection));

            return sb.ToString();
        }
    }
}
