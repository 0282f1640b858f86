/*
 * Describes the subscribers nested under a resolver entry: each one names an assembly and a type,
 * and the collection gives each subscriber a key.
 */
using System;
using System.Configuration;

namespace Push.Client.MessageResolverConfig
{
    public class SubscriberElement : ConfigurationElement
    {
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
    }

    [ConfigurationCollection(typeof(SubscriberElement))]
    public class SubscriberElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new SubscriberElement();
        }

        public SubscriberElement this[int idx] => (SubscriberElement)BaseGet(idx);

        protected override object GetElementKey(ConfigurationElement element)
        {
            var subscriberElement = element as SubscriberElement;
            // The key joins the type and then the assembly with no separator, so type "A.B" with
            // assembly "C" gives "A.BC".
            return string.Format("{0}{1}", subscriberElement.Type, subscriberElement.Assembly);
        }
    }
}
