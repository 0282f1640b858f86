using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Push.Client.Messaging.ClientMessages;
using PushTechnology.DiffusionCore.Messaging;
using PushTechnology.DiffusionCore.Messaging.Topic;
using PushTechnology.DiffusionExternalClient;

namespace Push.Client
{
    /// <summary>
    /// Registers itself as a global topic listener on construction, so every incoming topic message
    /// goes to the handler.
    /// </summary>
    internal class MessageCenter : ITopicListener, IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger("MessageCenter");
        private readonly ExternalClient client;
        private MessageHandlerCallBack messageHandler;
        private List<DiffusionSentMessageDelegate> sentMessageEventDelegates = new List<DiffusionSentMessageDelegate>();
        
        /// <summary>
        /// Initializes a new instance of the <see cref="MessageCenter"/> class.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="messageHandler">The message handler. Needed by ExternalConnection to dispatch events from.</param>
        internal MessageCenter(ExternalClient client, MessageHandlerCallBack messageHandler)
        {
            this.client = client;
            this.messageHandler = messageHandler;  
            this.client.AddGlobalTopicListener(this);
        }

        /// <summary>
        /// Sends the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        internal void Send(ClientMessage message)
        {
            // When the client is disconnected the message is silently dropped and no sent event is
            // raised.
            if (client.IsConnected)
            {
                try
                {
                    client.Send(message.AsTopicMessage());
                    // AsTopicMessage is called a second time here, so the event carries a newly
                    // built topic message rather than the instance that was sent.
                    OnMessageSentEvent(new DiffusionMessageSentArgs()
                    {
                        TopicMessage = message.AsTopicMessage(),
                        Message = message
                    });
                }
                catch (Exception e)
                {
                    logger.Error("Exception sending message to diffusion server", e);
                    // Send failures are logged and rethrown to the caller.
                    throw;
                }
            }
        }

        /// <summary>
        /// Handles the topic message.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="message">The message.</param>
        public bool HandleTopicMessage(IMessageSource source, ITopicMessage message)
        {
            try
            {
                // Handler exceptions are only logged, so one bad message does not stop the
                // listener. Returning false is the same for both success and failure.
                messageHandler(message);
            }
            catch (Exception e)
            {
                logger.Error("Exception handling message", e);
            }
            return false;
        }

        /// <summary>
        /// Occurs when [sent message event].
        /// </summary>
        private event DiffusionSentMessageDelegate sentMessageEvent;
        /// <summary>
        /// The delegates are tracked in a list so Dispose can detach every subscriber.
        /// </summary>
        public event DiffusionSentMessageDelegate SentMessageEvent
        {
            add
            {
                sentMessageEvent += value;
                sentMessageEventDelegates.Add(value);
            }
            remove
            {
                sentMessageEvent -= value;
                sentMessageEventDelegates.Remove(value);
            }
        }

        /// <summary>
        /// Called when [message sent event].
        /// </summary>
        /// <param name="e">The <see cref="DiffusionMessageSentArgs"/> instance containing the event data.</param>
        private void OnMessageSentEvent(DiffusionMessageSentArgs e)
        {
            var handler = sentMessageEvent;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // The global topic listener added in the constructor is removed first, so no message
            // reaches the cleared handler.
            client.RemoveTopicListener(this);
            messageHandler = null;
            sentMessageEventDelegates.ForEach(d => sentMessageEvent -= d);
            sentMessageEventDelegates.Clear();
            sentMessageEvent = null;
        }
    }
}
