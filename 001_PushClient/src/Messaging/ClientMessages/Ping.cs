using System;
using PushTechnology.DiffusionCore.Messaging.Topic;
using System.Text;

namespace Push.Client.Messaging.ClientMessages
{
    public class Ping : ClientMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Ping"/> class.
        /// </summary>
        public Ping() : base("Ping", 22) { }

        /// <summary>
        /// Gets or sets the current client time.
        /// </summary>
        /// <value>The current client time.</value>
        public DateTime? CurrentClientTime { get; set; }

        /// <summary>
        /// Gets or sets the last ping roundtrip ms.
        /// </summary>
        /// <value>The last ping roundtrip ms.</value>
        public long? LastPingRoundtripMS { get; set; }

        /// <summary>
        /// Gets or sets the last pinged at.
        /// </summary>
        /// <value>The last pinged at.</value>
        public DateTime? LastPingedAt { get; set; }

        /// <summary>
        /// Converts to topicmessage.
        /// </summary>
        /// <exception cref="System.ArgumentException"></exception>
        public override ITopicMessage AsTopicMessage()
        {
            try
            {
                var message = InitialiseMessage();
                // Each field is written only when it has a value, so the receiver must handle any
                // subset of fields 1 to 3.
                if (CurrentClientTime != null)
                {
                    message.PutRecord(CurrentClientTime.Value.CreateRecordNVP("1"));
                }
                if (LastPingRoundtripMS != null)
                {
                    message.PutRecord(LastPingRoundtripMS.Value.CreateRecordNVP("2"));
                }
                if (LastPingedAt != null)
                {
                    message.PutRecord(LastPingedAt.Value.CreateRecordNVP("3"));
                }
                return message;
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Ping", ex);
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

            sb.AppendFormatLine("Timestamp: {0} LastPingRoundtripMS: {1} LastPingedAt: {2}",
                CurrentClientTime != null ? CurrentClientTime.Value.ToString() : "Not Set",
                LastPingRoundtripMS != null ? LastPingRoundtripMS.Value.ToString() : "Not Set",
                LastPingedAt != null ? LastPingedAt.Value.ToString() : "Not Set");

            return sb.ToString();
        }
    }
}
