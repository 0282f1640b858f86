// Stand-in for the exchange's push server, which can't be had here: accepts the broker ids it
// serves, answers every command Push.Client sends and pushes the topics each subscription implies,
// over the frames of the Diffusion stand-in (stubs/Diffusion/Frames.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PushTechnology.DiffusionExternalClient.Network;

namespace PushServer
{
    public sealed class PushServer : IDisposable
    {
        private readonly Settings settings;
        private readonly List<ClientSession> sessions = new List<ClientSession>();
        private TcpListener listener;
        private int nextClientId;
        private long nextSubscriptionId;

        public PushServer(Settings settings)
        {
            this.settings = settings;
        }

        public int Port { get; private set; }

        /// <summary>
        /// Listens on 127.0.0.1; port 0 takes a free one. Returns the port listened on.
        /// </summary>
        public int Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "PushServer accept" }.Start();
            return Port;
        }

        internal long NewSubscriptionId()
        {
            return Interlocked.Increment(ref nextSubscriptionId);
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var tcp = listener.AcceptTcpClient();
                    new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient tcp)
        {
            try
            {
                var stream = tcp.GetStream();
                var reader = new BinaryReader(stream);
                var credentials = Frame.ReadFrom(reader);
                if (credentials == null || credentials.Kind != FrameKind.Credentials || !settings.BrokerIds.Contains(credentials.Text))
                {
                    Console.WriteLine("Refused broker id {0}", credentials == null ? null : credentials.Text);
                    new Frame { Kind = FrameKind.Rejected }.WriteTo(stream);
                    tcp.Close();
                    return;
                }
                var session = new ClientSession(this, settings, tcp, credentials.Text, "C" + Interlocked.Increment(ref nextClientId));
                lock (sessions) { sessions.Add(session); }
                Console.WriteLine("Client {0} connected for broker {1}", session.ClientId, session.BrokerId);
                session.Run(reader);
                lock (sessions) { sessions.Remove(session); }
                Console.WriteLine("Client {0} disconnected", session.ClientId);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                tcp.Close();
            }
        }

        /// <summary>
        /// Stops listening and drops every client connection.
        /// </summary>
        public void Dispose()
        {
            listener?.Stop();
            List<ClientSession> open;
            lock (sessions) { open = new List<ClientSession>(sessions); }
            open.ForEach(s => s.Close());
        }
    }
}
