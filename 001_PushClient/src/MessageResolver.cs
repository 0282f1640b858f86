using PushTechnology.DiffusionCore.Messaging.Topic;
using PushTechnology.DiffusionCore.Messaging;
using PushTechnology.DiffusionExternalClient;
using System.Text.RegularExpressions;

namespace Push.Client
{
    /// <typeparam name="T"></typeparam>
    internal sealed class MessageResolver<T> : IMessageResolver where T : MessageBase, new()
    {       
        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <value>The name of the message.</value>
        public string MessageName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is command response.
        /// </summary>
        /// <value><c>true</c> if this instance is command response; otherwise, <c>false</c>.</value>
        public bool IsCommandResponse { get; set; }

        /// <summary>
        /// Resolves the specified message.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="message">The message.</param>
        /// <param name="regexMatch">The regex match.</param>
        public MessageBase Resolve(ExternalClient client, ITopicMessage message, Match regexMatch)
        {
            
            var resolvedMessageBase = new T();
            resolvedMessageBase.MessageName = MessageName;
            // Must be set before ResolveBase, because ResolveBase reads IsCommandResponse to
            // decide whether to consume the correlation and return code records.
            resolvedMessageBase.IsCommandResponse = IsCommandResponse;

            return resolvedMessageBase.ResolveBase(client, message, regexMatch);
        }
    }
}
