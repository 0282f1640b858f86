// Stand-in for the exchange's push server: one connected client, its session, subscriptions and
// outgoing queue. Replies carry the command id as first header, then ("0", correlation id),
// ("1", return code) and the ordinals of the reply.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using PushTechnology.DiffusionCore.Messaging;
using PushTechnology.DiffusionCore.Messaging.Enums;
using PushTechnology.DiffusionCore.Messaging.Topic;
using PushTechnology.DiffusionExternalClient.Network;

namespace PushServer
{
    internal sealed class ClientSession
    {
        private const int Success = 0;
        private const int EventClassifierDoesNotExist = 5;
        private const int IncorrectVersionNumber = 308;
        private const int UsernameDoesNotExist = 518;
        private const int PunterNotAuthenticated = 612;
        private const int ConnectionInInvalidState = 672;

        private enum Kind { Prices, MarketInformation, EventHierarchy, MatchedAmounts }

        private sealed class Subscription
        {
            public long Id;
            public Kind Kind;
            public bool FetchOnly;
            public List<KeyValuePair<List<Event>, Market>> Markets = new List<KeyValuePair<List<Event>, Market>>();
            public int Back, Lay, Mbv;
            public readonly HashSet<string> Topics = new HashSet<string>();
        }

        private readonly PushServer server;
        private readonly Settings settings;
        private readonly TcpClient tcp;
        private readonly Stream stream;
        private readonly BlockingCollection<Frame> outgoing = new BlockingCollection<Frame>();
        private readonly Dictionary<long, Subscription> subscriptions = new Dictionary<long, Subscription>();
        private readonly HashSet<string> loadedTopics = new HashSet<string>();
        private readonly Random random = new Random();
        private readonly Timer refreshTimer;
        private int refreshPeriodMs = 1000;
        private string currency = "GBP";
        private string language = "--";
        private int priceFormat = 1;
        private bool sessionOpen;

        public ClientSession(PushServer server, Settings settings, TcpClient tcp, string brokerId, string clientId)
        {
            this.server = server;
            this.settings = settings;
            this.tcp = tcp;
            stream = tcp.GetStream();
            BrokerId = brokerId;
            ClientId = clientId;
            refreshTimer = new Timer(_ => Refresh());
        }

        public string BrokerId { get; private set; }
        public string ClientId { get; private set; }

