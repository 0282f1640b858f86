using PushTechnology.DiffusionCore;
using PushTechnology.DiffusionExternalClient.Network;
using PushTechnology.DiffusionCore.Messaging.Topic;
using PushTechnology.DiffusionExternalClient;
using System;
using PushTechnology.DiffusionCore.Messaging;

namespace Push.Client
{
    /// <summary>
    /// Event data for a received topic message and the client it came from.
    /// </summary>
    public class DiffusionMessageReceivedArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the topic message.
        /// </summary>
        /// <value>The topic message.</value>
        public ITopicMessage TopicMessage { get; set; }

        /// <summary>
        /// Gets or sets the client.
        /// </summary>
        /// <value>The client.</value>
        public ExternalClient Client { get; set; }
    }
}
