/*
 * Counts market-information topic messages arriving through a PushController and reports how many
 * arrived in each UTC minute, while tracking the state of the market-information subscription. The
 * constructor registers one delegate per message type with the controller. The two command-reply
 * delegates update SubscriptionId and InactiveMarkets and then call the optional notify callback.
 * The seven topic delegates each feed LogCountersOnMinuteRollover, which shares
 * previousMessageReceivedOn and the counters across all seven types, so one minute's total mixes
 * them. Each finished minute goes to the PriceChangeMetrics table when a connection string was
 * given, otherwise to log4net, and Dispose removes the same nine registrations.
 */
using System;
using log4net;

using Push.Client;
using Push.Client.Messaging.ServerMessages;
using Push.Client.Messaging.ServerMessages.CommandMessages;
using Push.Client.Messaging.ServerMessages.TopicMessages;

namespace Push.Director
{
    /// <summary>
    /// This class manages the business logic unique to MarketInformation messages
    /// It keeps track of the messages received, triggers message count
    /// logging, and handles certain TopicMessage messages in special ways.
    /// </summary>
    public class PushMarketInfoManager : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The three placeholders take the escaped sign-on, the escaped controller ClientId and the
        /// minute's message count; the count is inserted unquoted because it is an int, and the
        /// metric type is fixed in the text.
        /// </summary>
        private const string sqlAddRow = "INSERT INTO dbo.PriceChangeMetrics(TaskId, ClientId, MetricType, MessageCount) VALUES('{0}', '{1}', 'MarketInfo', {2})"; 

        private readonly string signOn;
        private readonly PushController pushController;
        private readonly Action notifyClientAction;
        /// <summary>
        /// Time of the last counted call; it stays null until the first call, so that call only
        /// starts the first minute and flushes nothing.
        /// </summary>
        private DateTime? previousMessageReceivedOn = null;
        /// <summary>
        /// Not readonly because a failed insert sets it to null, which sends every later minute
        /// report to log4net for the life of the object.
        /// </summary>
        private DbUtil db;

        public PushMarketInfoManager(PushController pushController, string signOn, Action notifyClientAction, string connectionString = null)
        {
            this.signOn = signOn;
            this.pushController = pushController;
            this.notifyClientAction = notifyClientAction;
            // An empty or missing connection string leaves db null, so minute counts only go to
            // the log.
            if (!string.IsNullOrEmpty(connectionString))
            {
                db = new DbUtil(connectionString);
            }
            // Registration runs last, so every field the delegates read is already assigned when
            // they are handed to the controller.
            registerPushMessageHandlers();
        }

        /// <summary>
        /// Count from the last successful subscribe reply that carried an inactive list; a later
        /// reply without a list leaves the old value in place.
        /// </summary>
        public int InactiveMarkets { get; private set; }
        /// <summary>
        /// Set from a successful subscribe reply and cleared to null only by a successful
        /// Unsubscribe reply.
        /// </summary>
        public long? SubscriptionId { get; private set; }
        /// <summary>
        /// Running total over all seven topic types; it is never reset.
        /// </summary>
        public int NumberOfMessages { get; private set; }
        /// <summary>
        /// Messages counted since the current UTC minute began; zeroed at each rollover after it
        /// has been reported.
        /// </summary>
        public int MessagesOfLastMinute { get; private set; }

        private static string sqlEscape(object value)
        {
            // Doubles each single quote so the value can sit inside the quoted literals of the
            // insert; null stays null, and String.Format renders a null argument as empty text.
            return value == null ? null : value.ToString().Replace("'", "''");
        }

