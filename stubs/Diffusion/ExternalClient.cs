// Stand-in for Push Technology's Diffusion .NET client (not served by any registry): the client
// that connects to a push server over TCP, in the frame format of Frames.cs, and hands what it
// receives to its listeners. Only the members Push.Client calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using PushTechnology.DiffusionCore;
using PushTechnology.DiffusionCore.Connection.Interfaces;
using PushTechnology.DiffusionCore.Exceptions;
using PushTechnology.DiffusionCore.Messaging.Ack;
using PushTechnology.DiffusionCore.Messaging.Topic;
using PushTechnology.DiffusionExternalClient.Network;

namespace PushTechnology.DiffusionExternalClient
{
    public sealed class ExternalClient : IDiffusionClientConnector, IMessageSource
    {
        private readonly object sync = new object();
        private readonly List<ITopicListener> topicListeners = new List<ITopicListener>();
        private readonly List<IServerConnectionListener> serverConnectionListeners = new List<IServerConnectionListener>();
        private TcpClient tcpClient;
        private Stream stream;
        private volatile bool connected;
        private volatile bool closing;

        public event EventHandler<ServerDetailsEventArgs> ConnectionDetailsAcquired;
        public event EventHandler ConnectionSequenceExhausted;
        public event EventHandler ConnectionServiceStopped;

        public IConnectionDetails ConnectionDetails { get; set; }
        public IServerAckListener AckListener { get; set; }
        public bool IsAutoAcknowledging { get; set; }
        public string ClientId { get; private set; }
        public bool IsConnected { get { return connected; } }

        public IList<IServerConnectionListener> ServerConnectionListeners
        {
            get { lock (sync) { return serverConnectionListeners.ToList(); } }
        }

        public void AddServerConnectionListener(IServerConnectionListener listener)
        {
            lock (sync) { serverConnectionListeners.Add(listener); }
        }

        public void AddGlobalTopicListener(ITopicListener listener)
        {
            lock (sync) { topicListeners.Add(listener); }
        }

        public void RemoveTopicListener(ITopicListener listener)
        {
            lock (sync) { topicListeners.Remove(listener); }
        }

        /// <summary>
        /// Tries each server in turn; the first that accepts the credentials is kept and read from
        /// on a background thread. Every outcome reaches the server-connection listeners.
        /// </summary>
        public void Connect()
        {
            if (ConnectionDetails == null)
            {
                throw new ConnectionException("No connection details set");
            }
            closing = false;
            foreach (var server in ConnectionDetails.ServerDetails)
            {
                TcpClient candidate = null;
                try
                {
                    candidate = new TcpClient();
                    candidate.Connect(server.Url.Host, server.Url.Port);
                }
                catch (SocketException)
                {
                    candidate.Dispose();
                    Notify(l => l.ServerConnectionAttemptFailed(this, new ServerClosedEventArgs(new ConnectionState(true, false))));
                    continue;
                }
                ConnectionDetailsAcquired?.Invoke(this, new ServerDetailsEventArgs(server));
                var networkStream = candidate.GetStream();
                var reader = new BinaryReader(networkStream);
                var credentials = ConnectionDetails.Credentials ?? new Credentials();
                new Frame { Kind = FrameKind.Credentials, Text = credentials.UserName }.WriteTo(networkStream);
                var answer = Frame.ReadFrom(reader);
                if (answer == null || answer.Kind != FrameKind.Accepted)
                {
                    candidate.Dispose();
                    Notify(l => l.ServerRejectedCredentials(this, credentials));
                    return;
                }
                tcpClient = candidate;
                stream = networkStream;
                ClientId = answer.Text;
                connected = true;
                new Thread(() => ReadLoop(candidate, reader)) { IsBackground = true, Name = "Diffusion reader " + ClientId }.Start();
                Notify(l => l.ServerConnected(this));
                return;
            }
            ConnectionSequenceExhausted?.Invoke(this, EventArgs.Empty);
            Notify(l => l.ServerConnectionFailed(this, new ServerClosedEventArgs(new ConnectionState(true, false))));
        }

        public void Send(ITopicMessage message)
        {
            if (!connected)
            {
                throw new ConnectionException("Not connected");
            }
            lock (sync)
            {
                new Frame { Kind = FrameKind.Message, Message = message }.WriteTo(stream);
            }
        }

        /// <summary>
        /// Closes the connection and reports ServerDisconnected before it returns.
        /// </summary>
        public void Close()
        {
            closing = true;
            var current = tcpClient;
            if (current != null)
            {
                current.Close();
            }
            ReportDisconnected(false);
        }

        private void ReadLoop(TcpClient owner, BinaryReader reader)
        {
            try
            {
                Frame frame;
                while ((frame = Frame.ReadFrom(reader)) != null)
                {
                    if (frame.Kind == FrameKind.Message)
                    {
                        ITopicListener[] listeners;
                        lock (sync) { listeners = topicListeners.ToArray(); }
                        foreach (var listener in listeners)
                        {
                            frame.Message.Rewind();
                            if (listener.HandleTopicMessage(this, frame.Message))
                            {
                                break;
                            }
                        }
                    }
                    else if (frame.Kind == FrameKind.TopicStatus)
                    {
                        Notify(l => l.ServerTopicStatusChanged(this, frame.Text, frame.Status));
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
            }
            owner.Dispose();
            if (!closing)
            {
                ReportDisconnected(true);
            }
        }

        /// <summary>
        /// Only the first report after a connect reaches the listeners.
        /// </summary>
        private void ReportDisconnected(bool byServer)
        {
            lock (sync)
            {
                if (!connected)
                {
                    return;
                }
                connected = false;
            }
            Notify(l => l.ServerDisconnected(this, new ServerClosedEventArgs(new ConnectionState(false, byServer))));
            ConnectionServiceStopped?.Invoke(this, EventArgs.Empty);
        }

        private void Notify(Action<IServerConnectionListener> call)
        {
            ServerConnectionListeners.ToList().ForEach(call);
        }
    }
}
