/*
 * Builds the outgoing request for detailed market prices. Callers set the public properties, then
 * AsTopicMessage starts a message through the base class and appends one record per field under
 * fixed string keys. The scope comes from EventClassifierId, with optional market-type filters.
 * Only when no classifier is set does it come from a list of MarketIds instead. Price depth, the
 * volume filter and FetchOnly are always appended, and ToString gives a one-line summary of the
 * same properties for logging.
 */
using System;
using PushTechnology.DiffusionCore.Messaging.Topic;
using ServiceUtilities;
using System.Linq;
using System.Text;

namespace Push.Client.Messaging.ClientMessages
{
    public class SubscribeDetailedMarketPrices : ClientMessage 
    {
        public SubscribeDetailedMarketPrices():base("SubscribeDetailedMarketPrices", (int)MessageTypeIdentifiers.To.SubscribeDetailedMarketPrices)
        {
        }

        /// <summary>
        /// When this has a value it takes precedence, and MarketIds is then neither checked nor
        /// sent.
        /// </summary>
        public long? EventClassifierId { get; set; }
        public MarketType[] MarketTypesToExclude { get; set; }
        public MarketType[] MarketTypesToInclude { get; set; }
        public bool? WantDirectDescendentsOnly { get; set; }
        
        public long[] MarketIds  { get; set; }
        public bool FetchOnly { get; set; }

        public int NumberBackPrices { get; set; }
        public int NumberLayPrices { get; set; }
        public decimal FilterByVolume { get; set; }

        /// <summary>
        /// Keys run "1" to "8" and then "11", and each key names one field, so renumbering a key
        /// changes what the message means. Any exception while building, including one from the
        /// base initialisation, is rethrown as an ArgumentException named after the class, with the
        /// original as its inner exception.
        /// </summary>
        public override ITopicMessage AsTopicMessage()
        {
            try
            {
                var realMessage = InitialiseMessage();

                if (EventClassifierId.HasValue)
                {
                        realMessage.PutRecord(EventClassifierId.Value.CreateRecordNVP("1"));
                    if (!MarketTypesToExclude.IsNullOrEmpty())
                    {
                        // Each type is sent as its integer cast joined with "~", so values 2 and 5
                        // become "2~5". A null or empty array writes no record.
                        realMessage.PutRecord(MarketTypesToExclude.Select(m => (int)m).Join("~").CreateRecordNVP("2"));
                    }
                    if (!MarketTypesToInclude.IsNullOrEmpty())
                    {
                        realMessage.PutRecord(MarketTypesToInclude.Select(m => (int)m).Join("~").CreateRecordNVP("3"));
                    }

                        // A null flag is sent as false, so key "4" is always present whenever a
                        // classifier is sent.
                        realMessage.PutRecord(WantDirectDescendentsOnly.GetValueOrDefault().CreateRecordNVP("4"));
                }
                else if (MarketIds != null && MarketIds.Length > 0)
                {
                    // With no classifier and a null or empty MarketIds, no scope record is written
                    // at all.
                    realMessage.PutRecord(MarketIds.Join("~").CreateRecordNVP("5"));
                }

                realMessage.PutRecord(NumberBackPrices.CreateRecordNVP("6"));
                realMessage.PutRecord(NumberLayPrices.CreateRecordNVP("7"));

                // The volume filter goes through the money-amount record builder, unlike the plain
                // builder used for the two counts.
                realMessage.PutRecord(FilterByVolume.CreateRecordMoneyAmountNVP("8"));

                realMessage.PutRecord(FetchOnly.CreateRecordNVP("11"));

                return realMessage;
            }
            catch (Exception ex)
            {
                throw new ArgumentException("SubscribeDetailedMarketPrices", ex);
            }
        }
        public override string ToString()
        {
            string MarketTypesToExcludeStr = null;
            if (this.MarketTypesToExclude != null && this.MarketTypesToExclude.Length > 0)
            {
                // Values are listed by their ToString, not by the integer cast used on the wire,
                // so the logged text can differ from what is sent.
                MarketTypesToExcludeStr = this.MarketTypesToExclude[0].ToString();
                for (int i = 1; i < this.MarketTypesToExclude.Length; i++)
                    MarketTypesToExcludeStr += "~" + this.MarketTypesToExclude[i];
            }

            string MarketTypesToIncludeStr = null;
            if (this.MarketTypesToInclude != null && this.MarketTypesToInclude.Length > 0)
            {
                MarketTypesToIncludeStr = this.MarketTypesToInclude[0].ToString();
                for (int i = 1; i < this.MarketTypesToInclude.Length; i++)
                    MarketTypesToIncludeStr += "~" + this.MarketTypesToInclude[i];
            }

            string MarketIdsStr = null;
            if (this.MarketIds != null && this.MarketIds.Length > 0)
            {
                MarketIdsStr = this.MarketIds[0].ToString();
                for (int i = 1; i < this.MarketIds.Length; i++)
                    MarketIdsStr += "~" + this.MarketIds[i];
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("| Event Classifier Id: {0} | ", EventClassifierId.HasValue ? EventClassifierId.Value.ToString() : "Not Set");
            // A null WantDirectDescendentsOnly renders as empty text here rather than as "None" or
            // "Not Set".
            sb.AppendFormat("MarketTypesToExclude: {0} | MarketTypesToInclude: {1} | WantDirectDescendentsOnly: {2} | ", MarketTypesToExcludeStr != null ? MarketTypesToExcludeStr : "None", MarketTypesToIncludeStr != null ? MarketTypesToIncludeStr : "None", WantDirectDescendentsOnly);
            sb.AppendFormat("MarketIds: {0} |", MarketIdsStr != null ? MarketIdsStr : "None");
            // "N2" gives two decimals with culture group separators, so 1234.5 shows as "1,234.50"
            // under an English culture.
            sb.AppendFormat("NumberBackPrices: {0} | NumberLayPrices: {1} | FilterByVolume: {2} | ", this.NumberBackPrices, this.NumberLayPrices, this.FilterByVolume.ToString("N2"));
            sb.AppendFormat("Fetch Only: {0}", this.FetchOnly);

            return sb.ToString();
        }
   
    }
}
