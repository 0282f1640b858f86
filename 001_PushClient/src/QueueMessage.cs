using PushTechnology.DiffusionCore.Messaging;
using System.Collections.Concurrent;
using PushTechnology.DiffusionCore.Messaging.Topic;

namespace Push.Client
{
    /// <summary>
    /// Used to ensure we're passing/queueing Messages not MessageBases around.
    /// </summary>
    internal class QueueMessage
    {
        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        public ITopicMessage Message { get; set; }

        /// <summary>
        /// Gets or sets the message processor.
        /// </summary>
        /// <value>The message processor.</value>
        public MessageHandlerCallBack MessageProcessor { get; set; }
    }
}
