/*
 * Tests PushController together with its price, market information, generic market information and
 * session managers against the push server fixture, checking what reaches callbacks, counters and
 * events. Log captures every rendered log4net message in memory so tests can search lines by
 * substring. Director builds one controller with a random SignOn, wires every manager to it, and
 * counts disconnects, session starts, stops and price notifications with Interlocked so the
 * polling test thread sees them. Replies arrive on other threads, so the tests send commands and
 * then poll with Wait.Until.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using Push.Client;
using Push.Client.Messaging.ServerMessages;
using Push.Director;
using Xunit;
using Replies = Push.Client.Messaging.ServerMessages.CommandMessages;

namespace Push.Tests
{
    /// <summary>
    /// Everything log4net writes, for tests that read the log lines.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Lazy runs the configuration once, on first use, however many tests call Start or Lines.
        /// </summary>
        private static readonly Lazy<MemoryAppender> appender = new Lazy<MemoryAppender>(() =>
        {
            var memory = new MemoryAppender();
            // BasicConfigurator attaches the memory appender to the log4net repository of this
            // test assembly.
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetExecutingAssembly()), memory);
            return memory;
        });

        public static void Start()
        {
            // Reading Value forces the appender to be created and configured; the ToString call
            // only gives that read something to do.
            appender.Value.ToString();
        }

        public static IEnumerable<string> Lines(string containing)
        {
            // ToList copies the matching messages, so callers get a snapshot that later logging
            // does not change.
            return appender.Value.GetEvents().Select(e => e.RenderedMessage).Where(m => m.Contains(containing)).ToList();
        }
    }

    /// <summary>
    /// PushController and the managers joined as the example joins them.
    /// </summary>
    public sealed class Director : IDisposable
    {
        /// <summary>
        /// Eight hex characters of a GUID make the SignOn differ per Director, so log lines and
        /// database rows can be filtered down to one test.
        /// </summary>
        public readonly string SignOn = "test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly PushController Controller;
        public readonly PushSessionManager Session;
        public readonly PushPriceManager Prices;
        public readonly PushMarketInfoManager MarketInfo;
        public readonly GenericPushMarketInfoManager GenericMarketInfo;
        /// <summary>
        /// Incremented through Interlocked from the managers' callbacks and read by the test thread
        /// while it polls.
        /// </summary>
        public int Disconnects, Starts, Stops, Notifications;

        public Director(int port, string connectionString = null)
        {
            Log.Start();
            // The last argument runs when the connection goes away and bumps Disconnects.
            Controller = new PushController(ServerFixture.BrokerId, "dpt", "127.0.0.1", port, SignOn, () => Interlocked.Increment(ref Disconnects));
            Prices = new PushPriceManager(Controller, SignOn, () => Interlocked.Increment(ref Notifications), connectionString);
            // The market information manager gets no notification callback, only the SignOn and
            // the optional connection string.
            MarketInfo = new PushMarketInfoManager(Controller, SignOn, null, connectionString);
            GenericMarketInfo = new GenericPushMarketInfoManager(Controller);
            Session = new PushSessionManager(Controller, SignOn, () => Interlocked.Increment(ref Starts), () => Interlocked.Increment(ref Stops));
        }

        public void Dispose()
        {
            // Every manager is disposed before the controller they were all built on, Session
            // first and Controller last.
            Session.Dispose();
            GenericMarketInfo.Dispose();
            MarketInfo.Dispose();
            Prices.Dispose();
            Controller.Dispose();
        }
    }

    public class DirectorTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public DirectorTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Connects and opens an anonymous session, then waits until OnStart has run exactly once
        /// and the session manager reports the session established. The caller owns and disposes
        /// the returned Director.
        /// </summary>
        private Director Anonymous()
        {
            var director = new Director(server.Port);
            Assert.True(director.Controller.Connect(3000));
            director.Controller.CreateAnonymousSession(ServerFixture.Version, "Decimal", "GBP", "en");
            Assert.True(Wait.Until(() => director.Starts == 1 && director.Session.SessionEstablished));
            return director;
        }

        [Fact]
        public void ControllerConnectsPingsAndDisconnectsWithOnDisconnect()
        {
            using (var director = new Director(server.Port))
            {
                Assert.True(director.Controller.Connect(3000));
                Assert.StartsWith("C", director.Controller.ClientId);
                Replies.Ping reply = null;
                director.Controller.RegisterMessageHandlers(MessageType.Ping, m => reply = (Replies.Ping)m);
                director.Controller.PingServer(DateTime.UtcNow, 5);
                Assert.True(Wait.Until(() => reply != null));
                Assert.Equal(ReturnCode.Success, reply.ReturnCode);
                // The test expects Disconnect to return false here, while the disconnect callback
                // still runs exactly once.
                Assert.False(director.Controller.Disconnect());
                Assert.Equal(1, director.Disconnects);
            }
        }

        [Fact]
        public void LostConnectionReachesOnDisconnect()
        {
            using (var own = new ServerFixture())
            using (var director = new Director(own.Port))
            {
                Assert.True(director.Controller.Connect(3000));
                // Disposing this test's own server drops the connection from the server side,
                // which must still reach the disconnect callback.
                own.Server.Dispose();
                Assert.True(Wait.Until(() => director.Disconnects == 1));
            }
        }

        [Fact]
        public void LogonThenLogoffReachesOnStartAndOnStop()
        {
            using (var director = new Director(server.Port))
            {
                Assert.True(director.Controller.Connect(3000));
                director.Controller.LogonPunter(ServerFixture.Version, "alice", "alice-pass", "GBP");
                Assert.True(Wait.Until(() => director.Starts == 1));
                Assert.True(director.Session.SessionEstablished);
                director.Controller.LogoffPunter();
                Assert.True(Wait.Until(() => director.Stops == 1));
                Assert.False(director.Session.SessionEstablished);
            }
        }

        [Fact]
        public void RefusedSessionStillReachesOnStart()
        {
            using (var director = new Director(server.Port))
            {
                Assert.True(director.Controller.Connect(3000));
                // A wrong password, and later version "0.1", each still call OnStart, counting 1
                // and then 2, while SessionEstablished stays false.
                director.Controller.LogonPunter(ServerFixture.Version, "alice", "wrong", "GBP");
                Assert.True(Wait.Until(() => director.Starts == 1));
                Assert.False(director.Session.SessionEstablished);
                director.Controller.CreateAnonymousSession("0.1", "Decimal", "GBP");
                Assert.True(Wait.Until(() => director.Starts == 2));
                Assert.False(director.Session.SessionEstablished);
            }
        }

        [Fact]
        public void PricesAreCountedAndTheMeanGapIsOverTheGaps()
        {
            using (var director = Anonymous())
            {
                var seen = new List<Tuple<DateTime, double>>();
                // For each price message, records when it arrived and the Mtbm the price manager
                // held at that moment. The lock keeps the handler thread from adding while the
                // test copies the list.
                director.Controller.RegisterMessageHandlers(MessageType.BackLayVolumeCurrencyOddsFormat, m => { lock (seen) { seen.Add(Tuple.Create(DateTime.UtcNow, director.Prices.Mtbm)); } });
                director.Controller.SetRefreshPeriod(200);
                // Notifications reaches 1 after SetRefreshPeriod, and 2 once the subscription
                // below is in place.
                Assert.True(Wait.Until(() => director.Notifications == 1));
                director.Controller.CreateMarketPriceSubscription(new long[] { 5002, 42 }, 2, 1);
                Assert.True(Wait.Until(() => seen.Count >= 3));
                Assert.NotNull(director.Prices.SubscriptionId);
                // Of markets 5002 and 42, the price manager counts one as inactive.
                Assert.Equal(1, director.Prices.InactiveMarkets);
                Assert.Equal(2, director.Notifications);
                Tuple<DateTime, double>[] three;
                lock (seen) { three = seen.Take(3).ToArray(); }
                // Three arrivals give two gaps, so the mean gap is the first-to-third span divided
                // by 2. For example, arrivals at 0, 200 and 410 ms give 205 ms, and the Mtbm seen
                // at the third message must lie within 15 ms of that.
                var meanGap = (three[2].Item1 - three[0].Item1).TotalMilliseconds / 2;
                Assert.InRange(three[2].Item2, meanGap - 15, meanGap + 15);
                Assert.True(director.Prices.NumberOfMessages >= 3);
                // With 2 back and 1 lay level for each of market 5002's 2 selections, every
                // message adds 2 × 3 = 6 prices; 4 messages would count 24.
                Assert.Equal(director.Prices.NumberOfMessages * 2 * 3, director.Prices.NumberOfPrices);

                var messages = director.Prices.MessagesOfLastMinute;
                // Logging the minute's counters resets MessagesOfLastMinute to 0 and writes a line
                // under the SignOn holding message and item counts.
                director.Prices.LogCountersOfLastMinute();
                Assert.Equal(0, director.Prices.MessagesOfLastMinute);
                Assert.Contains(Log.Lines(director.SignOn + ": "), l => l.Contains(" messages, ") && l.Contains(" items"));
            }
        }

        [Fact]
        public void MarketInformationIsCountedAndRaisedThenUnsubscribed()
        {
            using (var director = Anonymous())
            {
                var events = new List<string>();
                MarketInfoSubscriptionEventArgs subscription = null;
                director.GenericMarketInfo.MarketInfoSubscription += (s, e) => subscription = e;
                director.GenericMarketInfo.MarketInfoMessageReceived += (s, e) => { lock (events) { events.Add(e.Message.MessageName); } };
                var unsubscribed = 0;
                director.GenericMarketInfo.MarketInfoUnsubscribed += (s, e) => unsubscribed++;
                director.Controller.CreateMarketInfoSubscription(new long[] { 5002, 43 });
                // Market 5002 yields 10 messages that are both counted by the manager and raised
                // as events, while market 43 is reported inactive.
                Assert.True(Wait.Until(() => director.MarketInfo.NumberOfMessages == 10 && events.Count == 10));
                Assert.Equal(director.MarketInfo.SubscriptionId, subscription.SubscriptionId);
                Assert.Equal(new long[] { 43 }, subscription.InactiveMarkets);
                Assert.Equal(1, director.MarketInfo.InactiveMarkets);
                // Of the 12 topic messages market 5002 sends, the two Selection1 messages are not
                // raised as events, which leaves 10.
                Assert.DoesNotContain("Selection1", events);
                Assert.Equal(10, director.MarketInfo.MessagesOfLastMinute);

                director.Controller.CreateMarketPriceSubscription(new long[] { 5001 }, 1, 1);
                Assert.True(Wait.Until(() => director.Prices.SubscriptionId != null));
                // One Unsubscribe clears both the market information and the price subscription
                // ids, and raises MarketInfoUnsubscribed once.
                director.Controller.Unsubscribe();
                Assert.True(Wait.Until(() => unsubscribed == 1));
                Assert.Null(director.MarketInfo.SubscriptionId);
                Assert.Null(director.Prices.SubscriptionId);
            }
        }

        [Fact]
        public void RefusedMarketInfoSubscriptionRaisesTheErrorEvent()
        {
            using (var director = new Director(server.Port))
            {
                MarketInfoErrorEventArgs error = null;
                director.GenericMarketInfo.MarketInfoError += (s, e) => error = e;
                Assert.True(director.Controller.Connect(3000));
                // Subscribing with no session yet is refused with ConnectionInInvalidState, which
                // comes back as the error event naming the action.
                director.Controller.CreateMarketInfoSubscription(new long[] { 5001 });
                Assert.True(Wait.Until(() => error != null));
                Assert.Equal("SubscribeMarketInformation", error.Action);
                Assert.Equal(ReturnCode.ConnectionInInvalidState, error.ReturnCode);
                Assert.Null(director.MarketInfo.SubscriptionId);
            }
        }

        [Fact]
        public void PingRoundTripsAreLoggedWithoutADatabase()
        {
            using (var director = Anonymous())
            using (var pings = new PushPingManager(director.Controller, director.SignOn, 100))
            {
                pings.Start();
                Assert.True(Wait.Until(() => Log.Lines(director.SignOn + ": Ping roundtrip=").Count() >= 2));
                Assert.Contains(Log.Lines(director.SignOn + ": Ping roundtrip="), l => l.EndsWith("queue length=0"));
            }
        }
    }
}
