/*
 * Sends client messages through a MessageDirector built on the given ExternalClient and stamps
 * each one with a new correlation id. It also forwards callback registration by message type to
 * that director. When the director's message center raises its sent event, the handler passes the
 * raw topic message and the client message to MessageSent. MessageSent does nothing here and is
 * meant to be overridden by subclasses. Dispose disposes the director once.
 */
using System;
using PushTechnology.DiffusionCore.Messaging;
using PushTechnology.DiffusionCore.Messaging.Topic;
using PushTechnology.DiffusionExternalClient;

namespace Push.Client
{
    public class ClientMessageManager : IDisposable
    {
        #region Constructor & Destructor

        public ClientMessageManager(ExternalClient client)
        {
            correlationIdManager = new CorrelationIdManager();
            director = new MessageDirector(client);
            director.MessageCenter.SentMessageEvent += messageDirector_SentMessageEvent;            
        }

        #endregion

        #region Fields

        private bool isdisposed;

        protected CorrelationIdManager correlationIdManager;

        #endregion

        #region Properties

        protected MessageDirector director { get; private set; }

        #endregion

        #region Protected methods

        protected virtual void MessageSent(ITopicMessage rawMessage, ClientMessage clientMessage)
        {
            //Do nothing
        }

        #endregion

        #region Event handlers

        private void messageDirector_SentMessageEvent(object sender, DiffusionMessageSentArgs e)
        {
            MessageSent(e.TopicMessage, e.Message);
        }

        #endregion

        #region Methods

        public void RegisterCallBack(Push.Client.Messaging.ServerMessages.MessageType messageType, MessageCallBack callback)
        {
            director.RegisterCallBack(messageType, callback);
        }

        public void DeregisterCallBack(Push.Client.Messaging.ServerMessages.MessageType messageType)
        {
           director.DeregisterCallBack(messageType);
        }

        public ClientMessage SendMessage(ClientMessage message)
        {
            // Any existing correlation id is overwritten. Ids come from this manager's own
            // counter, which starts at 1 and rises by one on each send. The same instance is
            // returned so that the caller can read the assigned id.
            message.CorrelationId = correlationIdManager.TakeOne();
            director.SendMessage(message);
            return message;
        }

        #endregion

        #region IDisposable methods

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// The isdisposed flag makes repeat calls do nothing, so the director is disposed at most
        /// once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !isdisposed)
            {
                isdisposed = true;
                director.Dispose();
            }
        }

        #endregion
    }
}