        private void registerPushMessageHandlers()
        {
            /*
             * 1. Handle the reply to the specific command
             */
            pushController.RegisterMessageHandlers(MessageType.SubscribeMarketInformation, delegate(MessageBase message)
            {
                // The as cast gives null when the dispatched message is of another type; that case
                // logs and returns before the notify callback, so the client is not told.
                SubscribeMarketInformation reply = message as SubscribeMarketInformation;
                if (reply == null)
                {
                    log.Error(signOn + ": SubscribeMarketInformation reply is null");
                    return;
                }
                else
                {
                    if (reply.ReturnCode == ReturnCode.Success)
                    {
                        // It's ok, and might contain inactive markets
                        this.SubscriptionId = reply.SubscriptionId;
                        // A null list is treated as success with nothing inactive, but
                        // InactiveMarkets is not reset to zero here.
                        if (reply.InactiveMarkets == null)
                        {
                            log.InfoFormat(signOn + ": SubscribeMarketInformation ok ");
                        }
                        else
                        {
                            this.InactiveMarkets = reply.InactiveMarkets.Count;
                            // The entries are joined with ~, so a list of two items logs as
                            // first~second.
                            log.ErrorFormat(signOn + ": SubscribeMarketInformation reported these markets as inactive: {0}", string.Join("~", reply.InactiveMarkets));
                        }
                    }
                    else
                    {
                        log.ErrorFormat(signOn + ": SubscribeMarketInformation failed with RC {0}", reply.ReturnCode);
                    }
                }

                // Reached after both success and failure codes, so the callback signals only that
                // a reply arrived, not that it succeeded.
                if (notifyClientAction != null)
                {
                    notifyClientAction();
                }
            });

            // Have a handler for the reply to the command to Unsubscribe
            pushController.RegisterMessageHandlers(MessageType.Unsubscribe, delegate(MessageBase message)
            {
                Unsubscribe reply = message as Unsubscribe;
                if (reply == null)
                {
                    log.Error(signOn + ": Unsubscribe reply is null");
                    return;
                }
                else
                {
                    if (reply.ReturnCode == ReturnCode.Success)
                    {
                        log.Info(signOn + ": Unsubscribe ok");
                        // Cleared only on success; a failed Unsubscribe keeps the old id.
                        this.SubscriptionId = null;
                    }
                    else
                    {
                        log.ErrorFormat(signOn + ": Unsubscribe failed with RC {0}", reply.ReturnCode);
                    }
                }

                if (notifyClientAction != null)
                {
                    notifyClientAction();
                }
            });

            /*
             * 2. Handle the arrival of unsolicited TopicMessages
             */
            pushController.RegisterMessageHandlers(MessageType.Market1, delegate(MessageBase message)
            {
                // The seven topic handlers differ only in the type checked; each valid message
                // counts one toward the shared per-minute total, and a mistyped one is logged and
                // not counted.
                Market1 topicMessage = message as Market1;
                if (topicMessage == null)
                {
                    log.Error(signOn + ": Market1 topicMessage is null");
                }
                else
                {
                    // Uses the default incrementCounter of true, so this message is counted and
                    // may also close the previous minute.
                    LogCountersOnMinuteRollover();
                }
            });

            pushController.RegisterMessageHandlers(MessageType.Language7, delegate(MessageBase message)
            {
                Language7 topicMessage = message as Language7;
                if (topicMessage == null)
                {
                    log.Error(signOn + ": Language7 topicMessage is null");
                }
                else
                {
                    LogCountersOnMinuteRollover();
                }
            });

            pushController.RegisterMessageHandlers(MessageType.MExchangeInfo, delegate(MessageBase message)
            {
                MExchangeInfo topicMessage = message as MExchangeInfo;
                if (topicMessage == null)
                {
                    log.Error(signOn + ": MExchangeInfo topicMessage is null");
                }
                else
                {
                    LogCountersOnMinuteRollover();
                }
            });

            pushController.RegisterMessageHandlers(MessageType.Language3, delegate(MessageBase message)
            {
                Language3 topicMessage = message as Language3;
                if (topicMessage == null)
                {
                    log.Error(signOn + ": Language3 topicMessage is null");
                }
                else
                {
                    LogCountersOnMinuteRollover();
                }
            });

            pushController.RegisterMessageHandlers(MessageType.Language5, delegate(MessageBase message)
            {
                Language5 topicMessage = message as Language5;
                if (topicMessage == null)
                {
                    log.Error(signOn + ": Language5 topicMessage is null");
                }
                else
                {
                    LogCountersOnMinuteRollover();
                }
            });

            pushController.RegisterMessageHandlers(MessageType.SExchangeInfo, delegate(MessageBase message)
            {
                SExchangeInfo topicMessage = message as SExchangeInfo;
                if (topicMessage == null)
                {
                    log.Error(signOn + ": SExchangeInfo topicMessage is null");
                }
                else
                {
                    LogCountersOnMinuteRollover();
                }
            });

            pushController.RegisterMessageHandlers(MessageType.Language6, delegate(MessageBase message)
            {
                Language6 topicMessage = message as Language6;
                if (topicMessage == null)
                {
                    log.Error(signOn + ": Language6 topicMessage is null");
                }
                else
                {
                    LogCountersOnMinuteRollover();
                }
            });
        }

