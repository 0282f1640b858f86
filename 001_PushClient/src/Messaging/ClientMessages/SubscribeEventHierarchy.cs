/*
 * Builds the outgoing event-hierarchy subscription request. After the base class starts the
 * message, AsTopicMessage appends the properties as records under fixed keys "2" to "8". Unlike
 * the market subscriptions, it sends the market-type filters whether or not EventClassifierId is
 * set. The three plain booleans are always sent, and ToString summarises every property for
 * logging.
 */
using System;
using ServiceUtilities;
using PushTechnology.DiffusionCore.Messaging.Topic;
using System.Linq;


namespace Push.Client.Messaging.ClientMessages
{
    public class SubscribeEventHierarchy : ClientMessage 
    {
        public SubscribeEventHierarchy() :base("SubscribeEventHierarchy", (int)MessageTypeIdentifiers.To.SubscribeEventHeirarchy)
        {
        }


        public long? EventClassifierId { get; set; }
        public bool WantDirectDescendentsOnly { get; set; }
        public bool WantSelectionInformation { get; set; }
        public bool FetchOnly { get; set; }
        public MarketType[] MarketTypesToExclude { get; set; }
        public MarketType[] MarketTypesToInclude { get; set; }
        public bool? WantExchangeLanguageInformationOnly { get; set; }

        public override ITopicMessage AsTopicMessage()
        {
            try
            {
                var realMessage = InitialiseMessage();
                // Without a classifier no record "2" is written; this message has no key "1" at
                // all.
                if (EventClassifierId.HasValue)
                {
                    realMessage.PutRecord(EventClassifierId.Value.CreateRecordNVP("2"));
                }
                realMessage.PutRecord(WantDirectDescendentsOnly.CreateRecordNVP("3"));
                realMessage.PutRecord(WantSelectionInformation.CreateRecordNVP("4"));
                realMessage.PutRecord(FetchOnly.CreateRecordNVP("5"));
                if (!MarketTypesToExclude.IsNullOrEmpty())
                {
                    // Each type is sent as its integer cast joined with "~", so 3 and 7 give
                    // "3~7". A null or empty array writes nothing.
                    realMessage.PutRecord(MarketTypesToExclude.Select(m => (int)m).Join("~").CreateRecordNVP("6"));
                }
                if (!MarketTypesToInclude.IsNullOrEmpty())
                {
                    realMessage.PutRecord(MarketTypesToInclude.Select(m => (int)m).Join("~").CreateRecordNVP("7"));
                }
                // Key "8" is written only when the flag has a value, so an explicit false and an
                // unset flag produce different messages.
                if (WantExchangeLanguageInformationOnly.HasValue)
                {
                    realMessage.PutRecord(WantExchangeLanguageInformationOnly.Value.CreateRecordNVP("8"));
                }

                return realMessage;
            }
            catch (Exception ex)
            {
                // Any build failure is wrapped in an ArgumentException carrying the class name,
                // with the original as its inner exception.
                throw new ArgumentException("SubscribeEventHierarchy", ex);
            }
        }
        public override string ToString()
        {
            // Filters are shown through Join on the array values rather than their integer casts.
            // Null or empty filters and unset nullable values show "Not Set".
            return string.Format("| Event Classifier Id: {0} | WantDirectDescendentsOnly: {1} | WantSelectionInformation {2} | FetchOnly {3} | MarketTypesToExclude {4} | MarketTypesToInclude {5} | WantExchangeLanguageInformationOnly {6} |", EventClassifierId.HasValue ? EventClassifierId.Value.ToString() : "Not Set", WantDirectDescendentsOnly, WantSelectionInformation, FetchOnly, MarketTypesToExclude.IsNullOrEmpty() ? "Not Set" : MarketTypesToExclude.Join("~"), MarketTypesToInclude.IsNullOrEmpty() ? "Not Set" : MarketTypesToInclude.Join("~"), WantExchangeLanguageInformationOnly.HasValue ? WantExchangeLanguageInformationOnly.Value.ToString() : "Not Set");
        }
    }
}
