/*
 * Describes the "resolvers" part of an application configuration section. Each entry binds a topic
 * pattern to a message name, to an assembly and type given as strings, and to an optional command
 * number, and it holds a nested list of subscribers. The collection classes create these entries
 * and give each one a key.
 */
using System;
using System.Configuration;

namespace Push.Client.MessageResolverConfig
{
    public class MessageResolverConfigSection : ConfigurationSection
    {
        [ConfigurationCollection(typeof(MessageResolverElement))]
        [ConfigurationProperty("resolvers")]
        public MessageResolverElementCollection Elements => (MessageResolverElementCollection)base["resolvers"];
    }


    public class MessageResolverElement : ConfigurationElement
    {
        [ConfigurationProperty("pattern", IsKey = false, IsRequired = true)]
        public string TopicPattern
        {
            get { return ((string)base["pattern"]); }
            set { base["pattern"] = value; }
        }

        [ConfigurationProperty("messagename", IsKey = false, IsRequired = true)]
        public string MessageName
        {
            get { return ((string)base["messagename"]); }
            set { base["messagename"] = value; }
        }

        [ConfigurationProperty("assembly", IsKey = false, IsRequired = true)]
        public string Assembly
        {
            get { return ((string)base["assembly"]); }
            set { base["assembly"] = value; }
        }

        [ConfigurationProperty("type", IsKey = false, IsRequired = true)]
        public string Type
        {
            get { return ((string)base["type"]); }
            set { base["type"] = value; }
        }

        /// <summary>
        /// This is the only optional attribute of an entry, and it is stored as a string; in this
        /// code it is used only in the collection key below.
        /// </summary>
        [ConfigurationProperty("commandnumber", IsKey = false, IsRequired = false)]
        public string CommandNumber
        {
            get { return ((string)base["commandnumber"]); }
            set { base["commandnumber"] = value; }
        }

        [ConfigurationCollection(typeof(SubscriberElement))]
        [ConfigurationProperty("subscribers")]
        public SubscriberElementCollection Subscribers => (SubscriberElementCollection)base["subscribers"];
    }

    [ConfigurationCollection(typeof(MessageResolverElement))]
    public class MessageResolverElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new MessageResolverElement();
        }

        /// <summary>
        /// Looks up an entry by its position in the configured list, not by its key.
        /// </summary>
        public MessageResolverElement this[int idx] => (MessageResolverElement)BaseGet(idx);

        protected override object GetElementKey(ConfigurationElement element)
        {
            var msgElement = element as MessageResolverElement;
            // The key is the pattern, followed by "." and the command number when that is not
            // null; for example, pattern "P" with command number "61" gives the key "P.61".
            return string.Format("{0}{1}", msgElement.TopicPattern, msgElement.CommandNumber != null ? "." + msgElement.CommandNumber : "");
        }
    }
}
