/*
 * Builds the outgoing market-information subscription. After the base class starts the message,
 * AsTopicMessage writes a scope from EventClassifierId with optional market-type filters. Only
 * when no classifier is set does it use MarketIds instead. It then writes FetchOnly and two
 * optional flags. Keys run "2" to "9", one higher than in the detailed-prices request, so the same
 * property travels under a different key per message type. ToString builds a log summary of every
 * property.
 */
using PushTechnology.DiffusionCore.Messaging.Topic;
using System;

using ServiceUtilities;
using System.Text;
using System.Linq;

namespace Push.Client.Messaging.ClientMessages
{
    public class SubscribeMarketInformation : ClientMessage 
    {
        public SubscribeMarketInformation():base("SubscribeMarketInformation", (int)MessageTypeIdentifiers.To.SubscribeMarketInformation)
        {
        }

        /// <summary>
        /// This takes precedence over MarketIds; when it has a value, the ids are not sent.
        /// </summary>
        public long? EventClassifierId { get; set; }
        public MarketType[] MarketTypesToExclude { get; set; }
        public MarketType[] MarketTypesToInclude { get; set; }
        public bool? WantDirectDescendentsOnly { get; set; }
        
        public long[] MarketIds  { get; set; }
        public bool FetchOnly { get; set; }
        /// <summary>
        /// The flag is nullable so that unset can be told apart from false; key "8" is written only
        /// when it has a value.
        /// </summary>
        public bool? WantSelectionInformation { get; set; }
        public bool? WantExchangeLanguageInformationOnly { get; set; }

        public override ITopicMessage AsTopicMessage()
        {
            try
            {
                var realMessage = InitialiseMessage();
                // Any exception in this block, including one from InitialiseMessage, becomes an
                // ArgumentException named after the class, with the original as its inner
                // exception.
                if (EventClassifierId.HasValue)
                {
                    realMessage.PutRecord(EventClassifierId.Value.CreateRecordNVP("2"));
                    if (!MarketTypesToExclude.IsNullOrEmpty())
                    {
                        // Each type is sent as its integer cast joined with "~", so 1, 4 and 6
                        // become "1~4~6". A null or empty array adds no record.
                        realMessage.PutRecord(MarketTypesToExclude.Select(m=>(int)m).Join("~").CreateRecordNVP("3"));
                    }
                    if (!MarketTypesToInclude.IsNullOrEmpty())
                    {
                        realMessage.PutRecord(MarketTypesToInclude.Select(m => (int)m).Join("~").CreateRecordNVP("4"));
                    }
                    
                        // Unlike WantSelectionInformation, this flag is always written when a
                        // classifier is present, with null sent as false.
                        realMessage.PutRecord(WantDirectDescendentsOnly.GetValueOrDefault().CreateRecordNVP("5"));
                }else if (MarketIds != null && MarketIds.Length > 0)
                {
                    // With neither a classifier nor any ids, no scope record is written.
                    realMessage.PutRecord(MarketIds.Join("~").CreateRecordNVP("6"));
                }

                // FetchOnly is written whichever scope branch ran, including when neither did.
                realMessage.PutRecord(FetchOnly.CreateRecordNVP("7"));

                if (WantSelectionInformation.HasValue)
                {
                    realMessage.PutRecord(WantSelectionInformation.Value.CreateRecordNVP("8"));
                }
                if (WantExchangeLanguageInformationOnly.HasValue)
                {
                    realMessage.PutRecord(WantExchangeLanguageInformationOnly.Value.CreateRecordNVP("9"));
                }

                return realMessage;
            }
            catch (Exception ex)
            {
                throw new ArgumentException("SubscribeMarketInformation", ex);
            }
        }
        public override string ToString()
        {
            string MarketTypesToExcludeStr = null;
            if (this.MarketTypesToExclude != null && this.MarketTypesToExclude.Length > 0)
            {
                // The text is built from each value's ToString, not from the integer cast sent on
                // the wire.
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
            // A null WantDirectDescendentsOnly prints as empty text, while the two nullable flags
            // further down print "Not Set".
            sb.AppendFormat("MarketTypesToExclude: {0} | MarketTypesToInclude: {1} | WantDirectDescendentsOnly: {2} | ", MarketTypesToExcludeStr != null ? MarketTypesToExcludeStr : "None", MarketTypesToIncludeStr != null ? MarketTypesToIncludeStr : "None", WantDirectDescendentsOnly);
            sb.AppendFormat("MarketIds: {0} |", MarketIdsStr != null ? MarketIdsStr : "None");
            sb.AppendFormat("Fetch Only: {0} |", this.FetchOnly);
            sb.AppendFormat("WantSelectionInformation: {0} |", this.WantSelectionInformation.HasValue ?  this.WantSelectionInformation.Value.ToString():"Not Set");
            sb.AppendFormat("WantExchangeLanguageInformationOnly: {0} |", this.WantExchangeLanguageInformationOnly.HasValue ? this.WantExchangeLanguageInformationOnly.Value.ToString() : "Not Set");

            return sb.ToString();
        }
   
    }
}
