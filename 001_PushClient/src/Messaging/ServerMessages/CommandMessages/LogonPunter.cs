/*
 * Parses the logon reply into read-only properties. ParseMessage loops over the parser's records
 * and maps field ordinals 2 to 14 onto one property each through typed parse helpers.
 * MessageDetail then formats those properties for logging. Properties change only inside
 * ParseMessage, so before it runs they hold type defaults such as false, zero and null.
 */
using PushTechnology.DiffusionCore.Messaging.Topic;
using System.Text.RegularExpressions;
using System.Text;

namespace Push.Client.Messaging.ServerMessages.CommandMessages
{
    public class LogonPunter : MessageBase<LogonPunter>
    {
        public LogonPunter(){}

        /// <summary>
        /// Ordinals 2 and 3 set this flag and DebitExchangeStake in turn.
        /// </summary>
        public bool DebitSportsbookStake
        {
            get;
            private set;
        }

        public bool DebitExchangeStake
        {
            get;
            private set;
        }

        /// <summary>
        /// Ordinal 4 sets this through its own parse helper rather than a numeric or boolean parse.
        /// </summary>
        public PurseIntegrationMode PurseIntegrationMode
        {
            get;
            private set;
        }

        /// <summary>
        /// Ordinals 5, 6 and 7 feed this flag, CanPlaceAgainstSideOrders and
        /// RestrictedToFillKillOrders in that order.
        /// </summary>
        public bool CanPlaceForSideOrders
        {
            get;
            private set;
        }
        public bool CanPlaceAgainstSideOrders
        {
            get;
            private set;
        }
        public bool RestrictedToFillKillOrders
        {
            get;
            private set;
        }
        public string Currency
        {
            get;
            private set;
        }
        public string Language
        {
            get;
            private set;
        }
        /// <summary>
        /// Ordinal 10 sets this through a dedicated helper, the same way PurseIntegrationMode is
        /// set.
        /// </summary>
        public PriceFormat PriceFormat
        {
            get;
            private set;
        }
        public decimal MarketByVolumeAmount
        {
            get;
            private set;
        }
        public bool IsRetailPunter{get;private set;}
        /// <summary>
        /// The token is stored exactly as received from ordinal 13, and MessageDetail shows only
        /// whether it is set.
        /// </summary>
        public string SessionToken{get;private set;}
        /// <summary>
        /// Ordinal 14 is parsed as a 64-bit value, the same width SetAnonymousSessionContext uses
        /// for its size.
        /// </summary>
        public long MaximumMessageSize { get; private set; }

        protected override string MessageDetail()
        {
            StringBuilder sb = new StringBuilder();
            // The session token is masked so it never reaches the log text.
            sb.AppendFormatLine("DebitSportsbookStake: {0} | DebitExchangeStake: {1} | ", DebitSportsbookStake, DebitExchangeStake);
            sb.AppendFormatLine("CanPlaceForSideOrders: {0} | CanPlaceAgainstSideOrders: {1} | Currency: {2} | Language: {3} | ", CanPlaceForSideOrders, CanPlaceAgainstSideOrders, Currency, Language);
            sb.AppendFormatLine("PriceFormat: {0} | PurseIntegrationMode: {1} | IsRetailPunter: {2} | MaximumMessageSize: {3} | ", this.PriceFormat, this.PurseIntegrationMode, IsRetailPunter, MaximumMessageSize);
            sb.AppendFormatLine("Restricted to Fill Kill: {0} | Market By Volume: {1} | ", RestrictedToFillKillOrders, MarketByVolumeAmount);
            sb.AppendFormatLine("Session Token: {0}", SessionToken == null ? "Not Set" : "********");
            return sb.ToString();
        }

        public override LogonPunter ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            // Each pass reads the current record's ordinal and text before readNextRecord
            // advances, so the first record is always processed. Ordinals outside 2 to 14 are
            // ignored, and a repeated ordinal keeps its last value.
            do
            {
                var marker = messageParser.moveNextOrdinal();
                string value = messageParser.getFieldValue();

                switch (marker.FieldOrdinal)
                {
                    case 2:
                        DebitSportsbookStake = value.ParseBooleanRecordNVP();
                        break;
                    case 3:
                        DebitExchangeStake = value.ParseBooleanRecordNVP();
                        break;
                    case 4:
                        this.PurseIntegrationMode = value.ParsePurseIntegrationModeRecordNVP();
                        break;
                    case 5:
                        this.CanPlaceForSideOrders = value.ParseBooleanRecordNVP();
                        break;
                    case 6:
                        this.CanPlaceAgainstSideOrders = value.ParseBooleanRecordNVP();
                        break;
                    case 7:
                        this.RestrictedToFillKillOrders = value.ParseBooleanRecordNVP();
                        break;
                    case 8:
                        // Currency and Language are kept as raw text with no parsing or
                        // validation.
                        this.Currency = value;
                        break;
                    case 9:
                        this.Language = value;
                        break;
                    case 10:
                        this.PriceFormat = value.ParsePriceFormatRecordNVP();
                        break;
                    case 11:
                        // The amount is parsed as a decimal, unlike the integer sizes and booleans
                        // around it.
                        this.MarketByVolumeAmount = value.ParseDecimalRecordNVP();
                        break;
                    case 12:
                        IsRetailPunter = value.ParseBooleanRecordNVP();
                        break;
                    case 13:
                        SessionToken = value;
                        break;
                    case 14:
                        this.MaximumMessageSize = value.ParseInt64RecordNVP();
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }
    }
}
