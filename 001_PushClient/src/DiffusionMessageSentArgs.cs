using PushTechnology.DiffusionCore;
using PushTechnology.DiffusionExternalClient.Network;
using PushTechnology.DiffusionCore.Messaging.Topic;
using PushTechnology.DiffusionExternalClient;
using System;
using PushTechnology.DiffusionCore.Messaging;

namespace Push.Client
{
    /// <summary>
    /// Raised after a successful send. TopicMessage is a separately built copy of the message that
    /// was sent.
    /// </summary>
    public class DiffusionMessageSentArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the topic message.
        /// </summary>
        /// <value>The topic message.</value>
        public ITopicMessage TopicMessage { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        public ClientMessage Message { get; set; }
    }
}
