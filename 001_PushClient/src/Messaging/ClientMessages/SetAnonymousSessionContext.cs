using System;
using PushTechnology.DiffusionCore.Messaging.Topic;
using System.Text;

namespace Push.Client.Messaging.ClientMessages
{
    public class SetAnonymousSessionContext : ClientMessage
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="SetAnonymousSessionContext"/> class.
        /// </summary>
        public SetAnonymousSessionContext() : base("SetAnonymousSessionContext", 1) { }        

        /// <summary>
        /// Gets or sets the currency.
        /// </summary>
        /// <value>The currency.</value>
        public string Currency { get; set; }

        /// <summary>
        /// Gets or sets the language.
        /// </summary>
        /// <value>The language.</value>
        public string Language { get; set; }

        /// <summary>
        /// Gets or sets the odds format.
        /// </summary>
        /// <value>The odds format.</value>
        public PriceFormat OddsFormat { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [want play markets].
        /// </summary>
        /// <value><c>true</c> if [want play markets]; otherwise, <c>false</c>.</value>
        public bool WantPlayMarkets { get; set; }

        /// <summary>
        /// Gets or sets the integration partner id.
        /// </summary>
        /// <value>The integration partner id.</value>
        public long? IntegrationPartnerId { get; set; }

        /// <summary>
        /// Gets or sets the AAPI version.
        /// </summary>
        /// <value>The AAPI version.</value>
        public string AAPIVersion { get; set; }

        /// <summary>
        /// Gets or sets the client specified unique identifier.
        /// </summary>
        /// <value>The client specified unique identifier.</value>
        public Guid ClientSpecifiedGuid { get; set; }

        /// <summary>
        /// Converts to topicmessage.
        /// </summary>
        /// <exception cref="System.ArgumentException"></exception>
        public override ITopicMessage AsTopicMessage()
        {
            try
            {
                var message = InitialiseMessage();
                // Fields 1 to 4 are always written, even when Currency or Language is null.
                // OddsFormat is sent as its integer value.
                message.PutRecords(Currency.CreateRecordNVP("1"),
                    Language.CreateRecordNVP("2"),
                    ((int)OddsFormat).CreateRecordNVP("3"),
                    WantPlayMarkets.CreateRecordNVP("4"));
                // Field 5 is written only when IntegrationPartnerId has a value, so fields 6 and 7
                // follow either field 4 or field 5.
                if (IntegrationPartnerId != null)
                {
                    message.PutRecord(IntegrationPartnerId.Value.CreateRecordNVP("5"));
                }
                message.PutRecords(AAPIVersion.CreateRecordNVP("6"),
                    ClientSpecifiedGuid.CreateRecordNVP("7"));
                return message;
            }
            catch (Exception ex)
            {
                throw new ArgumentException("SetAnonymousSessionContextMessageOut", ex);
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("| Integration Partner Id: {0} | ", IntegrationPartnerId.HasValue ? IntegrationPartnerId.Value.ToString() : "Not Set");
            sb.AppendFormat("Odds Format: {0} | Want Play Markets: {1} | Currency: {2} | ", OddsFormat, WantPlayMarkets, Currency == null ? "Not Set" : Currency);
            sb.AppendFormat("Language: {0} | Aapi Version: {1} | Guid: {2} | ", Language == null ? "Not Set" : Language, AAPIVersion, ClientSpecifiedGuid);

            return sb.ToString();
        }
    }
}
