/*
 * Builds the outgoing matched-amounts subscription. AsTopicMessage starts from the base-class
 * message and writes either an EventClassifierId scope or, only when no classifier is set, a list
 * of MarketIds. The classifier scope carries optional market-type filters and a descendants flag.
 * FetchOnly is always written last. Lists are turned into "~"-separated text by hand-written
 * loops, and ToString renders the same properties for logging.
 */
using PushTechnology.DiffusionCore.Messaging.Topic;
using System;
using System.Text;

namespace Push.Client.Messaging.ClientMessages
{
    public class SubscribeMarketMatchedAmounts : ClientMessage 
    {
        public SubscribeMarketMatchedAmounts():base("SubscribeMarketMatchedAmounts", (int)MessageTypeIdentifiers.To.SubscribeMarketMatchedAmounts)
        {
        }

        /// <summary>
        /// When this has a value, MarketIds is ignored for the message.
        /// </summary>
        public long? EventClassifierId { get; set; }
        public MarketType[] MarketTypesToExclude { get; set; }
        public MarketType[] MarketTypesToInclude { get; set; }
        public bool? WantDirectDescendentsOnly { get; set; }
        
        public long[] MarketIds { get; set; }
        public bool FetchOnly { get; set; }

        /// <summary>
        /// The keys used are "1" to "5" and "7"; key "6" is never written here. A failure anywhere
        /// is rethrown as an ArgumentException with the message
        /// "SubscribeMarketMatchedAmountsMessageOut" and the original as its inner exception.
        /// </summary>
        public override ITopicMessage AsTopicMessage()
        {
            try
            {
                var realMessage = InitialiseMessage();

                if (EventClassifierId.HasValue)
                {
                    realMessage.PutRecord(EventClassifierId.Value.CreateRecordNVP("1"));
                    if (MarketTypesToExclude != null && MarketTypesToExclude.Length > 0)
                    {
                        // The text starts with the first integer cast and each later value is
                        // prefixed with "~", so 2 and 9 give "2~9". The length check keeps index 0
                        // from being read on an empty array.
                        string valueStr = ((int)MarketTypesToExclude[0]).ToString();
                        for (int i = 1; i < MarketTypesToExclude.Length; i++)
                            valueStr += "~" + (int)MarketTypesToExclude[i];
                        realMessage.PutRecord(valueStr.CreateRecordNVP("2"));
                    }
                    if (MarketTypesToInclude != null && MarketTypesToInclude.Length > 0)
                    {
                        string valueStr = ((int)MarketTypesToInclude[0]).ToString();
                        for (int i = 1; i < MarketTypesToInclude.Length; i++)
                            valueStr += "~" + (int)MarketTypesToInclude[i];
                        realMessage.PutRecord(valueStr.CreateRecordNVP("3"));
                    }

                        // Null is sent as false, so key "4" always accompanies a classifier.
                        realMessage.PutRecord(WantDirectDescendentsOnly.GetValueOrDefault().CreateRecordNVP("4"));
                }
                else if (MarketIds != null && MarketIds.Length > 0)
                {
                    // The same loop runs over the ids, so 100, 200 and 300 become "100~200~300".
                    string valueStr = MarketIds[0].ToString();
                    for (int i = 1; i < MarketIds.Length; i++)
                        valueStr += "~" + MarketIds[i];
                    realMessage.PutRecord(valueStr.CreateRecordNVP("5"));
                }

                // Key "7" is written in both branches and also when neither scope applies.
                realMessage.PutRecord(FetchOnly.CreateRecordNVP("7"));

                return realMessage;
            }
            catch (Exception ex)
            {
                throw new ArgumentException("SubscribeMarketMatchedAmountsMessageOut", ex);
            }
        }
        
        public override string ToString()
        {
            string MarketTypesToExcludeStr = null;
            if (this.MarketTypesToExclude != null && this.MarketTypesToExclude.Length > 0)
            {
                // Each value's ToString is used, so the logged list can differ from the integer
                // codes sent.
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
            // A null WantDirectDescendentsOnly appears as empty text.
            sb.AppendFormat("MarketTypesToExclude: {0} | MarketTypesToInclude: {1} | WantDirectDescendentsOnly: {2} | ", MarketTypesToExcludeStr != null ? MarketTypesToExcludeStr : "None", MarketTypesToIncludeStr != null ? MarketTypesToIncludeStr : "None", WantDirectDescendentsOnly);
            sb.AppendFormat("MarketIds: {0} |", MarketIdsStr != null ? MarketIdsStr : "None");
            sb.AppendFormat("Fetch Only: {0}", this.FetchOnly);

            return sb.ToString();
        }
   
    }
}
