using Push.Client.Messaging.ClientMessages;
using PushTechnology.DiffusionCore.Messaging;
using PushTechnology.DiffusionCore.Messaging.Topic;

namespace Push.Client
{
    /// <summary>
    /// Base for outgoing commands. A subclass gives a fixed name and command id, and appends its
    /// records after the header built by InitialiseMessage.
    /// </summary>
    public abstract class ClientMessage
    {
        /// <summary>
        /// Gets or sets the correlation id.
        /// </summary>
        /// <value>The correlation id.</value>
        public int CorrelationId { get; set; }

        /// <summary>
        /// Gets or sets  name of the broker to send this message to.
        /// </summary>
        /// <value>The name of the broker id.</value>
        public string BrokerId { get; set; }

        /// <summary>
        /// Gets or sets the command id.
        /// </summary>
        /// <value>The command id.</value>
        public int CommandId { get; private set; }

        /// <summary>
        /// Gets or sets the name of the message.
        /// </summary>
        /// <value>The name of the message.</value>
        public string MessageName { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientMessage"/> class.
        /// </summary>
        /// <param name="messageName">Name of the message.</param>
        /// <param name="commandId">The command id.</param>
        protected ClientMessage(string messageName, int commandId)
        {
            MessageName = messageName;
            CommandId = commandId;
        }

        /// <summary>
        /// Converts to topicmessage.
        /// </summary>
        public abstract ITopicMessage AsTopicMessage();

        /// <summary>
        /// Initialises the message.
        /// </summary>
        protected ITopicMessage InitialiseMessage()
        {
            // Commands go to the "<BrokerId>/D" topic, so a null BrokerId gives "/D". The command
            // id is sent as the header, and the correlation id is always the first record.
            var message = MessageFactory.CreateDeltaMessage(string.Format("{0}/D", BrokerId), 0);
            message.SetHeaders(CommandId + "");
            message.PutRecord(CorrelationId.CreateRecordNVP("0"));
            return message;
        }

        /// <summary>
        /// Simply shallow copies and returns a new clientmessage
        /// </summary>
        public ClientMessage Clone()
        {
            // Shallow copy: reference fields are shared with the original.
            return (ClientMessage)this.MemberwiseClone();
        }
    }
}
