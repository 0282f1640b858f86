/*
 * Wraps one push-server connection and the message interface built on its client, exposing
 * connect, disconnect, callback registration and sending. Connection state changes are logged, and
 * a not-alive notification calls the onDisconnect action given at construction. Sends are
 * serialized with a private lock, while registration calls pass straight through without it.
 */
using System;
using System.Reflection;
using log4net;
using Push.Client;
using Push.Client.Messaging.ServerMessages;
using ServiceUtilities;

namespace Push.Director
{
    /// <summary>
    /// Interface that hides away the Push Connection object and the PushMessageInterface.
    /// Just handles low level communications with push server
    /// </summary>
    internal sealed class PushClient : IDisposable
    {
        private readonly ClientConnection pushConnection;
        private readonly PushMessageInterface pushMessageInterface;
        private readonly object messageSendLock = new object();
        private readonly Action onDisconnect;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public PushClient(Action onDisconnect)
        {
            this.onDisconnect = onDisconnect;
            // The connection is created once here and never replaced, so Connect after a
            // disconnect reuses this same object.
            pushConnection = new ClientConnection(connectionChange, null, null);
            pushMessageInterface = new PushMessageInterface(pushConnection.Client);

        }

        private void connectionChange(bool alive, bool clientTriggered)
        {
            // clientTriggered is not consulted, so onDisconnect runs for every not-alive
            // notification, whatever caused it.
            log.Info(Globals.ServerName + ": Push server " + (alive ? "connected!" : "not connected!"));

            if (!alive)
            {
                onDisconnect();
            }
        } 

        public void RegisterMessageHandlers(MessageType messageType, MessageCallBack callback)
        {
            pushMessageInterface.RegisterCallBack(messageType, callback);
        }

        public void DeregisterMessageHandlers(MessageType messageType)
        {
            pushMessageInterface.DeregisterCallBack(messageType);
        }

        public string ClientId
        {
            get
            {
                // Returns null when there is no connection client, "Not Set" when the client
                // exists but has no id yet, and the id otherwise.
                return (pushConnection != null && pushConnection.Client != null)
                           ? (String.IsNullOrEmpty(pushConnection.Client.ClientId)
                                  ? "Not Set"
                                  : pushConnection.Client.ClientId)
                           : null;
            }
        }

        public bool IsConnected { get { return pushConnection.IsConnected; } }

        internal bool Disconnect()
        {
            if (IsConnected)
            {
                pushConnection.Disconnect();
            }
            else
            {
                log.DebugFormat("Already disconnected");
            }
            // Returns the state read after the call, so false means disconnected and true means
            // the connection still reported alive right after Disconnect.
            return IsConnected;
        }

        public bool Connect(string brokerId, string uri, int timeOutMs = 20000)
        {
            if (!IsConnected)
            {
                pushConnection.Connect(new ConnectionDetails { BrokerId = brokerId, Uri = uri }, timeOutMs);
            }
            // A call while already connected is a no-op. The result is the state after the
            // attempt, so false means the connection was not up when Connect returned; timeOutMs
            // is in milliseconds.
            return IsConnected;
        }

        public ClientMessage SendMessage(ClientMessage message)
        {
            // The lock keeps sends from several threads from interleaving their calls into the
            // message interface.
            lock (messageSendLock)
            {
                return pushMessageInterface.SendMessage(message);
            }
        }

        public void Dispose()
        {
            pushConnection.Dispose();
        }
    }
}
