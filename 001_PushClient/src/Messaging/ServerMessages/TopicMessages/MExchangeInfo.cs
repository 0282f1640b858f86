/*
 * Reads an exchange-information message for one market from a topic update into typed properties.
 * ParseMessage first takes the market id from the first capture group of the topic match. It then
 * walks the records of the shared CALLETIXTopicMessageParser, using each record's field ordinal to
 * pick the property to fill and the parse helper to use. Each field it receives is recorded by
 * name in SetInMessage, and MessageDetail later passes those same names to HasProperty and IsSet.
 * Ordinals 21 to 24 fill a nested RedBoxMExchangeInfo object, which is created only once the first
 * of them arrives.
 */
namespace Push.Client.Messaging.ServerMessages.TopicMessages
{
    #region Using Directives

    using System;
    using System.Text;
    using System.Text.RegularExpressions;

    #endregion

    /// <summary>
    /// Market-level message whose properties have private setters, so ParseMessage is the only code
    /// here that fills them.
    /// </summary>
    public class MExchangeInfo : MessageBase<MExchangeInfo>
    {
        #region Public methods
        #region Public Properties

        /// <summary>
        /// Filled first from the topic match and replaced again if the message body also carries
        /// ordinal 1.
        /// </summary>
        public long MarketId { get; private set; }

        public MarketType MarketType { get; private set; }

        public bool IsPlayMarket { get; private set; }

        public bool CanBeInRunning { get; private set; }

        public bool ManagedWhenInRunning { get; private set; }

        public bool IsVisibleAsTradingMarket { get; private set; }

        public bool IsVisibleAsPricedMarket { get; private set; }

        public bool IsEnabledForMultiples { get; private set; }

        public bool IsCurrentlyInRunning { get; private set; }

        public MarketStatus MarketStatus { get; private set; }

        public WithdrawAction WithdrawAction { get; private set; }

        public BallotOutAction BallotOutAction { get; private set; }

        public bool CanBeDeadHeated { get; private set; }

        /// <summary>
        /// Filled by ordinal 15, while StartTime below comes from ordinal 14, so the wire order is
        /// not the declaration order.
        /// </summary>
        public int? DelayFactor { get; private set; }

        public DateTime? StartTime { get; private set; }

        public int NumberOfWinningSelections { get; private set; }

        public int WithdrawalSequenceNumber { get; private set; }

        /// <summary>
        /// Holds the raw field text; no parse helper is applied.
        /// </summary>
        public string ResultString { get; private set; }

        public int NumberOfSelections { get; private set; }

        public decimal PlacePayout { get; private set; }

        /// <summary>
        /// Stays null until a message carries one of ordinals 21 to 24.
        /// </summary>
        public RedBoxMExchangeInfo RedBoxMExchangeInfo { get; private set; }
        #endregion
        /// <summary>
        /// Returns this instance, so the caller gets back the same object the fields were written
        /// into.
        /// </summary>
        public override MExchangeInfo ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            // If the capture group is empty or not numeric, Convert.ToInt64 throws; the error is
            // logged and rethrown, so no records are read.
            try
            {
                MarketId = Convert.ToInt64(match.Groups[1].Value);
            }
            catch (Exception e)
            {
                logger.Error("Exception matching for market id", e);
                throw;
            }
            int ordinal;
            string fieldValue;