        public void Run(BinaryReader reader)
        {
            new Thread(WriteLoop) { IsBackground = true }.Start();
            outgoing.Add(new Frame { Kind = FrameKind.Accepted, Text = ClientId });
            refreshTimer.Change(refreshPeriodMs, refreshPeriodMs);
            try
            {
                Frame frame;
                while ((frame = Frame.ReadFrom(reader)) != null)
                {
                    if (frame.Kind == FrameKind.Message && frame.Message.TopicName == BrokerId + "/D")
                    {
                        lock (subscriptions)
                        {
                            Handle(frame.Message);
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            Close();
        }

        public void Close()
        {
            refreshTimer.Dispose();
            outgoing.CompleteAdding();
            tcp.Close();
        }

        private void WriteLoop()
        {
            try
            {
                foreach (var frame in outgoing.GetConsumingEnumerable())
                {
                    frame.WriteTo(stream);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
        }

        private void Send(ITopicMessage message)
        {
            if (!outgoing.IsAddingCompleted)
            {
                outgoing.Add(new Frame { Kind = FrameKind.Message, Message = message });
            }
        }

        private void Handle(ITopicMessage command)
        {
            var commandId = command.GetHeaders()[0];
            var fields = new Dictionary<string, string>();
            while (command.HasRemaining)
            {
                var record = command.NextRecord().GetFields();
                fields[record[0]] = record.Count > 1 ? record[1] : null;
            }
            Console.WriteLine("{0}: command {1} {2}", ClientId, commandId, string.Join(" ", fields.Where(f => f.Key != "5" || commandId != "2").Select(f => f.Key + "=" + f.Value)));
            var correlationId = Field(fields, "0");
            var extra = new List<KeyValuePair<string, string>>();
            var returnCode = Success;
            Action after = null;
            switch (commandId)
            {
                case "1":
                    returnCode = Field(fields, "6") == settings.AapiVersion ? Success : IncorrectVersionNumber;
                    if (returnCode == Success)
                    {
                        currency = Field(fields, "1") ?? currency;
                        language = Field(fields, "2") ?? language;
                        priceFormat = int.Parse(Field(fields, "3") ?? "1");
                        Add(extra, "2", settings.MaximumMessageSize.ToString());
                    }
                    sessionOpen = returnCode == Success;
                    break;
                case "2":
                    returnCode = Logon(fields, extra);
                    sessionOpen = returnCode == Success;
                    break;
                case "3":
                    sessionOpen = false;
                    currency = "GBP";
                    language = "--";
                    priceFormat = 1;
                    break;
                case "9":
                    returnCode = Subscribe(Kind.MarketInformation, fields, "2", "5", "6", "7", extra, out after);
                    break;
                case "10":
                    returnCode = Subscribe(Kind.Prices, fields, "1", "4", "5", "11", extra, out after);
                    break;
                case "12":
                    returnCode = Subscribe(Kind.EventHierarchy, fields, "2", "3", null, "5", extra, out after);
                    break;
                case "14":
                    returnCode = Subscribe(Kind.MatchedAmounts, fields, "1", "4", "5", "7", extra, out after);
                    break;
                case "20":
                    Unsubscribe(Field(fields, "1"), extra);
                    break;
                case "22":
                    Add(extra, "2", outgoing.Count.ToString());
                    break;
                case "60":
                    refreshPeriodMs = int.Parse(Field(fields, "1"));
                    refreshTimer.Change(refreshPeriodMs, refreshPeriodMs);
                    Add(extra, "2", refreshPeriodMs.ToString());
                    break;
                case "61":
                    Add(extra, "2", refreshPeriodMs.ToString());
                    break;
                default:
                    return;
            }
            var reply = new TopicMessage(BrokerId + "/D", false);
            reply.SetHeaders(commandId);
            reply.PutRecords(new Record("0", correlationId), new Record("1", returnCode.ToString()));
            extra.ForEach(e => reply.PutRecord(new Record(e.Key, e.Value)));
            Send(reply);
            after?.Invoke();
        }

        private static string Field(Dictionary<string, string> fields, string ordinal)
        {
            string value;
            return fields.TryGetValue(ordinal, out value) ? value : null;
        }

        private static void Add(List<KeyValuePair<string, string>> extra, string ordinal, string value)
        {
            extra.Add(new KeyValuePair<string, string>(ordinal, value));
        }

        private int Logon(Dictionary<string, string> fields, List<KeyValuePair<string, string>> extra)
        {
            if (Field(fields, "8") != settings.AapiVersion)
            {
                return IncorrectVersionNumber;
            }
            var punter = settings.Punters.FirstOrDefault(p => p.Username == Field(fields, "4"));
            if (punter == null)
            {
                return UsernameDoesNotExist;
            }
            if (punter.Password != Field(fields, "5"))
            {
                return PunterNotAuthenticated;
            }
            currency = Field(fields, "6") ?? punter.Currency;
            language = Field(fields, "7") ?? punter.Language;
            priceFormat = punter.PriceFormat;
            Add(extra, "2", "F");
            Add(extra, "3", "T");
            Add(extra, "4", "1");
            Add(extra, "5", "T");
            Add(extra, "6", "T");
            Add(extra, "7", "F");
            Add(extra, "8", currency);
            Add(extra, "9", language);
            Add(extra, "10", priceFormat.ToString());
            Add(extra, "11", "0.00");
            Add(extra, "12", "T");
            Add(extra, "13", Guid.NewGuid().ToString());
            Add(extra, "14", settings.MaximumMessageSize.ToString());
            return Success;
        }

        /// <summary>
        /// Needs an open session. Targets the classifier's event (its markets, or for the hierarchy
        /// the events themselves) or else the listed market ids; the topics go out after the reply.
        /// </summary>
        private int Subscribe(Kind kind, Dictionary<string, string> fields, string classifierOrdinal, string directOnlyOrdinal,
            string marketIdsOrdinal, string fetchOnlyOrdinal, List<KeyValuePair<string, string>> extra, out Action after)
        {
            after = null;
            if (!sessionOpen)
            {
                return ConnectionInInvalidState;
            }
            var subscription = new Subscription { Kind = kind, FetchOnly = Field(fields, fetchOnlyOrdinal) == "T" };
            var classifier = Field(fields, classifierOrdinal);
            var directOnly = Field(fields, directOnlyOrdinal) == "T";
            var events = new List<List<Event>>();
            if (classifier != null)
            {
                var path = settings.FindPath(e => e.Id == long.Parse(classifier));
                if (path == null)
                {
                    return EventClassifierDoesNotExist;
                }
                events.Add(path);
                var below = directOnly ? path.Last().Events : path.Last().Events.SelectMany(e => e.WithDescendants());
                events.AddRange(below.Select(e => settings.FindPath(x => x == e)));
            }
            else if (kind == Kind.EventHierarchy)
            {
                events.AddRange(settings.Events.SelectMany(e => e.WithDescendants()).Select(e => settings.FindPath(x => x == e)));
            }
            if (kind != Kind.EventHierarchy)
            {
                foreach (var path in directOnly ? events.Take(1) : events)
                {
                    subscription.Markets.AddRange(path.Last().Markets.Select(m => new KeyValuePair<List<Event>, Market>(path, m)));
                }
                var unknown = new List<string>();
                foreach (var id in (Field(fields, marketIdsOrdinal) ?? "").Split(new[] { '~' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var path = settings.FindPath(e => e.Markets.Any(m => m.Id == long.Parse(id)));
                    if (path == null)
                    {
                        unknown.Add(id);
                    }
                    else
                    {
                        subscription.Markets.Add(new KeyValuePair<List<Event>, Market>(path, path.Last().Markets.First(m => m.Id == long.Parse(id))));
                    }
                }
                if (unknown.Count > 0)
                {
                    Add(extra, "3", string.Join("~", unknown));
                }
            }
            if (kind == Kind.Prices)
            {
                subscription.Back = int.Parse(Field(fields, "6") ?? "1");
                subscription.Lay = int.Parse(Field(fields, "7") ?? "1");
                subscription.Mbv = (int)decimal.Parse(Field(fields, "8") ?? "0", CultureInfo.InvariantCulture);
            }
            subscription.Id = server.NewSubscriptionId();
            extra.Insert(0, new KeyValuePair<string, string>("2", subscription.Id.ToString()));
            subscriptions[subscription.Id] = subscription;
            after = () =>
            {
                lock (subscriptions)
                {
                    if (kind == Kind.EventHierarchy)
                    {
                        events.ForEach(path => PublishEvent(subscription, path));
                    }
                    else
                    {
                        subscription.Markets.ForEach(m => Publish(subscription, m.Key, m.Value));
                    }
                    if (subscription.FetchOnly)
                    {
                        subscriptions.Remove(subscription.Id);
                    }
                }
            };
            return Success;
        }

        private void Unsubscribe(string ids, List<KeyValuePair<string, string>> extra)
        {
            var listed = (ids ?? "").Split(new[] { '~' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList();
            var ending = listed.Count == 0 ? subscriptions.Keys.ToList() : listed.Where(subscriptions.ContainsKey).ToList();
            var unknown = listed.Where(id => !subscriptions.ContainsKey(id)).ToList();
            foreach (var id in ending)
            {
                var topics = subscriptions[id].Topics;
                subscriptions.Remove(id);
                foreach (var topic in topics.Where(t => !subscriptions.Values.Any(s => s.Topics.Contains(t))))
                {
                    loadedTopics.Remove(topic);
                    outgoing.Add(new Frame { Kind = FrameKind.TopicStatus, Text = topic, Status = TopicStatus.Removed });
                }
            }
            if (unknown.Count > 0)
            {
                Add(extra, "3", string.Join("~", unknown));
            }
        }

        private void Refresh()
        {
            lock (subscriptions)
            {
                foreach (var subscription in subscriptions.Values.Where(s => s.Kind == Kind.Prices))
                {
                    subscription.Markets.ForEach(m => Publish(subscription, m.Key, m.Value));
                }
            }
        }

        /// <summary>
        /// The first message on a topic for this client is its topic load.
        /// </summary>
        private void Topic(Subscription subscription, string name, params string[][] records)
        {
            subscription.Topics.Add(name);
            var message = new TopicMessage(name, loadedTopics.Add(name));
            foreach (var record in records)
            {
                message.PutRecord(new Record(record));
            }
            Send(message);
        }

        private static string[] R(string ordinal, object value)
        {
            return new[] { ordinal, Convert.ToString(value, CultureInfo.InvariantCulture) };
        }

        private string Language
        {
            get { return language != null && language.Length == 2 ? language : "--"; }
        }

        private string PathName(List<Event> path)
        {
            return BrokerId + string.Concat(path.Select(e => "/E/E_" + e.Id));
        }

        private void PublishEvent(Subscription subscription, List<Event> path)
        {
            var e = path.Last();
            var name = PathName(path);
            Topic(subscription, name, R("1", 1));
            Topic(subscription, name + "/EL/" + Language, R("1", e.Name));
            Topic(subscription, name + "/EEI", R("1", e.Id), R("2", "F"));
            Topic(subscription, name + "/EEI/EEL/" + Language, R("1", e.Name));
        }

        private void Publish(Subscription subscription, List<Event> path, Market market)
        {
            var name = PathName(path) + "/M/E_" + market.Id;
            switch (subscription.Kind)
            {
                case Kind.MarketInformation:
                    Topic(subscription, name, R("1", 1));
                    Topic(subscription, name + "/MEI", R("1", market.Id), R("2", 3), R("3", "F"), R("4", "T"), R("10", 2),
                        R("14", DateTime.UtcNow.Date.AddDays(1).ToString("o", CultureInfo.InvariantCulture)), R("19", market.Selections.Count));
                    Topic(subscription, name + "/ML/" + Language, R("1", market.Name));
                    Topic(subscription, name + "/MEI/MEL/" + Language, R("1", market.Name), R("2", market.Name + " (" + path.Last().Name + ")"));
                    var order = 0;
                    foreach (var selection in market.Selections)
                    {
                        var s = name + "/S/E_" + selection.Id;
                        Topic(subscription, s, R("1", ++order));
                        Topic(subscription, s + "/SEI", R("1", selection.Id), R("2", 2));
                        Topic(subscription, s + "/SL/" + Language, R("1", selection.Name));
                        Topic(subscription, s + "/SEI/SEL/" + Language, R("1", selection.Name));
                    }
                    break;
                case Kind.MatchedAmounts:
                    // Matched amounts here are random figures from 10.00 to 999.99, drawn afresh
                    // on each publish, whereas a live exchange server reports the amounts actually
                    // matched.
                    Topic(subscription, name + "/MEI/MMA/" + currency, R("1", (random.Next(1000, 100000) / 100m).ToString("0.00", CultureInfo.InvariantCulture)),
                        R("2", (random.Next(1000, 100000) / 100m).ToString("0.00", CultureInfo.InvariantCulture)));
                    break;
                case Kind.Prices:
                    // Prices here are random moves around each selection's configured price,
                    // republished on every refresh tick, whereas a live exchange server publishes
                    // the market's real prices.
                    var records = new List<string[]>();
                    var i = 0;
                    foreach (var selection in market.Selections)
                    {
                        var item = "1V" + ++i + "-";
                        records.Add(R(item + "1", selection.Id));
                        // Each refresh moves a price by up to two ticks of 0.02 either way.
                        var price = selection.Price + random.Next(-2, 3) * 0.02m;
                        for (var j = 1; j <= subscription.Back; j++)
                        {
                            records.Add(R(item + "2V" + j + "-1", (price - (j - 1) * 0.02m).ToString("0.00", CultureInfo.InvariantCulture)));
                            records.Add(R(item + "2V" + j + "-2", (random.Next(200, 50000) / 100m).ToString("0.00", CultureInfo.InvariantCulture)));
                        }
                        for (var j = 1; j <= subscription.Lay; j++)
                        {
                            records.Add(R(item + "3V" + j + "-1", (price + j * 0.02m).ToString("0.00", CultureInfo.InvariantCulture)));
                            records.Add(R(item + "3V" + j + "-2", (random.Next(200, 50000) / 100m).ToString("0.00", CultureInfo.InvariantCulture)));
                        }
                    }
                    Topic(subscription, string.Format("{0}/MEI/MDP/{1}_{2}_{3}_{4}_{5}", name, subscription.Back, subscription.Lay, subscription.Mbv, currency, priceFormat),
                        records.ToArray());
                    break;
            }
        }
    }
}
