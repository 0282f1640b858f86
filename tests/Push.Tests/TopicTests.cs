/*
 * Tests the topic messages the push server fixture pushes, as they come out of ClientConnection
 * and ClientMessageManager, along with the record parser, TopicManager, hierarchy resolution from
 * topic names, and the message resolver configuration section. Each test gets a new connection
 * with an anonymous session. Every message type is routed into one Inbox, so command replies and
 * topic loads arrive in a single ordered stream. Subscribe sends a command, takes a fixed number
 * of messages, keeps the command reply in lastReply and returns the rest, while topic status
 * changes are queued by the connection's third callback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Push.Client;
using Push.Client.MessageResolverConfig;
using Push.Client.Messaging.ServerMessages;
using Record = PushTechnology.DiffusionCore.Messaging.Record;
using PushTechnology.DiffusionCore.Messaging.Enums;
using PushTechnology.DiffusionCore.Messaging.Topic;
using Xunit;
using Commands = Push.Client.Messaging.ClientMessages;
using Replies = Push.Client.Messaging.ServerMessages.CommandMessages;
using Topics = Push.Client.Messaging.ServerMessages.TopicMessages;

namespace Push.Tests
{
    /// <summary>
    /// Pushed topic messages routed and parsed by MessageDirector, kept by TopicManager.
    /// </summary>
    public class TopicTests : IClassFixture<ServerFixture>, IDisposable
    {
        private const string Broker = ServerFixture.BrokerId;
        /// <summary>
        /// Filled by the connection's status callback off the test thread, hence a concurrent
        /// queue.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<string, TopicStatus>> statuses = new ConcurrentQueue<Tuple<string, TopicStatus>>();
        private readonly ClientConnection connection;
        private readonly ClientMessageManager manager;
        private readonly Inbox inbox = new Inbox();
        private MessageBase lastReply;

        public TopicTests(ServerFixture server)
        {
            // The first callback ignores connection state changes, and the third records each
            // topic's name and status.
            connection = new ClientConnection((alive, byClient) => { }, null, (topic, status) => statuses.Enqueue(Tuple.Create(topic, status)));
            manager = new ClientMessageManager(connection.Client);
            // Registering every MessageType lets Next<T> see all traffic, replies and topic
            // messages alike.
            inbox.Listen(manager, Enum.GetValues(typeof(MessageType)).Cast<MessageType>().ToArray());
            connection.Connect(new ConnectionDetails { BrokerId = Broker, Uri = server.Uri }, 3000);
            manager.SendMessage(new Commands.SetAnonymousSessionContext { BrokerId = Broker, AAPIVersion = ServerFixture.Version, Currency = "GBP", Language = "en", OddsFormat = PriceFormat.Decimal });
            // Blocks until the session reply arrives, so each test starts with a session in place.
            inbox.Next<Replies.SetAnonymousSessionContext>();
        }

        public void Dispose()
        {
            manager.Dispose();
            connection.Dispose();
        }

        /// <summary>
        /// topics is the total number of messages to take, reply included. Asking for too few
        /// leaves the rest in the inbox for later calls, while asking for too many times out in
        /// Next. First throws if no command reply is among the messages taken.
        /// </summary>
        private List<MessageBase> Subscribe(ClientMessage command, int topics)
        {
            command.BrokerId = Broker;
            manager.SendMessage(command);
            var received = Enumerable.Range(0, topics).Select(i => inbox.Next<MessageBase>()).ToList();
            lastReply = received.First(m => m.IsCommandResponse);
            return received.Where(m => !m.IsCommandResponse).ToList();
        }

        [Fact]
        public void PricesCarryEverySelectionAndLevel()
        {
            // Two messages: the command reply and a single price load for market 5001.
            var prices = (Topics.BackLayVolumeCurrencyOddsFormat)Subscribe(new Commands.SubscribeDetailedMarketPrices { MarketIds = new long[] { 5001 }, NumberBackPrices = 2, NumberLayPrices = 3, FilterByVolume = 5m, FetchOnly = true }, 2).Single();
            Assert.True(prices.IsTopicLoad);
            // The topic name carries the command's 2 back, 3 lay, volume filter 5 and GBP.
            Assert.EndsWith("/E/E_100/E/E_110/M/E_5001/MEI/MDP/2_3_5_GBP_1", prices.TopicName);
            Assert.Equal(5001, prices.MarketId);
            Assert.Equal(new[] { 2, 3, 5 }, new[] { prices.NumberBackPrices, prices.NumberLayPrices, (int)prices.MBV });
            Assert.Equal("GBP", prices.Currency);
            Assert.Equal(PriceFormat.Decimal, prices.PriceFormat);
            Assert.Equal(new long[] { 50011, 50012, 50013 }, prices.Prices.Select(p => p.SelectionId));
            Assert.All(prices.Prices, p =>
            {
                Assert.Equal(2, p.BackPrices.Count);
                Assert.Equal(3, p.LayPrices.Count);
                Assert.All(p.BackPrices.Concat(p.LayPrices), level => Assert.True(level.Stake > 0 && decimal.Parse(level.DisplayPrice) > 1));
                // Back prices fall and lay prices rise from the first level on.
                Assert.True(decimal.Parse(p.BackPrices[0].DisplayPrice) > decimal.Parse(p.BackPrices[1].DisplayPrice));
                Assert.True(decimal.Parse(p.LayPrices[0].DisplayPrice) < decimal.Parse(p.LayPrices[2].DisplayPrice));
            });
            // The indexer finds a selection's prices by selection id.
            Assert.Equal(prices.Prices[1], prices[50012]);
        }

        [Fact]
        public void MarketInformationAndMatchedAmountsArriveAsTheirKinds()
        {
            // Thirteen messages: the reply and the market's topics, where each of the 2 selections
            // brings Selection1, SExchangeInfo, Language5 and Language6.
            var topics = Subscribe(new Commands.SubscribeMarketInformation { MarketIds = new long[] { 5002 }, FetchOnly = true }, 13);
            Assert.Equal(new[] { "Market1", "MExchangeInfo", "Language7", "Language3", "Selection1", "SExchangeInfo", "Language5", "Language6", "Selection1", "SExchangeInfo", "Language5", "Language6" },
                topics.Select(t => t.MessageName));
            Assert.All(topics, t => Assert.True(t.IsTopicLoad));
            var info = (Topics.MExchangeInfo)topics[1];
            Assert.Equal(new object[] { 5002L, MarketType.MatchOdds, MarketStatus.Active, 2 }, new object[] { info.MarketId, info.MarketType, info.MarketStatus, info.NumberOfSelections });
            Assert.Equal("Everton v Fulham", ((Topics.Language7)topics[2]).Name);
            // Index 9 is the second selection's SExchangeInfo.
            Assert.Equal(50022, ((Topics.SExchangeInfo)topics[9]).SelectionId);
            Assert.Equal("Fulham", ((Topics.Language5)topics[10]).Name);

            var matched = (Topics.Currency3)Subscribe(new Commands.SubscribeMarketMatchedAmounts { MarketIds = new long[] { 5002 }, FetchOnly = true }, 2).Single();
            Assert.Equal(5002, matched.MarketId);
            Assert.Equal("GBP", matched.Currency);
            Assert.True(matched.ForSideAmount > 0 && matched.AgainstSideAmount > 0);
        }

        [Fact]
        public void EventHierarchyCoversTheEventAndItsDescendantsOrItsChildren()
        {
            // The full subtree of event 100 takes 17 messages; with WantDirectDescendentsOnly, 13
            // messages leave out event 121.
            var all = Subscribe(new Commands.SubscribeEventHierarchy { EventClassifierId = 100, FetchOnly = true }, 17);
            Assert.Equal(new long[] { 100, 110, 120, 121 }, all.OfType<Topics.Event1>().Select(e => e.EventId));
            Assert.Equal(new[] { "Event1", "Language4", "EExchangeInfo", "Language2" }, all.Take(4).Select(t => t.MessageName));
            Assert.Equal("La Liga", all.OfType<Topics.Language4>().Single(l => l.EventId == 120).Name);
            var children = Subscribe(new Commands.SubscribeEventHierarchy { EventClassifierId = 100, WantDirectDescendentsOnly = true, FetchOnly = true }, 13);
            Assert.Equal(new long[] { 100, 110, 120 }, children.OfType<Topics.Event1>().Select(e => e.EventId));
        }

        [Fact]
        public void ParserReadsOnAfterLeavingLevelsThatWereNotHandedOut()
        {
            var message = new TopicMessage(Broker + "/E/E_100", false);
            message.PutRecords(new Record("1V1-2V1-3", "nested"), new Record("4", "flat"));
            var parser = new CALLETIXTopicMessageParser(message);
            // After one field of the first record is read, two readNextRecord calls return false
            // before the third reaches the flat record, with ordinal 4 and value "flat".
            Assert.True(parser.readNextRecord());
            Assert.Equal(1, parser.moveNextOrdinal().FieldOrdinal);
            Assert.False(parser.readNextRecord());
            Assert.False(parser.readNextRecord());
            Assert.True(parser.readNextRecord());
            Assert.Equal(4, parser.moveNextOrdinal().FieldOrdinal);
            Assert.Equal("flat", parser.getFieldValue());
        }

        [Fact]
        public void TopicManagerKeepsMessagesByNameAndIdAndStatusesArrive()
        {
            var topicManager = new TopicManager();
            // Without FetchOnly the subscription stays open, so it can be unsubscribed below;
            // market 5001 takes 17 messages.
            var topics = Subscribe(new Commands.SubscribeMarketInformation { MarketIds = new long[] { 5001 } }, 17);
            topics.OfType<Topics.Market1>().ToList().ForEach(topicManager.AddTopicMessage);
            topics.OfType<Topics.Language7>().ToList().ForEach(topicManager.AddTopicMessage);
            topics.OfType<Topics.Selection1>().ToList().ForEach(topicManager.AddTopicMessage);
            topics.OfType<Topics.Language5>().ToList().ForEach(topicManager.AddTopicMessage);
            var market = topics.OfType<Topics.Market1>().Single();
            Assert.Same(market, topicManager.Market1(market.TopicName).TopicMessages.Single());
            // Lookups by topic name and by market id return the same entry.
            Assert.Same(topicManager.Market1(market.TopicName), topicManager.Market1(5001L));
            Assert.Equal("Draw", topicManager.Language5(50012L).TopicMessages.Single().Name);
            Assert.Equal(50013, topicManager.Selection1(50013L).ItemId);
            // A market id does not find a Selection1 entry.
            Assert.Null(topicManager.Selection1(5001L));
            Assert.Equal(TopicStatus.Uncached, topicManager.StatusManager(market.TopicName).TopicStatus);
            // A status is kept for each added topic, and an unknown topic name gives null.
            Assert.Null(topicManager.StatusManager(Broker + "/unknown"));

            var subscriptionId = ((Replies.SubscribeMarketInformation)lastReply).SubscriptionId;
            manager.SendMessage(new Commands.Unsubscribe { BrokerId = Broker, Subscriptions = new List<long> { subscriptionId } });
            inbox.Next<Replies.Unsubscribe>();
            // After unsubscribing, every subscribed topic name has had a status reported, all of
            // them Removed; sorting makes the comparison independent of arrival order.
            Assert.Equal(topics.Select(t => t.TopicName).OrderBy(t => t), statuses.Select(s => s.Item1).OrderBy(t => t));
            Assert.All(statuses, s => Assert.Equal(TopicStatus.Removed, s.Item2));
        }

        [Fact]
        public void IdsResolveFromTopicNames()
        {
            var selection = Subscribe(new Commands.SubscribeMarketInformation { MarketIds = new long[] { 5101 }, FetchOnly = true }, 6).OfType<Topics.Selection1>().Single();
            // The message and its topic name string resolve alike: ResolveHierarchy gives the
            // event ids, and ResolveFullHierarchy adds the market and selection ids.
            Assert.Equal(new long[] { 100, 120, 121 }, selection.ResolveHierarchy());
            Assert.Equal(new long[] { 100, 120, 121, 5101, 51011 }, selection.ResolveFullHierarchy());
            Assert.Equal(new long[] { 100, 120, 121 }, selection.TopicName.ResolveHierarchy());
            Assert.Equal(new long[] { 100, 120, 121, 5101, 51011 }, selection.TopicName.ResolveFullHierarchy());
            // A name with no hierarchy segments resolves to an empty result.
            Assert.Empty("1001/D".ResolveFullHierarchy());
        }

        [Fact]
        public void MessageResolverSectionReadsFromAConfigFile()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            // A temporary config with two resolvers, where only the first lists subscribers.
            File.WriteAllText(path, @"<?xml version=""1.0""?>
<configuration>
  <configSections>
    <section name=""messageResolvers"" type=""Push.Client.MessageResolverConfig.MessageResolverConfigSection, Push.Client"" />
  </configSections>
  <messageResolvers>
    <resolvers>
      <add pattern=""^[0-9]+/D$"" messagename=""Ping"" assembly=""Push.Client"" type=""Push.Client.Messaging.ServerMessages.CommandMessages.Ping"" commandnumber=""22"">
        <subscribers>
          <add assembly=""Push.Director"" type=""Push.Director.PushPingManager"" />
        </subscribers>
      </add>
      <add pattern=""/M/E_([0-9]+)$"" messagename=""Market1"" assembly=""Push.Client"" type=""Push.Client.Messaging.ServerMessages.TopicMessages.Market1"" />
    </resolvers>
  </messageResolvers>
</configuration>");
            try
            {
                // Opening the file as a mapped exe configuration reads the section without
                // touching the test host's own config.
                var configuration = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
                var section = (MessageResolverConfigSection)configuration.GetSection("messageResolvers");
                Assert.Equal(2, section.Elements.Count);
                Assert.Equal("22", section.Elements[0].CommandNumber);
                Assert.Equal("Push.Director.PushPingManager", section.Elements[0].Subscribers[0].Type);
                Assert.Equal("Market1", section.Elements[1].MessageName);
                Assert.Empty(section.Elements[1].Subscribers);
            }
            finally
            {
                // Deletes the file even when an assertion fails.
                File.Delete(path);
            }
        }
    }
}
