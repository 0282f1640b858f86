/*
 * Wraps a Diffusion ExternalClient and turns its connection, topic and acknowledgement callbacks
 * into three delegates given to the constructor: a connection-change callback, an activity
 * callback for each topic message, and a topic-status callback. Connect attaches this object and
 * any registered listeners to the client, starts connecting, and then blocks on waitForConnect for
 * up to the timeout. ServerConnected releases that wait. The private isConnected flag is set by
 * the server callbacks and is combined with the client's own state in IsConnected. Disconnect
 * marks a closure as started by this object so that ServerDisconnected can report it. Dispose
 * disconnects, waits up to about ten seconds, then drops the client and the delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using log4net;
using PushTechnology.DiffusionCore;
using PushTechnology.DiffusionCore.Connection.Interfaces;
using PushTechnology.DiffusionCore.Connection;
using PushTechnology.DiffusionCore.Exceptions;
using PushTechnology.DiffusionCore.Messaging;
using PushTechnology.DiffusionCore.Messaging.Ack;
using PushTechnology.DiffusionCore.Messaging.Enums;
using PushTechnology.DiffusionCore.Messaging.Topic;
using PushTechnology.DiffusionCore.Connection.Connectors;
using PushTechnology.DiffusionExternalClient;

namespace Push.Client
{
    public sealed class ClientConnection :
        ITopicListener,
        IServerConnectionListener,
        IServerAckListener,
        IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger("ClientConnection");

        /// <summary>
        /// The connection callback must not be null, because the server callbacks invoke it without
        /// a check. The activity and topic-status delegates are optional and are null-checked
        /// before each use.
        /// </summary>
        public ClientConnection(Action<bool, bool> connectionChangedCallBack, Action activityDelegate = null,
            Action<string, TopicStatus> topicStatusChanged = null)
        {
            // A fresh identifier is made for each instance and is exposed through
            // ClientConnectionGuid. Nothing in this class reads it.
            ClientConnectionGuid = Guid.NewGuid();
            connectionChangedCallback = connectionChangedCallBack;
            this.activityDelegate = activityDelegate;
            topicStatusChangedDelegate = topicStatusChanged;
            isConnected = false;
            client = new ExternalClient();
        }

        #region Fields

        private ExternalClient client;

        /// <summary>
        /// The first argument is the connected state. The second is true from every callback here
        /// except ServerDisconnected, where it is true only when Disconnect started the closure.
        /// </summary>
        private Action<bool, bool> connectionChangedCallback;

        private Action activityDelegate;

        private Action<string, TopicStatus> topicStatusChangedDelegate;

        /// <summary>
        /// This is an auto-reset event, so each Set releases one WaitOne and then clears itself. It
        /// is set by ServerConnected, or by InternalDoConnect when the client is already connected.
        /// </summary>
        private readonly AutoResetEvent waitForConnect = new AutoResetEvent(false);

        /// <summary>
        /// Only ServerConnected sets this to true. The disconnect, failure and credential-rejection
        /// callbacks clear it.
        /// </summary>
        private bool isConnected;

        /// <summary>
        /// These listeners are attached to the client only during the next InternalDoConnect, so
        /// adding one while connected has no effect until a later reconnect.
        /// </summary>
        private readonly List<IServerConnectionListener> externalConnectionListeners = new List<IServerConnectionListener>();
        /// <summary>
        /// This is an int rather than a bool so that Interlocked.Exchange can be used. Disconnect
        /// writes 1, and ServerDisconnected reads the value and resets it to 0 in one step.
        /// </summary>
        private int clientTriggeredDisconnect;

        private object lockclient = new object();
        #endregion

        public void AddServerConnectionListener(IServerConnectionListener listener)
        {
            externalConnectionListeners.Add(listener);
        }

        private void _client_ConnectionServiceStopped(object sender, EventArgs e)
        {
            logger.Info("ConnectionService stopped!");
        }

        private void _client_ConnectionSequenceExhausted(object sender, EventArgs e)
        {
            logger.Info("ConnectionSequence exhausted!");
        }

        private void _client_ConnectionDetailsAcquired(object sender, ServerDetailsEventArgs e)
        {
            logger.Info("ConnectionDetails acquired!");
        }

        /// <summary>
        /// Exceptions from setting up the connection are logged and swallowed, and WaitOne's
        /// timeout result is discarded. Callers therefore learn the outcome through IsConnected or
        /// the connection callback, not through a return value or exception.
        /// </summary>
        public void Connect(ConnectionDetails details, int millisecondTimeout)
        {
            try
            {
                InternalDoConnect(details);
                waitForConnect.WaitOne(millisecondTimeout);
            }
            catch (ConnectionException ce)
            {
                logger.Error("Connection Exception when attempting connection to server", ce);
            }
            catch (Exception e)
            {
                logger.Error("Exception when attempting connection to server", e);
            }
        }

        /// <summary>
        /// Every handler and listener is detached before being attached again, so repeated connect
        /// attempts on the same client do not register anything twice. Removing an event handler
        /// that was never added does nothing.
        /// </summary>
        private void InternalDoConnect(ConnectionDetails details)
        {
            if (!IsConnected)
            {
                client.AckListener = null;
                client.RemoveTopicListener(this);
                client.ConnectionDetailsAcquired -= _client_ConnectionDetailsAcquired;
                client.ConnectionSequenceExhausted -= _client_ConnectionSequenceExhausted;
                client.ConnectionServiceStopped -= _client_ConnectionServiceStopped;

                var connectionDetails = PushTechnology.DiffusionCore.Connection.Connectors.Connection.ConnectionFactory.CreateConnectionDetails(new[] { details.Uri });
                connectionDetails.AutoAcknowledging = details.AutoAck;

                // The broker id is sent as the credentials' user name, and no password is set.
                connectionDetails.Credentials = new Credentials { UserName = details.BrokerId };
                client.ConnectionDetails = connectionDetails;

                client.AddGlobalTopicListener(this);

                if (client.ServerConnectionListeners != null)
                {
                    // The server-connection listener is never removed from the client, so this
                    // check prevents a second registration on reconnect.
                    if (!client.ServerConnectionListeners.Contains(this))
                    {
                        client.AddServerConnectionListener(this);
                    }

                    // Filtering on the client's current list means an external listener that an
                    // earlier connect already attached is not added again.
                    externalConnectionListeners.Where(l => !client.ServerConnectionListeners.Contains(l)).ToList().ForEach(l => client.AddServerConnectionListener(l));
                }


                client.AckListener = this;
                client.ConnectionDetailsAcquired += _client_ConnectionDetailsAcquired;
                client.ConnectionSequenceExhausted += _client_ConnectionSequenceExhausted;
                client.ConnectionServiceStopped += _client_ConnectionServiceStopped;
                // The auto-acknowledge setting is applied both to the connection details and to
                // the client itself.
                client.IsAutoAcknowledging = details.AutoAck;
                // Clears a signal left by an earlier connect that finished after its wait ended.
                waitForConnect.Reset();
                // The outcome arrives later through ServerConnected or the failure and rejection
                // callbacks, not from this call.
                client.Connect();
            }
            else
            {
                // When the client is already connected, the event is signalled so that Connect's
                // wait returns at once.
                waitForConnect.Set();
            }
        }

        public void Disconnect()
        {
            try
            {
                if (IsConnected)
                {
                    logger.Info("Attempting disconnect from server");
                    // The flag is set before Close so that ServerDisconnected sees it even if the
                    // disconnect callback runs during Close.
                    Interlocked.Exchange(ref clientTriggeredDisconnect, 1);
                    client.Close();
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception when attempting to disconnect from server", e);
            }
        }

        public bool IsConnected
        {
            get
            {
                // The null test matters after Dispose sets client to null; in that state this
                // returns false instead of throwing.
                return isConnected && client != null && client.IsConnected;
            }
        }

        /// <summary>
        /// This is called for every topic through the global listener added in InternalDoConnect.
        /// Only the activity delegate is run, and the message content is not read.
        /// </summary>
        public bool HandleTopicMessage(IMessageSource source, ITopicMessage message)
        {
            if (activityDelegate != null)
            {
                activityDelegate();
            }
            return false;
        }

        public IEnumerable<IServerDetails> DiffusionServersDetails
        {
            get
            {
                if (client.ConnectionDetails != null)
                {
                    return client.ConnectionDetails.ServerDetails;
                }
                // This returns null until InternalDoConnect has assigned connection details.
                return null;
            }
        }

        public ExternalClient Client
        {
            get { return client; }
        }

        public Guid ClientConnectionGuid { get; private set; }

        public void ServerConnected(IDiffusionClientConnector connector)
        {
            isConnected = true;
            connectionChangedCallback(true, true);
            logger.InfoFormat("DIFFUSION Connection - Client {0} Connected", connector.ClientId);
            // The event is signalled last, so a waiting Connect returns only after the flag is set
            // and the callback has run.
            waitForConnect.Set();
        }

        public void ServerDisconnected(IDiffusionClientConnector connector, ServerClosedEventArgs args)
        {
            // Exchange both reads and clears the flag. For example, after Disconnect it returns 1
            // and leaves 0, so a later unrequested drop reports false.
            var connectionLostReason = Interlocked.Exchange(ref clientTriggeredDisconnect, 0);
            isConnected = false;
            var sb = new StringBuilder();
            sb.AppendLine("DIFFUSION Connection - Disconnected -");
            if (connector != null)
            {
                sb.AppendLine("Connector Client Id: " + connector.ClientId);
            }
            // The detailed state lines are logged only when the arguments carry a ConnectionState.
            if (args != null && args.ConnectionState != null)
            {
                sb.AppendLine(string.Format("Connection Attempt Failed: {0}", args.ConnectionState.ConnectionFailed()));
                sb.AppendLine(string.Format("ServerClosedWithCtrlC: {0}", args.ConnectionState.ServerClosedWithCtrlC()));
                sb.AppendLine(string.Format("ServerClosedWithReset: {0}", args.ConnectionState.ServerClosedWithReset()));
                sb.AppendLine(string.Format("ServerConnectionClosed: {0}", args.ConnectionState.ServerConnectionClosed()));
                sb.AppendLine(string.Format("Server State: {0}", args.ConnectionState.ServerState.GetValueOrDefault()));
                sb.AppendLine(string.Format("Socket State: {0}", args.ConnectionState.SocketState.GetValueOrDefault()));
            }
            sb.AppendLine("END DIFFUSION Connection - Disconnected");
            logger.Info(sb.ToString());
            connectionChangedCallback(false, connectionLostReason == 1);
        }

        /// <summary>
        /// This does not signal waitForConnect, and neither do the two connection-failure
        /// callbacks. A Connect that ends in any of these cases waits for its full timeout.
        /// </summary>
        public void ServerRejectedCredentials(IDiffusionClientConnector connector, Credentials credentials)
        {
            isConnected = false;
            connectionChangedCallback(false, true);
            logger.ErrorFormat("Credentials rejected - {0}", credentials);
        }

        public void ServerTopicStatusChanged(IDiffusionClientConnector connector, string topicName, TopicStatus statusType)
        {
            if (topicStatusChangedDelegate != null)
            {
                topicStatusChangedDelegate(topicName, statusType);
            }
        }

        /// <summary>
        /// Acknowledgement results are ignored. These two methods exist only to satisfy
        /// IServerAckListener, because this object is set as the client's AckListener.
        /// </summary>
        public void MessageAcknowledged(ITopicMessage message)
        {
        }

        public void MessageNotAcknowledged(ITopicMessage message)
        {
        }

        public void ServerConnectionFailed(IDiffusionClientConnector connector, ServerClosedEventArgs args)
        {
            logger.ErrorFormat("Client failed connection - {0} - Connection State {1}", connector.ClientId, args.ConnectionState);
            isConnected = false;
            connectionChangedCallback(false, true);
        }

        public void ServerConnectionAttemptFailed(IDiffusionClientConnector connector, ServerClosedEventArgs args)
        {
            logger.ErrorFormat("Client Connect Attempt Failed - {0} - Connection State {1}", connector.ClientId, args.ConnectionState);
            isConnected = false;
            connectionChangedCallback(false, true);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disconnect runs first and IsConnected is then polled. The counter test passes for the
        /// values 0 through 9, so there are at most ten one-second sleeps. The loop stops early
        /// once ServerDisconnected clears isConnected.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Disconnect();
                waitForConnect.Dispose();
                int counter = 0;
                while (IsConnected && counter++ < 10)
                {
                    Thread.Sleep(1000);
                }
                externalConnectionListeners.Clear();
                // With client set to null, IsConnected returns false from now on.
                client = null;
                activityDelegate = null;
                connectionChangedCallback = null;
                topicStatusChangedDelegate = null;
            }
        }
    }
}
