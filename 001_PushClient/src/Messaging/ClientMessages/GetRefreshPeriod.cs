using System;
using PushTechnology.DiffusionCore.Messaging.Topic;

namespace Push.Client.Messaging.ClientMessages
{
    public class GetRefreshPeriod : ClientMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetRefreshPeriod"/> class.
        /// </summary>
        public GetRefreshPeriod() : base("GetRefreshPeriod", 61) { }

        /// <summary>
        /// Converts to topicmessage.
        /// </summary>
        /// <exception cref="System.ArgumentException"></exception>
        public override ITopicMessage AsTopicMessage()
        {
            // Carries only the header and the correlation id.
            try
            {
                return InitialiseMessage();
            }
            catch (Exception ex)
            {
                throw new ArgumentException("GetRefreshPeriod", ex);
            }
        }
    }
}
