// Stand-in for Push Technology's Diffusion .NET client (not served by any registry): connection
// details, credentials and the listener interfaces. Only the members its callers use.
using System;
using System.Collections.Generic;
using System.Linq;
using PushTechnology.DiffusionCore.Connection.Interfaces;
using PushTechnology.DiffusionCore.Messaging.Enums;

namespace PushTechnology.DiffusionCore
{
    public sealed class Credentials
    {
        public string UserName { get; set; }

        public override string ToString()
        {
            return "UserName: " + UserName;
        }
    }

    public enum ServerState
    {
        Connected,
        Closed
    }

    public enum SocketState
    {
        Open,
        Closed
    }

    /// <summary>
    /// How a connection ended: it never opened, the server closed it, or (none of those) the
    /// client closed it.
    /// </summary>
    public sealed class ConnectionState
    {
        private readonly bool failed;
        private readonly bool closedByServer;

        public ConnectionState(bool failed, bool closedByServer)
        {
            this.failed = failed;
            this.closedByServer = closedByServer;
            ServerState = closedByServer || failed ? DiffusionCore.ServerState.Closed : DiffusionCore.ServerState.Connected;
            SocketState = DiffusionCore.SocketState.Closed;
        }

        public ServerState? ServerState { get; private set; }
        public SocketState? SocketState { get; private set; }

        public bool ConnectionFailed() { return failed; }
        public bool ServerClosedWithCtrlC() { return false; }
        public bool ServerClosedWithReset() { return false; }
        public bool ServerConnectionClosed() { return closedByServer; }

        public override string ToString()
        {
            return string.Format("Failed: {0} ClosedByServer: {1}", failed, closedByServer);
        }
    }

    public class ServerClosedEventArgs : EventArgs
    {
        public ServerClosedEventArgs(ConnectionState state)
        {
            ConnectionState = state;
        }

        public ConnectionState ConnectionState { get; private set; }
    }

    public class ServerDetailsEventArgs : EventArgs
    {
        public ServerDetailsEventArgs(IServerDetails details)
        {
            ServerDetails = details;
        }

        public IServerDetails ServerDetails { get; private set; }
    }

    public interface IDiffusionClientConnector
    {
        string ClientId { get; }
    }

    public interface IServerConnectionListener
    {
        void ServerConnected(IDiffusionClientConnector connector);
        void ServerDisconnected(IDiffusionClientConnector connector, ServerClosedEventArgs args);
        void ServerRejectedCredentials(IDiffusionClientConnector connector, Credentials credentials);
        void ServerTopicStatusChanged(IDiffusionClientConnector connector, string topicName, TopicStatus statusType);
        void ServerConnectionFailed(IDiffusionClientConnector connector, ServerClosedEventArgs args);
        void ServerConnectionAttemptFailed(IDiffusionClientConnector connector, ServerClosedEventArgs args);
    }
}

namespace PushTechnology.DiffusionCore.Connection.Interfaces
{
    public interface IServerDetails
    {
        Uri Url { get; }
    }

    public interface IConnectionDetails
    {
        bool AutoAcknowledging { get; set; }
        Credentials Credentials { get; set; }
        IEnumerable<IServerDetails> ServerDetails { get; }
    }
}

namespace PushTechnology.DiffusionCore.Connection.Connectors.Connection
{
    public static class ConnectionFactory
    {
        /// <summary>
        /// The servers are tried in the order given.
        /// </summary>
        public static IConnectionDetails CreateConnectionDetails(IEnumerable<string> urls)
        {
            return new ConnectionDetails(urls.Select(u => (IServerDetails)new ServerDetails(new Uri(u))).ToList());
        }

        private sealed class ServerDetails : IServerDetails
        {
            public ServerDetails(Uri url) { Url = url; }
            public Uri Url { get; private set; }
            public override string ToString() { return Url.ToString(); }
        }

        private sealed class ConnectionDetails : IConnectionDetails
        {
            public ConnectionDetails(IEnumerable<IServerDetails> servers) { ServerDetails = servers; }
            public bool AutoAcknowledging { get; set; }
            public Credentials Credentials { get; set; }
            public IEnumerable<IServerDetails> ServerDetails { get; private set; }
        }
    }
}

namespace PushTechnology.DiffusionCore.Exceptions
{
    public class ConnectionException : Exception
    {
        public ConnectionException(string message, Exception inner = null) : base(message, inner) { }
    }
}
