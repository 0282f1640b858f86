using System;
using System.Text;
using PushTechnology.DiffusionCore.Messaging.Topic;

namespace Push.Client.Messaging.ClientMessages
{
    public class SetRefreshPeriod : ClientMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SetRefreshPeriod"/> class.
        /// </summary>
        public SetRefreshPeriod() : base("SetRefreshPeriod", 60) { }

        /// <summary>
        /// Gets or sets the refresh period in milliseconds.
        /// </summary>
        /// <value>The refresh period in milliseconds.</value>
        public int RefreshPeriodMS { get; set; }

        /// <summary>
        /// Converts to topicmessage.
        /// </summary>
        /// <exception cref="System.ArgumentException"></exception>
        public override ITopicMessage AsTopicMessage()
        {
            try
            {
                var message = InitialiseMessage();
                // The value is sent exactly as given, with no range check; it is in milliseconds.
                message.PutRecord(RefreshPeriodMS.CreateRecordNVP("1"));
                return message;
            }
            catch (Exception ex)
            {
                throw new ArgumentException("SetRefreshPeriod", ex);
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
            sb.AppendFormatLine("Refresh Period: {0}", RefreshPeriodMS);
            return sb.ToString();
        }
    }
}
