/*
 * Routes each incoming topic message to the callbacks registered for its MessageType. The topic
 * name and the first header, used as a correlation id, are matched against a static table of
 * regex-and-command-id keys to pick the type. A switch then picks a typed MessageResolver for that
 * type. The resolver turns the message and the regex match into a resolved message, which is
 * passed to a copy of that type's callback list. Callbacks may be registered, deregistered and
 * invoked on different threads; every access to callBacks is guarded by locking that dictionary.
 * Outgoing messages and disposal are passed on to the MessageCenter built in the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using log4net;

using PushTechnology.DiffusionExternalClient;

using Push.Client.Messaging.ServerMessages;
using Push.Client.Messaging.ServerMessages.CommandMessages;
using Push.Client.Messaging.ServerMessages.TopicMessages;

namespace Push.Client
{
	public class MessageDirector : IDisposable
    {
        static readonly ILog logger = LogManager.GetLogger("MessageDirector");

        internal MessageCenter MessageCenter
        {
            get { return messageCenter; }
        }
        
        /// <summary>
        /// Shared by every instance and filled once by the static constructor, then only read. Each
        /// key pairs a pattern on the topic name with a command id, which is null for plain topics.
        /// Because a null id never equals a non-blank correlation id, the topic entries are only
        /// chosen for messages with no correlation id.
        /// </summary>
        private static readonly Dictionary<MessageMapDictionaryHelper, MessageType> messageMaps = new Dictionary<MessageMapDictionaryHelper, MessageType>(); 

        private readonly MessageCenter messageCenter;
        private readonly ExternalClient client;
        /// <summary>
        /// Keyed by type, with a list that can hold the same callback more than once; each copy is
        /// then called once per message.
        /// </summary>
        private readonly Dictionary<MessageType, List<MessageCallBack>> callBacks = new Dictionary<MessageType,List<MessageCallBack>>();

        static MessageDirector()
        {
            // All patterns are anchored at the end with $ but not at the start, so any prefix is
            // allowed. Example: "/M/E_42/MEI/MDP/10_5_7_abc_2" captures 42, 10, 5, 7, abc and 2,
            // in that order.
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/M/E_([0-9]+)/MEI/MDP/(\d{1,3})_(\d{1,3})_(\d+)_([a-zA-Z]{3})_([1-3])$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.BackLayVolumeCurrencyOddsFormat);
            // "/M/E_42/S/E_7" captures 42 and 7. It does not match the Market1 pattern, because
            // the text just before the final E_7 is /S, not /M.
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/M/E_([0-9]+)/S/E_([0-9]+)$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.Selection1);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/M/E_([0-9]+)/S/E_([0-9]+)/SEI$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.SExchangeInfo);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/M/E_([0-9]+)/S/E_([0-9]+)/SL/[a-zA-Z]{2}$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.Language5);
            // Each of the Language types has two entries: one ending in a two-letter code and one
            // ending in a literal "--". Both forms resolve to the same type.
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/M/E_([0-9]+)/S/E_([0-9]+)/SL/--$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.Language5);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/M/E_([0-9]+)/S/E_([0-9]+)/SEI/SEL/[a-zA-Z]{2}$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.Language6);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/M/E_([0-9]+)/S/E_([0-9]+)/SEI/SEL/--$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.Language6);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/M/E_([0-9]+)/ML/[a-zA-Z]{2}$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.Language7);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/M/E_([0-9]+)/ML/--$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.Language7);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/M/E_([0-9]+)/MEI/MEL/[a-zA-Z]{2}$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.Language3);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/M/E_([0-9]+)/MEI/MEL/--$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.Language3);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/M/E_([0-9]+)$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.Market1);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/M/E_([0-9]+)/MEI$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.MExchangeInfo);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/M/E_([0-9]+)/MEI/MMA/([a-zA-Z]{3})$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.Currency3);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/E/E_([0-9]+)/EEI/EEL/[a-zA-Z]{2}$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.Language2);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/E/E_([0-9]+)/EEI/EEL/--$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.Language2);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/E/E_([0-9]+)/EL/[a-zA-Z]{2}$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.Language4);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/E/E_([0-9]+)/EL/--$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.Language4);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/E/E_([0-9]+)/EEI$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.EExchangeInfo);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"/E/E_([0-9]+)$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), null), MessageType.Event1);

            // The command entries all share the pattern digits-slash-D, such as "17/D". They
            // differ only in command id, so the first header is what picks the type. When the
            // header is blank, any of these entries is accepted, and the one reached first in the
            // dictionary's enumeration order wins.
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"^[0-9]+/D$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), "1"), MessageType.SetAnonymousSessionContext);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"^[0-9]+/D$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), "2"), MessageType.LogonPunter);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"^[0-9]+/D$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), "3"), MessageType.LogoffPunter);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"^[0-9]+/D$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), "9"), MessageType.SubscribeMarketInformation);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"^[0-9]+/D$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), "10"), MessageType.SubscribeDetailedMarketPrices);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"^[0-9]+/D$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), "12"), MessageType.SubscribeEventHierarchy);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"^[0-9]+/D$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), "20"), MessageType.Unsubscribe);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"^[0-9]+/D$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), "22"), MessageType.Ping);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"^[0-9]+/D$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), "60"), MessageType.SetRefreshPeriod);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"^[0-9]+/D$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), "61"), MessageType.GetRefreshPeriod);
            messageMaps.Add(new MessageMapDictionaryHelper(new Regex(@"^[0-9]+/D$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.RightToLeft), "14"), MessageType.SubscribeMarketMatchedAmounts);
        }

        public MessageDirector(ExternalClient client)
        {
            this.client = client;
            // messageProcessor is private and is referenced nowhere else in this file, so incoming
            // messages reach it only through the MessageCenter.
            messageCenter = new MessageCenter(this.client, messageProcessor);
        }

        public void RegisterCallBack(MessageType messageType, MessageCallBack callback)
        {
            lock (callBacks)
            {
                if (!callBacks.ContainsKey(messageType))
                {
                    callBacks.Add(messageType, new List<MessageCallBack>());
                }

                // Callbacks are appended, not replaced, so several can listen to one type.
                callBacks[messageType].Add(callback);
            }
        }

        /// <summary>
        /// Removes every callback for the type at once; there is no way to remove a single
        /// callback.
        /// </summary>
        public void DeregisterCallBack(MessageType messageType)
        {
            lock (callBacks)
            {
                if (callBacks.ContainsKey(messageType))
                {
                    callBacks.Remove(messageType);
                }
            }
        }

        internal void SendMessage(ClientMessage message)
        {
            messageCenter.Send(message);
        }
		
		/// <summary>
		/// The name is trimmed of trailing spaces before matching, because every pattern ends in $
		/// and a trailing space would make it fail.
		/// </summary>
		private void messageProcessor(PushTechnology.DiffusionCore.Messaging.Topic.ITopicMessage message)
		{
            try
            {
                //Get headers [correlationIds] from message
                var headers = message.GetHeaders();

                //Determine types
                var topicName = message.TopicName.TrimEnd(' ');
                // Stays NotDefined when no entry is accepted. No switch case handles it, so the
                // resolver stays null and the message is logged as a failure.
                var messageType = MessageType.NotDefined;
                Match match = null;

                // With no headers the correlation id is the empty string. It is then treated like
                // a blank header: any matching entry is accepted, and the message is not marked as
                // a command response.
                var correlationId = headers.Count > 0 ? headers[0] : "";

                // Stops at the first entry whose pattern matches and whose command id is accepted.
                // If the pattern matches but the id differs, the search continues. match is
                // overwritten on every pass, so only after a break does it belong to the chosen
                // entry.
                foreach (var messageMap in messageMaps)
                {
                    match = messageMap.Key.Pattern.Match(topicName);
                    if (match.Success)
                    {
                        if (string.IsNullOrWhiteSpace(correlationId) || correlationId == messageMap.Key.CommandId)
                        {
                            messageType = messageMap.Value;
                            break;
                        }
                    }
                }

                IMessageResolver resolver = null;

                // MessageName is a display string set alongside each type. Types without a case,
                // NotDefined among them, leave resolver null.
                switch (messageType)
                {
                    //Commands
                    case MessageType.SetAnonymousSessionContext:
                        resolver = new MessageResolver<SetAnonymousSessionContext> { MessageName = "SetAnonymousSessionContext" };
                        break;
                    case MessageType.LogonPunter:
                        resolver = new MessageResolver<LogonPunter> { MessageName = "LogonPunter" };
                        break;
                    case MessageType.LogoffPunter:
                        resolver = new MessageResolver<LogoffPunter> { MessageName = "LogoffPunter" };
                        break;
                    case MessageType.SubscribeMarketInformation:
                        resolver = new MessageResolver<SubscribeMarketInformation> { MessageName = "SubscribeMarketInformation" };
                        break;
                    case MessageType.SubscribeDetailedMarketPrices:
                        resolver = new MessageResolver<SubscribeDetailedMarketPrices> { MessageName = "SubscribeDetailedMarketPrices" };
                        break;
                    case MessageType.SubscribeEventHierarchy:
                        resolver = new MessageResolver<SubscribeEventHierarchy> { MessageName = "SubscribeEventHierarchy" };
                        break;
                    case MessageType.Unsubscribe:
                        resolver = new MessageResolver<Unsubscribe> { MessageName = "Unsubscribe" };
                        break;
                    case MessageType.Ping:
                        resolver = new MessageResolver<Ping> { MessageName = "Ping" };
                        break;
                    case MessageType.SetRefreshPeriod:
                        resolver = new MessageResolver<SetRefreshPeriod> { MessageName = "SetRefreshPeriod" };
                        break;
                    case MessageType.GetRefreshPeriod:
                        resolver = new MessageResolver<GetRefreshPeriod> { MessageName = "GetRefreshPeriod" };
                        break;

                    //Topics
                    case MessageType.BackLayVolumeCurrencyOddsFormat:
                        resolver = new MessageResolver<BackLayVolumeCurrencyOddsFormat> { MessageName = "BackLayVolumeCurrencyOddsFormat" };
                        break;
                    case MessageType.Language3:
                        resolver = new MessageResolver<Language3> { MessageName = "Language3" };
                        break;
                    case MessageType.Language5:
                        resolver = new MessageResolver<Language5> { MessageName = "Language5" };
                        break;
                    case MessageType.Language6:
                        resolver = new MessageResolver<Language6> { MessageName = "Language6" };
                        break;
                    case MessageType.Language7:
                        resolver = new MessageResolver<Language7> { MessageName = "Language7" };
                        break;
                    case MessageType.Market1:
                        resolver = new MessageResolver<Market1> { MessageName = "Market1" };
                        break;
                    case MessageType.MExchangeInfo:
                        resolver = new MessageResolver<MExchangeInfo> { MessageName = "MExchangeInfo" };
                        break;
                    case MessageType.Selection1:
                        resolver = new MessageResolver<Selection1> { MessageName = "Selection1" };
                        break;
                    case MessageType.SExchangeInfo:
                        resolver = new MessageResolver<SExchangeInfo> { MessageName = "SExchangeInfo" };
                        break;
                    case MessageType.SubscribeMarketMatchedAmounts:
                        resolver = new MessageResolver<SubscribeMarketMatchedAmounts> { MessageName = "SubscribeMarketMatchedAmounts" };
                        break;
                    case MessageType.Currency3:
                        resolver = new MessageResolver<Currency3> { MessageName = "Currency3" };
                        break;
                    case MessageType.Event1:
                        resolver = new MessageResolver<Event1> { MessageName = "Event1" };
                        break;
                    case MessageType.EExchangeInfo:
                        resolver = new MessageResolver<EExchangeInfo> { MessageName = "EExchangeInfo" };
                        break;
                    case MessageType.Language2:
                        resolver = new MessageResolver<Language2> { MessageName = "Language2" };
                        break;
                    case MessageType.Language4:
                        resolver = new MessageResolver<Language4> { MessageName = "Language4" };
                        break;
                }

                var failed = false;
                if (resolver != null)
                {
                    // A non-blank first header marks the message as the reply to a command, not a
                    // topic update.
                    resolver.IsCommandResponse = !string.IsNullOrWhiteSpace(correlationId);
                    try
                    {
                        // Resolving is skipped when no one listens. The match from the loop
                        // supplies the capture groups, such as ids and currency, to the resolver.
                        // The callbacks are copied under the lock, so one registered or
                        // deregistered meanwhile, on any thread, counts from the next message.
                        List<MessageCallBack> processors = null;
                        lock (callBacks)
                        {
                            if (callBacks.ContainsKey(messageType) && callBacks[messageType].Count > 0)
                            {
                                processors = new List<MessageCallBack>(callBacks[messageType]);
                            }
                        }
                        if (processors != null)
                        {
                            var resolvedMessage = resolver.Resolve(client, message, match);
                            // The callbacks run in registration order on the calling thread. If
                            // one throws, the ones after it are skipped for this message, and the
                            // catch below logs it as a resolve failure.
                            processors.ForEach(processor => processor(resolvedMessage));
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Exception resolving message", ex);
                        failed = true;
                    }
                }
                else
                {
                    // Reached when no entry accepted the topic or its type has no case in the
                    // switch. The topic name is logged below.
                    failed = true;
                    logger.Error("Resolver was null");
                }

                if (failed)
                {
                    logger.ErrorFormat("Failure processing message - Topic Name: {0}", message.TopicName);
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the resolve step, such as reading headers or the topic
                // name, so no exception leaves messageProcessor.
                logger.Error("Exception in processing message", ex);
            }
		}

        /// <summary>
        /// The MessageCenter is disposed before the callbacks are cleared, and clearing takes the
        /// same lock as dispatch.
        /// </summary>
        public void Dispose()
        {
            messageCenter.Dispose();
            lock (callBacks)
            {
                callBacks.Clear();
            }
        }
    }
}