        /// <summary>
        /// just logs the message counts 
        /// </summary>
        public void LogCountersOnMinuteRollover(bool incrementCounter = true)
        {
            // Passing false lets a caller close a finished minute without counting a message; the
            // timestamp is still updated.
            if (incrementCounter)
            {
                NumberOfMessages++;
            }

            var now = DateTime.UtcNow;
            if (previousMessageReceivedOn != null)
            {
                bool logViaLog4Net = true;
                // Format u gives yyyy-MM-dd HH:mm:ssZ, so the first 16 characters end at the
                // minute: 12:04:59 and 12:05:00 differ and trigger a report, while 12:05:00 and
                // 12:05:59 do not. A minute is only reported when a later call arrives.
                if (now.ToString("u").Substring(0, 16) != previousMessageReceivedOn.Value.ToString("u").Substring(0, 16))
                {
                    try
                    {
                        // logViaLog4Net turns false only after the insert completes, so a failing
                        // insert still falls back to the log for this minute.
                        if (db != null)
                        {
                            db.ExecuteScript(String.Format(sqlAddRow, sqlEscape(signOn), sqlEscape(pushController.ClientId), MessagesOfLastMinute));
                            logViaLog4Net = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Dropping db stops all later inserts, so the failure is logged once and
                        // every later minute goes to log4net.
                        db = null;
                        log.Error("PushMarketInfoManager stopped writing to the database", ex);
                    }

                    if (logViaLog4Net)
                    {
                        // The time shown is the previous call's timestamp, which is the minute
                        // being closed, not the new one.
                        log.InfoFormat("{0}: {1:HH:mmZ} -> {2} messages", signOn, previousMessageReceivedOn, MessagesOfLastMinute);
                    }

                    // Reset runs whichever output was used, so each minute is reported at most
                    // once.
                    MessagesOfLastMinute = 0;
                }
            }

            // Updated on every call, the first included, so the next call compares against this
            // one.
            previousMessageReceivedOn = now;
            if (incrementCounter)
            {
                // Incremented after the reset, so the message that crossed the boundary opens the
                // new minute's count.
                this.MessagesOfLastMinute++;
            }
        }

        /// <summary>
        /// Unregisters the message handlers
        /// </summary>
        public void Dispose()
        {
            // Any exception from deregistering is logged and swallowed, so Dispose does not throw;
            // nothing stops a second call.
            try
            {
                pushController.DeregisterMessageHandlers(MessageType.SubscribeMarketInformation);
                pushController.DeregisterMessageHandlers(MessageType.Unsubscribe);

                pushController.DeregisterMessageHandlers(MessageType.Market1);
                pushController.DeregisterMessageHandlers(MessageType.Language7);
                pushController.DeregisterMessageHandlers(MessageType.MExchangeInfo);
                pushController.DeregisterMessageHandlers(MessageType.Language3);
                pushController.DeregisterMessageHandlers(MessageType.Language5);
                pushController.DeregisterMessageHandlers(MessageType.SExchangeInfo);
                pushController.DeregisterMessageHandlers(MessageType.Language6);
            }
            catch (Exception ex)
            {
                log.Error(signOn + ": Exception disposing of PushMarketInfoManager", ex);
            }
        }
    }
}
