using System;
using System.Linq;
using PushTechnology.DiffusionCore.Messaging.Topic;
using PushTechnology.DiffusionExternalClient;
using System.Text.RegularExpressions;

namespace Push.Client
{
    /// <typeparam name="T"></typeparam>
    public abstract class MessageBase<T> : MessageBase where T : MessageBase
    {
        private static readonly string NotInMessage = "<NO VALUE>";

        /// <summary>
        /// Parses the message.
        /// </summary>
        /// <param name="messageParser">The message parser.</param>
        /// <param name="regexMatch">The regex match.</param>
        public abstract T ParseMessage(CALLETIXTopicMessageParser messageParser, Match regexMatch);

        /// <summary>
        /// Determines whether the specified propname has property.
        /// </summary>
        /// <param name="propname">The propname.</param>
        /// <param name="propValue">The property value.</param>
        protected string HasProperty(string propname, object propValue)
        {
            // Returns "<NO VALUE>" for a field that was never set and "NULL" for a field set to
            // null, so ToString can tell the two apart.
            return SetInMessage.Contains(propname) ? (propValue != null ? propValue.ToString() : "NULL") : NotInMessage;
        }

        /// <summary>
        /// Determines whether the specified propname contains.
        /// </summary>
        /// <param name="propname">The propname.</param>
        protected bool IsSet(string propname)
        {
            return SetInMessage.Contains(propname);
        }

        /// <summary>
        /// Parses the message base.
        /// </summary>
        /// <param name="messageParser">The message parser.</param>
        /// <param name="regexMatch">The regex match.</param>
        internal override MessageBase ParseMessageBase(CALLETIXTopicMessageParser messageParser, Match regexMatch)
        {
            // The returned object is the parsed T, which may not be this instance, so callers of
            // ResolveBase get whatever ParseMessage built.
            ParsedMessage = ParseMessage(messageParser, regexMatch);
            return ParsedMessage;
        }

        /// <summary>
        /// Gets the parsed message, this class contains the attribute names as properties.
        /// e.g. 
        /// BaseMessageIn tmi = ReflectionToolkit.Create&lt;BaseMessageIn&gt;(message);
        /// </summary>
        /// <value>The parsed message.</value>
        public T ParsedMessage { get; private set; }

    }
}
