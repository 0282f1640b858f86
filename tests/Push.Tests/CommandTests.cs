/*
 * Checks both directions of the command protocol: the raw topic messages the manager produces,
 * captured by RecordingManager, and the typed replies that come back. The constructor subscribes
 * the Inbox to every MessageType before connecting, so each test starts on a fresh connection with
 * a listener already in place. Send<T> pairs one command with the next reply and checks its
 * correlation and broker ids, so tests send strictly one command at a time. The raw checks read
 * records through the topic message's cursor, which must be rewound before each pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Push.Client;
using Push.Client.Messaging.ServerMessages;
using PushTechnology.DiffusionCore.Messaging.Topic;
using PushTechnology.DiffusionExternalClient;
using Xunit;
using Commands = Push.Client.Messaging.ClientMessages;
using Replies = Push.Client.Messaging.ServerMessages.CommandMessages;

namespace Push.Tests
{
    /// <summary>
    /// Commands sent through ClientMessageManager and their replies through MessageDirector's
    /// callbacks, against the stand-in push server.
    /// </summary>
    public class CommandTests : IClassFixture<ServerFixture>, IDisposable
    {
        /// <summary>
        /// Hooks MessageSent to keep every raw topic message in send order, so Sent.Last() is the
        /// command just sent and Sent[i] is the i-th one since this manager was made.
        /// </summary>
        private sealed class RecordingManager : ClientMessageManager
        {
            public readonly List<ITopicMessage> Sent = new List<ITopicMessage>();

            public RecordingManager(ExternalClient client) : base(client) { }

            protected override void MessageSent(ITopicMessage rawMessage, ClientMessage clientMessage)
            {
                Sent.Add(rawMessage);
            }
        }

        private const string Broker = ServerFixture.BrokerId;
        private readonly ClientConnection connection;
        private readonly RecordingManager manager;
        private readonly Inbox inbox = new Inbox();

        public CommandTests(ServerFixture server)
        {
            connection = new ClientConnection((alive, byClient) => { });
            manager = new RecordingManager(connection.Client);
            inbox.Listen(manager, Enum.GetValues(typeof(MessageType)).Cast<MessageType>().ToArray());
            connection.Connect(new ConnectionDetails { BrokerId = Broker, Uri = server.Uri }, 3000);
        }

        public void Dispose()
        {
            manager.Dispose();
            connection.Dispose();
        }

        /// <summary>
        /// Holds only while one command is outstanding. The next reply in the inbox is taken as T,
        /// and the correlation-id check fails if it answers anything else.
        /// </summary>
        private T Send<T>(ClientMessage command) where T : MessageBase
        {
            var sent = manager.SendMessage(command);
            var reply = inbox.Next<T>();
            Assert.Equal(sent.CorrelationId, reply.CorrelationId);
            Assert.Equal(Broker, reply.BrokerId);
            return reply;
        }

        /// <summary>
        /// Lazy, so the Rewind runs only when the sequence is enumerated. A full pass leaves the
        /// message at its end, so callers rewind again before reading it once more.
        /// </summary>
        private static IEnumerable<string> Ordinals(ITopicMessage message)
        {
            message.Rewind();
            while (message.HasRemaining)
            {
                yield return message.NextRecord().GetField(0);
            }
        }

        [Fact]
        public void EachCommandIsSentAsItsIdThenCorrelationIdThenItsRecords()
        {
            // Each value is the first header, a colon, then field 0 of each record in order; a
            // gap, such as 5 in the first entry, means no record with that ordinal was written.
            // The later checks take entries in the order written: the fifth is
            // SubscribeDetailedMarketPrices, and correlation ids run from 1 to 11.
            var commands = new Dictionary<ClientMessage, string>
            {
                { new Commands.SetAnonymousSessionContext { Currency = "GBP", Language = "en", OddsFormat = PriceFormat.Decimal, AAPIVersion = "2.0" }, "1:0,1,2,3,4,6,7" },
                { new Commands.LogonPunter { PartnerUsername = "alice", Password = "p", Currency = "GBP", AAPIVersion = "2.0" }, "2:0,4,5,6,8,9" },
                { new Commands.LogoffPunter(), "3:0" },
                { new Commands.SubscribeMarketInformation { MarketIds = new long[] { 5001, 5002 } }, "9:0,6,7" },
                { new Commands.SubscribeDetailedMarketPrices { EventClassifierId = 110, MarketTypesToInclude = new[] { MarketType.Win, MarketType.Place } }, "10:0,1,3,4,6,7,8,11" },
                { new Commands.SubscribeEventHierarchy { EventClassifierId = 100 }, "12:0,2,3,4,5" },
                { new Commands.SubscribeMarketMatchedAmounts { MarketIds = new long[] { 5001 } }, "14:0,5,7" },
                { new Commands.Unsubscribe { Subscriptions = new List<long> { 7, 8 } }, "20:0,1" },
                { new Commands.Ping { LastPingRoundtripMS = 12 }, "22:0,2" },
                { new Commands.SetRefreshPeriod { RefreshPeriodMS = 500 }, "60:0,1" },
                { new Commands.GetRefreshPeriod(), "61:0" },
            };
            foreach (var command in commands)
            {
                // The literals leave BrokerId unset; it also names the topic, Broker + "/D".
                command.Key.BrokerId = Broker;
                var sent = manager.SendMessage(command.Key);
                var raw = manager.Sent.Last();
                Assert.Equal(Broker + "/D", raw.TopicName);
                Assert.Equal(command.Value, raw.GetHeaders()[0] + ":" + string.Join(",", Ordinals(raw)));
                // Ordinals left the cursor at the end. Field 1 of the first record holds the
                // correlation id as text, for example "1" for the first command.
                raw.Rewind();
                Assert.Equal(sent.CorrelationId.ToString(), raw.NextRecord().GetField(1));
            }
            // SendMessage wrote the ids onto the command objects themselves; they count up from 1
            // because this manager is new for the test.
            Assert.Equal(Enumerable.Range(1, 11), commands.Keys.Select(c => c.CorrelationId));
            var subscribe = manager.Sent[4];
            subscribe.Rewind();
            // Record 0 is read and dropped, so the seven values compared are field 1 of the
            // records with ordinals 1, 3, 4, 6, 7, 8 and 11. These are the classifier 110, both
            // market types joined by ~, then the fields left unset as F, 0, 0, 0.00 and F.
            Assert.Equal(new[] { "110", "1~2", "F", "0", "0", "0.00", "F" }, Enumerable.Range(0, 8).Select(i => subscribe.NextRecord().GetField(1)).ToList().Skip(1));
        }

        [Fact]
        public void EachReplyIsRoutedToItsKindAndParsed()
        {
            // Each Send waits for its reply, so the steps below run in this order on one
            // connection, and later ones may rely on the session the earlier ones set up.
            var anonymous = Send<Replies.SetAnonymousSessionContext>(new Commands.SetAnonymousSessionContext { BrokerId = Broker, Currency = "EUR", Language = "en", OddsFormat = PriceFormat.Decimal, AAPIVersion = ServerFixture.Version });
            Assert.Equal(ReturnCode.Success, anonymous.ReturnCode);
            Assert.Equal(65536, anonymous.MaximumMessageSize);

            // This command sets no currency or language, so the EUR, es and Fractional checked
            // below come from the server side for this account.
            var logon = Send<Replies.LogonPunter>(new Commands.LogonPunter { BrokerId = Broker, PartnerUsername = "bruno", Password = "bruno-pass", AAPIVersion = ServerFixture.Version });
            Assert.Equal(ReturnCode.Success, logon.ReturnCode);
            Assert.Equal("EUR", logon.Currency);
            Assert.Equal("es", logon.Language);
            Assert.Equal(PriceFormat.Fractional, logon.PriceFormat);
            Assert.Equal(PurseIntegrationMode.SinglePurse, logon.PurseIntegrationMode);
            Assert.False(string.IsNullOrEmpty(logon.SessionToken));
            // ToString must leave the token out, so logging a reply does not show it.
            Assert.DoesNotContain(logon.SessionToken, logon.ToString());

            var set = Send<Replies.SetRefreshPeriod>(new Commands.SetRefreshPeriod { BrokerId = Broker, RefreshPeriodMS = 750 });
            Assert.Equal(750, set.RefreshPeriodMS);
            // Reading back 750 shows that the value set just above was kept for this connection.
            Assert.Equal(750, Send<Replies.GetRefreshPeriod>(new Commands.GetRefreshPeriod { BrokerId = Broker }).RefreshPeriodMS);

            var info = Send<Replies.SubscribeMarketInformation>(new Commands.SubscribeMarketInformation { BrokerId = Broker, MarketIds = new long[] { 5001 }, FetchOnly = true });
            var prices = Send<Replies.SubscribeDetailedMarketPrices>(new Commands.SubscribeDetailedMarketPrices { BrokerId = Broker, MarketIds = new long[] { 5002 }, NumberBackPrices = 1, NumberLayPrices = 1 });
            var hierarchy = Send<Replies.SubscribeEventHierarchy>(new Commands.SubscribeEventHierarchy { BrokerId = Broker, EventClassifierId = 120 });
            var matched = Send<Replies.SubscribeMarketMatchedAmounts>(new Commands.SubscribeMarketMatchedAmounts { BrokerId = Broker, MarketIds = new long[] { 5101 } });
            Assert.All(new MessageBase[] { info, prices, hierarchy, matched }, r => Assert.Equal(ReturnCode.Success, r.ReturnCode));
            // Null, not an empty list, when every requested market is known; unknown ids are
            // listed here instead.
            Assert.Null(prices.InactiveMarkets);
            Assert.Equal(4, new[] { info.SubscriptionId, prices.SubscriptionId, hierarchy.SubscriptionId, matched.SubscriptionId }.Distinct().Count());

            // Unknown ids do not fail the command; they are only listed as inactive, while the
            // live subscription is dropped.
            var unsubscribe = Send<Replies.Unsubscribe>(new Commands.Unsubscribe { BrokerId = Broker, Subscriptions = new List<long> { prices.SubscriptionId, 999999 } });
            Assert.Equal(ReturnCode.Success, unsubscribe.ReturnCode);
            Assert.Equal(new long[] { 999999 }, unsubscribe.InactiveSubscriptions);

            Assert.Equal(ReturnCode.Success, Send<Replies.LogoffPunter>(new Commands.LogoffPunter { BrokerId = Broker }).ReturnCode);
        }

        [Fact]
        public void CallbackRegisteredWhileAReplyIsHandedOutLeavesTheOthersToRun()
        {
            // This callback runs while the Ping reply is handed out. It registers another callback
            // from a second thread and waits up to 5000 ms for it; the later Inbox must still get
            // the reply after that.
            manager.RegisterCallBack(MessageType.Ping, m =>
            {
                var other = new Thread(() => manager.RegisterCallBack(MessageType.Ping, n => { }));
                other.Start();
                other.Join(5000);
            });
            var later = new Inbox();
            later.Listen(manager, MessageType.Ping);
            manager.SendMessage(new Commands.Ping { BrokerId = Broker });
            Assert.Equal(ReturnCode.Success, later.Next<Replies.Ping>().ReturnCode);
        }

        [Fact]
        public void RefusedVersionOrAccountComesBackAsItsReturnCode()
        {
            // Version "1.0" is refused by both session commands, while ServerFixture.Version is
            // accepted.
            Assert.Equal(ReturnCode.IncorrectVersionNumber, Send<Replies.SetAnonymousSessionContext>(new Commands.SetAnonymousSessionContext { BrokerId = Broker, AAPIVersion = "1.0" }).ReturnCode);
            Assert.Equal(ReturnCode.IncorrectVersionNumber, Send<Replies.LogonPunter>(new Commands.LogonPunter { BrokerId = Broker, PartnerUsername = "alice", Password = "alice-pass", AAPIVersion = "1.0" }).ReturnCode);
            // An unknown user and a wrong password give different codes, and a refused logon
            // carries no session token.
            Assert.Equal(ReturnCode.UsernameDoesNotExist, Send<Replies.LogonPunter>(new Commands.LogonPunter { BrokerId = Broker, PartnerUsername = "nobody", Password = "x", AAPIVersion = ServerFixture.Version }).ReturnCode);
            var refused = Send<Replies.LogonPunter>(new Commands.LogonPunter { BrokerId = Broker, PartnerUsername = "alice", Password = "wrong", AAPIVersion = ServerFixture.Version });
            Assert.Equal(ReturnCode.PunterNotAuthenticated, refused.ReturnCode);
            Assert.Null(refused.SessionToken);
        }

        [Fact]
        public void SubscriptionsWithoutASessionOrForUnknownItemsAreReported()
        {
            // Before any session context exists on this fresh connection, a subscription is
            // refused outright; after the anonymous context it is served.
            Assert.Equal(ReturnCode.ConnectionInInvalidState, Send<Replies.SubscribeDetailedMarketPrices>(new Commands.SubscribeDetailedMarketPrices { BrokerId = Broker, MarketIds = new long[] { 5001 } }).ReturnCode);
            Send<Replies.SetAnonymousSessionContext>(new Commands.SetAnonymousSessionContext { BrokerId = Broker, AAPIVersion = ServerFixture.Version });
            // Unknown market ids do not fail the call; they come back in InactiveMarkets while
            // 5001 is served.
            var prices = Send<Replies.SubscribeDetailedMarketPrices>(new Commands.SubscribeDetailedMarketPrices { BrokerId = Broker, MarketIds = new long[] { 5001, 42, 43 }, FetchOnly = true });
            Assert.Equal(ReturnCode.Success, prices.ReturnCode);
            Assert.Equal(new long[] { 42, 43 }, prices.InactiveMarkets);
            // An unknown classifier, unlike unknown market ids, fails the whole command with its
            // own return code.
            var info = Send<Replies.SubscribeMarketInformation>(new Commands.SubscribeMarketInformation { BrokerId = Broker, EventClassifierId = 77 });
            Assert.Equal(ReturnCode.EventClassifierDoesNotExist, info.ReturnCode);
        }
    }
}
