using log4net;
using PushTechnology.DiffusionCore.Messaging;
using PushTechnology.DiffusionCore.Messaging.Topic;
using PushTechnology.DiffusionExternalClient;
using System.Configuration;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System;

namespace Push.Client
{
    public static class MessageBaseExtensions
    {
        private static readonly ILog logger = LogManager.GetLogger("MessageBaseExtensions");

        /// <summary>
        /// Resolves the hierarchy.
        /// </summary>
        /// <param name="message">The message.</param>
        public static List<long> ResolveHierarchy(this MessageBase message)
        {
            // Returns an empty list, never null, when there is no match or parsing fails; failures
            // are only logged.
            var returnValue = new List<long>();
            try
            {
                // Only the first run of consecutive "/E/E_<n>" segments is read. For
                // "x/E/E_1/E/E_22/M/E_5" the result is [1, 22]; the "/M/E_5" segment ends the run.
                var regex = new Regex(@"(/E/E_\d+)+");
                var match = regex.Match(message.RawMessage.TopicName);
                if (match.Success)
                {
                    returnValue = new List<long>();
                    // Captures keeps one entry per repetition of the group, so each segment's
                    // number is added in topic order.
                    for (int i = 0; i < match.Groups[1].Captures.Count; i++)
                    {
                        var r = new Regex(@"(\d+)");
                        var m = r.Match(match.Groups[1].Captures[i].Value);
                        // Convert.ToInt64 throws OverflowException past long.MaxValue; that is
                        // caught above and the ids read so far are dropped.
                        returnValue.Add(Convert.ToInt64(m.Groups[1].Value));
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception attempting to ResolveHierarchy", e);
            }
            return returnValue;
        }

        /// <summary>
        /// Resolves the hierarchy.
        /// </summary>
        /// <param name="topicHeader">The topic header.</param>
        public static List<long> ResolveHierarchy(this string topicHeader)
        {
            // String form of the method above with the same rules, for callers holding only a
            // topic name.
            var returnValue = new List<long>();
            try
            {
                var regex = new Regex(@"(/E/E_\d+)+");
                var match = regex.Match(topicHeader);
                if (match.Success)
                {
                    returnValue = new List<long>();
                    for (int i = 0; i < match.Groups[1].Captures.Count; i++)
                    {
                        var r = new Regex(@"(\d+)");
                        var m = r.Match(match.Groups[1].Captures[i].Value);
                        returnValue.Add(Convert.ToInt64(m.Groups[1].Value));
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception attempting to ResolveHierarchy", e);
            }
            return returnValue;
        }

        /// <summary>
        /// Resolves the full hierarchy.
        /// </summary>
        /// <param name="message">The message.</param>
        public static List<long> ResolveFullHierarchy(this MessageBase message)
        {
            var returnValue = new List<long>();
            try
            {
                // Like ResolveHierarchy, but segments may start "/E", "/M" or "/S", so
                // "x/E/E_1/M/E_5/S/E_9" gives [1, 5, 9].
                var regex = new Regex(@"(/[EMS]/E_\d+)+");
                var match = regex.Match(message.RawMessage.TopicName);
                if (match.Success)
                {
                    returnValue = new List<long>();
                    for (int i = 0; i < match.Groups[1].Captures.Count; i++)
                    {
                        var r = new Regex(@"(\d+)");
                        var m = r.Match(match.Groups[1].Captures[i].Value);
                        returnValue.Add(Convert.ToInt64(m.Groups[1].Value));
                    }
                }
            }
            catch (Exception e)
            {
                // The log text names ResolveHierarchy even though this is the full variant.
                logger.Error("Exception attempting to ResolveHierarchy", e);
            }
            return returnValue;
        }

        /// <summary>
        /// Resolves the full hierarchy.
        /// </summary>
        /// <param name="topicHeader">The topic header.</param>
        public static List<long> ResolveFullHierarchy(this string topicHeader)
        {
            // String form of ResolveFullHierarchy with the same rules.
            var returnValue = new List<long>();
            try
            {
                var regex = new Regex(@"(/[EMS]/E_\d+)+");
                var match = regex.Match(topicHeader);
                if (match.Success)
                {
                    returnValue = new List<long>();
                    for (int i = 0; i < match.Groups[1].Captures.Count; i++)
                    {
                        var r = new Regex(@"(\d+)");
                        var m = r.Match(match.Groups[1].Captures[i].Value);
                        returnValue.Add(Convert.ToInt64(m.Groups[1].Value));
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception attempting to ResolveHierarchy", e);
            }
            return returnValue;
        }
    }

    /// <summary>
    /// Base for incoming typed messages. ResolveBase fills the envelope; subclasses parse the body.
    /// </summary>
    public abstract class MessageBase 
    {
        protected static readonly ILog logger = LogManager.GetLogger("MessageBase");
        private static bool parseMessageBodies = false;

        /// <summary>
        /// A missing or unparsable "ParseDiffusionMessageBodies" setting turns body parsing on;
        /// only an explicit "false" turns it off.
        /// </summary>
        static MessageBase()
        {
            if(!Boolean.TryParse(ConfigurationManager.AppSettings["ParseDiffusionMessageBodies"], out parseMessageBodies))
            {
                parseMessageBodies = true;
            }
            logger.DebugFormat("Message Base: Parse Diffusion Message Bodies - {0}", parseMessageBodies ? "Yes" : "No");
        }

        /// <summary>
        /// Gets or sets the name of the message. e.g. "OpenTicket".  This is a general message category.
        /// Specific responses are handled by the CommandNumber (and possibly the Return Code).
        /// </summary>
        /// <value>The name of the message.</value>
        public string MessageName { get; set; }

        /// <summary>
        /// Gets the correlation id.
        /// </summary>
        /// <value>The correlation id.</value>
        public int CorrelationId { get; private set; }

        /// <summary>
        /// Gets the destination client.
        /// </summary>
        /// <value>The destination client.</value>
        public ExternalClient DestinationClient { get; private set; }

        /// <summary>
        /// Gets the return code.
        /// </summary>
        /// <value>The return code.</value>
        public ReturnCode ReturnCode { get; private set; }

        /// <summary>
        /// Gets the raw message.
        /// </summary>
        /// <value>The raw message.</value>
        public ITopicMessage RawMessage { get; private set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether this instance is command response.
        /// </summary>
        /// <value><c>true</c> if this instance is command response; otherwise, <c>false</c>.</value>
        public bool IsCommandResponse { get; set; }

        /// <summary>
        /// Gets the list of fields set in the message
        /// </summary>
        protected List<string> SetInMessage { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the raw message is a topic load.
        /// </summary>
        /// <value><c>true</c> if the raw message is a topic load; otherwise, <c>false</c>.</value>
        public bool IsTopicLoad
        {
            get
            {
                if (RawMessage == null)
                {
                    return false;
                }

                return RawMessage.IsTopicLoad;
            }
        }

        /// <summary>
        /// Gets the name of the topic.
        /// </summary>
        /// <value>The name of the topic.</value>
        public string TopicName
        {
            get
            {
                if (RawMessage == null)
                {
                    return null;
                }

                return RawMessage.TopicName;
            }
        }

        /// <summary>
        /// Gets the name of the broker id.
        /// </summary>
        /// <value>The name of the broker id.</value>
        public string BrokerId { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether [parse message bodies].
        /// </summary>
        /// <value><c>true</c> if [parse message bodies]; otherwise, <c>false</c>.</value>
        public static bool ParseMessageBodies
        {
            get { return parseMessageBodies; }
            // This static switch applies to every message type and every thread from the next
            // resolve on.
            set
            {
                logger.DebugFormat("Message Base: Explicitly Setting Parse Diffusion Message Bodies - {0}", value ? "Yes" : "No");
                parseMessageBodies = value;
            }
        }

        /// <summary>
        /// Resolves the base.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="message">The message.</param>
        /// <param name="regexMatch">The regex match.</param>
        internal MessageBase ResolveBase(ExternalClient client, ITopicMessage message, Match regexMatch)
        {
            SetInMessage = new List<string>();
            RawMessage = message;
            DestinationClient = client;

            if (IsCommandResponse)
            {
                // The broker id is the first "/" segment of the topic, so "B1/D" gives "B1".
                BrokerId = message.TopicName.Split('/').First();
                //Correlation Id is always the first record
                var correlationRecord = message.NextRecord();
                CorrelationId = correlationRecord.GetField(1).ParseInt32RecordNVP();

                //Return code always follows
                var returnCodeRecord = message.NextRecord();
                ReturnCode = returnCodeRecord.GetField(1).ParseReturnCodeRecordNVP();


                // Rewinds so the body parser starts again at the first record, including these two
                // header records.
                message.Rewind();
            }

            //if we're just a topic load, we're done.
            if (!parseMessageBodies)
            {
                return this;
            }
            

            return ParseMessageBase(new CALLETIXTopicMessageParser(message), regexMatch);
        }

        /// <summary>
        /// Determines whether the specified name contains a property key named 'field'.
        /// Not all messages send all properties.
        /// </summary>
        /// <param name="name">The name.</param>
        public bool Contains(string name)
        {
            return SetInMessage.Contains(name);
        }

        /// <summary>
        /// Parses the message base.
        /// </summary>
        /// <param name="messageParser">The message parser.</param>
        /// <param name="regexMatch">The regex match.</param>
        internal abstract MessageBase ParseMessageBase(CALLETIXTopicMessageParser messageParser, Match regexMatch);

        /// <summary>
        /// Messages the detail.
        /// </summary>
        protected abstract string MessageDetail();

        /// <summary>
        /// Toes the string.
        /// </summary>
        public override string ToString()
        {
            // Topics containing "/D" are treated as command responses and also show the
            // correlation id and return code. This reads RawMessage without a null check, so it is
            // only valid after ResolveBase.
            return (RawMessage.TopicName.Contains("/D")
                ? string.Format("Topic: {0} | Correlation Id: {1} | ReturnCode: {2} | ", RawMessage.TopicName, CorrelationId, ReturnCode)
                : string.Format("Topic: {0} | ", RawMessage.TopicName)) + " | " + MessageDetail();
        }
    }
}
