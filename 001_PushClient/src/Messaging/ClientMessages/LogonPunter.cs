using System;
using PushTechnology.DiffusionCore.Messaging.Topic;
using System.Text;

namespace Push.Client.Messaging.ClientMessages
{
    public class LogonPunter : ClientMessage 
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogonPunter"/> class.
        /// </summary>
        public LogonPunter() : base("LogonPunter", 2) { }

        /// <summary>
        /// Gets or sets the partner token.
        /// </summary>
        /// <value>The partner token.</value>
        public string PartnerToken { get; set; }

        /// <summary>
        /// Gets or sets the session token.
        /// </summary>
        /// <value>The session token.</value>
        public string SessionToken { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [use session token].
        /// </summary>
        /// <value><c>true</c> if [use session token]; otherwise, <c>false</c>.</value>
        public bool UseSessionToken { get; set; }

        /// <summary>
        /// Gets or sets the integration partner id.
        /// </summary>
        /// <value>The integration partner id.</value>
        public long? IntegrationPartnerId { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>The password.</value>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the partner username.
        /// </summary>
        /// <value>The partner username.</value>
        public string PartnerUsername { get; set; }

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
                // Only one credential branch is sent: a partner token wins, then a session token
                // (only when UseSessionToken is true), then username and password.
                var message = InitialiseMessage();
                if (PartnerToken != null)
                {
                    message.PutRecord(PartnerToken.CreateRecordNVP("1"));
                }
                else if (SessionToken != null && UseSessionToken)
                {
                    message.PutRecord(SessionToken.CreateRecordNVP("2"));
                }
                else
                {
                    if (IntegrationPartnerId != null)
                    {
                        message.PutRecord(IntegrationPartnerId.Value.CreateRecordNVP("3"));
                    }
                    // Username and password are always written in this branch even when null; a
                    // failure from either is wrapped as an ArgumentException below.
                    message.PutRecords(PartnerUsername.CreateRecordNVP("4"),
                                                           Password.CreateRecordNVP("5"));
                    if (Currency != null)
                    {
                        message.PutRecord(Currency.CreateRecordNVP("6"));
                    }
                    if (Language != null)
                    {
                        message.PutRecord(Language.CreateRecordNVP("7"));
                    }
                }
                
                // The version and guid records follow every branch; an unset Guid is sent as
                // Guid.Empty.
                message.PutRecords(AAPIVersion.CreateRecordNVP("8"),
                                                       ClientSpecifiedGuid.CreateRecordNVP("9"));
                return message;
            }
            catch (Exception ex)
            {
                throw new ArgumentException("LogonPunterMessageOut", ex);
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
            // The password is masked so it never reaches the log text.
            sb.AppendFormat("Username: {0} | Password: {1} | Currency: {2} | ", PartnerUsername, Password == null ? "Not Set" : "********", Currency == null ? "Not Set" : Currency);
            sb.AppendFormat("Language: {0} | Aapi Version: {1} | Guid: {2} | ", Language == null ? "Not Set" : Language, AAPIVersion, ClientSpecifiedGuid);

            return sb.ToString();
        }
    }
}