            // A do-while runs the body before readNextRecord is first called, so the parser must
            // already be on the first record when this method is entered.
            do
            {
                // The ordinal comes from moveNextOrdinal and the value from getFieldValue, in that
                // order, on each pass.
                Marker fieldInformation = messageParser.moveNextOrdinal();

                ordinal = fieldInformation.FieldOrdinal;

                fieldValue = messageParser.getFieldValue();

                // If an ordinal appears twice in one message, the later value overwrites the
                // earlier one; the name strings added here must match the ones MessageDetail
                // passes to HasProperty.
                switch (ordinal)
                {
                    case 1://MarketId
                        MarketId = fieldValue.ParseInt64RecordNVP();
                        SetInMessage.Add("MarketId");
                        break;
                    case 2://MarketType
                        MarketType = fieldValue.ParseMarketTypeRecordNVP();
                        SetInMessage.Add("MarketType");
                        break;
                    case 3://IsPlayMarket
                        IsPlayMarket = fieldValue.ParseBooleanRecordNVP();
                        SetInMessage.Add("IsPlayMarket");
                        break;
                    case 4://CanBeInRunning
                        CanBeInRunning = fieldValue.ParseBooleanRecordNVP();
                        SetInMessage.Add("CanBeInRunning");
                        break;
                    case 5://ManagedWhenInRunning
                        ManagedWhenInRunning = fieldValue.ParseBooleanRecordNVP();
                        SetInMessage.Add("ManagedWhenInRunning");
                        break;
                    case 6://IsVisibleAsTradingMarket
                        IsVisibleAsTradingMarket = fieldValue.ParseBooleanRecordNVP();
                        SetInMessage.Add("IsVisibleAsTradingMarket");
                        break;
                    case 7://IsVisibleAsPricedMarket
                        IsVisibleAsPricedMarket = fieldValue.ParseBooleanRecordNVP();
                        SetInMessage.Add("IsVisibleAsPricedMarket");
                        break;
                    case 8://IsEnabledForMultiples
                        IsEnabledForMultiples = fieldValue.ParseBooleanRecordNVP();
                        SetInMessage.Add("IsEnabledForMultiples");
                        break;
                    case 9://IsCurrentlyInRunning
                        IsCurrentlyInRunning = fieldValue.ParseBooleanRecordNVP();
                        SetInMessage.Add("IsCurrentlyInRunning");
                        break;
                    case 10://MarketStatus
                        MarketStatus = fieldValue.ParseMarketStatusRecordNVP();
                        SetInMessage.Add("MarketStatus");
                        break;
                    case 11://WithdrawAction
                        WithdrawAction = fieldValue.ParseWithdrawActionRecordNVP();
                        SetInMessage.Add("WithdrawAction");
                        break;
                    case 12://BallotOutAction
                        BallotOutAction = fieldValue.ParseBallotOutActionRecordNVP();
                        SetInMessage.Add("BallotOutAction");
                        break;
                    case 13://CanBeDeadHeated
                        CanBeDeadHeated = fieldValue.ParseBooleanRecordNVP();
                        SetInMessage.Add("CanBeDeadHeated");
                        break;
                    // Ordinal 14 is the start time and ordinal 15 the delay factor, even though
                    // the properties are declared in the other order.
                    case 14://StartTime
                        StartTime = fieldValue.ParseDateTimeRecordNVP();
                        SetInMessage.Add("StartTime");
                        break;
                    case 15://DelayFactor
                        DelayFactor = fieldValue.ParseInt32RecordNVP();
                        SetInMessage.Add("DelayFactor");
                        break;
                    case 16://NumberOfWinningSelections
                        NumberOfWinningSelections = fieldValue.ParseInt32RecordNVP();
                        SetInMessage.Add("NumberOfWinningSelections");
                        break;
                    case 17://WithdrawalSequenceNumber
                        WithdrawalSequenceNumber = fieldValue.ParseInt32RecordNVP();
                        SetInMessage.Add("WithdrawalSequenceNumber");
                        break;

                    // Stored as received, unlike the other scalar fields.
                    case 18://ResultString
                        ResultString = fieldValue;
                        SetInMessage.Add("ResultString");
                        break;
                    case 19://NumberOfSelections
                        NumberOfSelections = fieldValue.ParseInt32RecordNVP();
                        SetInMessage.Add("NumberOfSelections");
                        break;
                    case 20://PlacePayout

                        PlacePayout = fieldValue.ParseDecimalRecordNVP();
                        SetInMessage.Add("PlacePayout");
                        break;
                    // Cases 21 to 24 share this create-if-null step, so whichever red-box ordinal
                    // comes first creates the object and the later ones add to it; sub-fields that
                    // never arrive keep their defaults (false or null).
                    case 21://RedBoxMExchangeInfo_RedboxSPAvailable
                        if (RedBoxMExchangeInfo == null)
                        {
                            RedBoxMExchangeInfo = new RedBoxMExchangeInfo();
                        }
                        RedBoxMExchangeInfo.RedboxSPAvailable = fieldValue.ParseBooleanRecordNVP();
                        // All four red-box ordinals record the same single name, so the set of
                        // received names cannot show which sub-fields arrived.
                        SetInMessage.Add("RedBoxMExchangeInfo");
                        break;
                    case 22://RedBoxMExchangeInfo_BOGAvailable
                        if (RedBoxMExchangeInfo == null)
                        {
                            RedBoxMExchangeInfo = new RedBoxMExchangeInfo();
                        }
                        RedBoxMExchangeInfo.BOGAvailable = fieldValue.ParseBooleanRecordNVP();
                        SetInMessage.Add("RedBoxMExchangeInfo");
                        break;
                    case 23://RedBoxMExchangeInfo_NumberWinningPlaces
                        if (RedBoxMExchangeInfo == null)
                        {
                            RedBoxMExchangeInfo = new RedBoxMExchangeInfo();
                        }
                        RedBoxMExchangeInfo.NumberWinningPlaces = fieldValue.ParseInt32RecordNVP();
                        SetInMessage.Add("RedBoxMExchangeInfo");
                        break;
                    case 24://RedBoxMExchangeInfo_PlaceFraction
                        if (RedBoxMExchangeInfo == null)
                        {
                            RedBoxMExchangeInfo = new RedBoxMExchangeInfo();
                        }
                        RedBoxMExchangeInfo.PlaceFraction = fieldValue;
                        SetInMessage.Add("RedBoxMExchangeInfo");
                        break;
                    // Ordinals not listed here are skipped, and the loop goes on to the next
                    // record.
                    default:
                        break;
                }
            } while (messageParser.readNextRecord());
            // Reached once readNextRecord returns false.
            return this;
        }
        #endregion

