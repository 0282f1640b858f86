/*
 * Exercises ClientConnection and ClientMessageManager against the push server that the shared
 * ServerFixture exposes at server.Uri. xUnit builds a new instance for each test, so each test
 * gets its own connection, manager and Inbox. Dispose releases the manager before the connection.
 * Replies are observed through Inbox.Listen, registered before the command is sent.
 */
using System;
using System.Collections.Generic;
using Push.Client;
using Push.Client.Messaging.ServerMessages;
using Xunit;
using Commands = Push.Client.Messaging.ClientMessages;
using Replies = Push.Client.Messaging.ServerMessages.CommandMessages;

namespace Push.Tests
{
    public class ClientTests : IClassFixture<ServerFixture>, IDisposable
    {
        private readonly ServerFixture server;
        /// <summary>
        /// Item1 is the alive flag and Item2 byClient, appended in the order the connection reports
        /// them through the constructor's callback.
        /// </summary>
        private readonly List<Tuple<bool, bool>> states = new List<Tuple<bool, bool>>();
        private readonly ClientConnection connection;
        private readonly ClientMessageManager manager;
        private readonly Inbox inbox = new Inbox();

        public ClientTests(ServerFixture server)
        {
            this.server = server;
            connection = new ClientConnection((alive, byClient) => { lock (states) { states.Add(Tuple.Create(alive, byClient)); } });
            manager = new ClientMessageManager(connection.Client);
        }

        public void Dispose()
        {
            manager.Dispose();
            connection.Dispose();
        }

        private void Connect(string brokerId = ServerFixture.BrokerId)
        {
            connection.Connect(new ConnectionDetails { BrokerId = brokerId, Uri = server.Uri }, 3000);
        }

        [Fact]
        public void ConnectsAndDisconnectsWithTheStateCallback()
        {
            Connect();
            Assert.True(connection.IsConnected);
            connection.Disconnect();
            // Polls instead of asserting at once, since the disconnected state may be recorded
            // after Disconnect returns and both entries must be in before states is compared.
            Assert.True(Wait.Until(() => !connection.IsConnected && states.Count == 2));
            Assert.Equal(new[] { Tuple.Create(true, true), Tuple.Create(false, true) }, states);
        }

        [Fact]
        public void BrokerIdTheServerDoesNotServeIsRefused()
        {
            Connect("999");
            Assert.False(connection.IsConnected);
            Assert.Equal(new[] { Tuple.Create(false, true) }, states);
        }

        [Fact]
        public void PingReplyReachesItsCallbackTyped()
        {
            Connect();
            // Listening before SendMessage means the reply cannot arrive before the inbox's
            // callback is registered.
            inbox.Listen(manager, MessageType.Ping);
            var sent = manager.SendMessage(new Commands.Ping { BrokerId = ServerFixture.BrokerId, CurrentClientTime = DateTime.UtcNow });
            var reply = inbox.Next<Replies.Ping>();
            // The matching CorrelationId ties this reply to the Ping just sent, not to some other
            // Ping message.
            Assert.Equal(sent.CorrelationId, reply.CorrelationId);
            Assert.Equal(ReturnCode.Success, reply.ReturnCode);
            Assert.True(reply.IsCommandResponse);
            Assert.Equal(0, reply.MessagesInQueue);
        }
    }
}
