// Stand-in for the exchange's push server: its settings, catalogue and punter accounts, read from
// pushserver.json beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PushServer
{
    public sealed class Settings
    {
        public List<string> BrokerIds { get; set; } = new List<string>();
        public string AapiVersion { get; set; }
        public long MaximumMessageSize { get; set; }
        public List<Event> Events { get; set; } = new List<Event>();
        public List<Punter> Punters { get; set; } = new List<Punter>();

        public static Settings Load(string path)
        {
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path));
        }

        /// <summary>
        /// The chain of events, outermost first, down to the first event that matches; null when
        /// none does.
        /// </summary>
        public List<Event> FindPath(Func<Event, bool> match)
        {
            return Events.Select(e => e.PathTo(match)).FirstOrDefault(p => p != null);
        }
    }

    public sealed class Event
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public List<Event> Events { get; set; } = new List<Event>();
        public List<Market> Markets { get; set; } = new List<Market>();

        public IEnumerable<Event> WithDescendants()
        {
            return new[] { this }.Concat(Events.SelectMany(e => e.WithDescendants()));
        }

        public List<Event> PathTo(Func<Event, bool> match)
        {
            if (match(this))
            {
                return new List<Event> { this };
            }
            var below = Events.Select(e => e.PathTo(match)).FirstOrDefault(p => p != null);
            if (below != null)
            {
                below.Insert(0, this);
            }
            return below;
        }
    }

    public sealed class Market
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public List<Selection> Selections { get; set; } = new List<Selection>();
    }

    public sealed class Selection
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
    }

    public sealed class Punter
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Currency { get; set; }
        public string Language { get; set; }
        public int PriceFormat { get; set; }
    }
}