        /// <summary>
        /// Builds the text in fixed groups of properties, not in ordinal order, passing each value
        /// with the name it was recorded under.
        /// </summary>
        protected override string MessageDetail()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormatLine("Market Id: {0} | Market Type: {1} | Start Time: {2} | IsPlayMarket: {3} | Multiples Enabled: {4}", 
                                HasProperty("MarketId", MarketId), 
                                HasProperty("MarketType", MarketType),
                                HasProperty("StartTime", StartTime),
                                HasProperty("IsPlayMarket", IsPlayMarket),
                                HasProperty("IsEnabledForMultiples", IsEnabledForMultiples));

            sb.AppendFormatLine("Can Be In Running: {0} | Managed When In Running: {1} | Can Be Dead Heated: {2} | Number Winning Selections: {3} | Delay Factor: {4}", 
                                HasProperty("CanBeInRunning", CanBeInRunning),
                                HasProperty("ManagedWhenInRunning", ManagedWhenInRunning),
                                HasProperty("CanBeDeadHeated", CanBeDeadHeated),
                                HasProperty("NumberOfWinningSelections", NumberOfWinningSelections),
                                HasProperty("DelayFactor", DelayFactor));

            sb.AppendFormatLine("Visible As Trading Market: {0} | Visible As Priced Market: {1} | Withdraw Action: {2} | Ballot Out Action: {3}", 
                                HasProperty("IsVisibleAsTradingMarket", IsVisibleAsTradingMarket), 
                                HasProperty("IsVisibleAsPricedMarket", IsVisibleAsPricedMarket), 
                                HasProperty("WithdrawAction", WithdrawAction), 
                                HasProperty("BallotOutAction", BallotOutAction));

            sb.AppendFormatLine("Market Status: {0} | Is Currently In Running: {1} | Withdrawal Sequence Number: {2}", 
                                HasProperty("MarketStatus", MarketStatus), 
                                HasProperty("IsCurrentlyInRunning",IsCurrentlyInRunning), 
                                HasProperty("WithdrawalSequenceNumber", WithdrawalSequenceNumber));

            sb.AppendFormatLine("Result String: {0}", HasProperty("ResultString", ResultString));

            sb.AppendFormatLine("NumberOfSelections: {0}", HasProperty("NumberOfSelections", NumberOfSelections));

            // The red-box line appears only if at least one of ordinals 21 to 24 was received in
            // this message.
            if (IsSet("RedBoxMExchangeInfo"))
            {
                if (RedBoxMExchangeInfo != null)
                {
                    sb.AppendLine("RedBoxMExchangeInfo: [" + RedBoxMExchangeInfo.ToString() + "]");
                }
                
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Holds the red-box sub-fields; the internal setters let only code in the same assembly, such
    /// as ParseMessage above, fill them.
    /// </summary>
    public class RedBoxMExchangeInfo
    {
        public bool RedboxSPAvailable { get; internal set; }
        public bool BOGAvailable { get; internal set; }
        public int? NumberWinningPlaces { get; internal set; }
        public string PlaceFraction { get; internal set; }

        /// <summary>
        /// NumberWinningPlaces and PlaceFraction show "Not Set" while null; the two flags print
        /// their value, which is false if they were never received.
        /// </summary>
        public override string ToString()
        {
            return 
                string.Format(
                    "RedboxSPAvailable Id: {0} | BOGAvailable: {1} | NumberWinningPlaces: {2} | PlaceFraction: {3}", 
                    RedboxSPAvailable, BOGAvailable, NumberWinningPlaces.HasValue ? NumberWinningPlaces.Value.ToString() : "Not Set", PlaceFraction !=null ? PlaceFraction : "Not Set");
        }
    }
}
