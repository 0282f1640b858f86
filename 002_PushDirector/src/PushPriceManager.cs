/*
 * Tracks detailed price updates received through a PushController and derives per-minute message
 * and price-item counts plus the mean time between messages. The constructor registers delegates
 * for three command replies and for BackLayVolumeCurrencyOddsFormat topic messages. The reply
 * delegates log the outcome, update SubscriptionId and InactiveMarkets and call the optional
 * notify callback. The topic delegate updates the counters, and when a message arrives in a new
 * UTC minute it calls LogCountersOfLastMinute. That method writes the finished minute to the
 * PriceChangeMetrics table, or without a working connection to log4net, and then zeroes the
 * per-minute counters. Dispose removes the four registrations.
 */
using System;
using System.Linq;

using log4net;
using Push.Client;
using Push.Client.Messaging.ServerMessages;
using Push.Client.Messaging.ServerMessages.CommandMessages;
using Push.Client.Messaging.ServerMessages.TopicMessages;

namespace Push.Director
{
    /// <summary>
    /// This class manages the business logic unique to price messages
    /// It keeps track of the messages received, triggers message count
    /// logging, and handles certain TopicMessage messages in special ways.
    /// </summary>
    public class PushPriceManager : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Placeholders are the escaped sign-on, the escaped ClientId, the minute's message count
        /// and its price-item count.
        /// </summary>
        private const string sqlAddData = "INSERT INTO dbo.PriceChangeMetrics(TaskId, ClientId, MetricType, MessageCount, ItemCount) VALUES('{0}', '{1}', 'PriceChange', {2}, {3})";

        private readonly string signOn;
        private readonly PushController pushController;
        private readonly Action notifyClientAction;
        /// <summary>
        /// Set by the first price message and then by each later one; it marks both the start of
        /// the next gap and the minute being counted.
        /// </summary>
        private DateTime? previousMessageReceivedOn = null;
        /// <summary>
        /// This is the sum of the gaps between consecutive price messages. Dividing it by the
        /// number of gaps, NumberOfMessages - 1, gives Mtbm.
        /// </summary>
        private double totalTimeInMs = 0;
        /// <summary>
        /// Becomes null after the first failed insert, which sends every later report to log4net.
        /// </summary>
        private DbUtil db;
        
        public PushPriceManager(PushController pushController, string signOn, Action notifyClientAction, string connectionString = null)
        {
            this.signOn = signOn;
            this.pushController = pushController;
            this.notifyClientAction = notifyClientAction;
            if (!string.IsNullOrEmpty(connectionString))
            {
                db = new DbUtil(connectionString);
            }
            registerPushMessageHandlers();
        }

        public int InactiveMarkets { get; private set; }
        public long? SubscriptionId { get; private set; }
        /// <summary>
        /// Running total of back and lay price entries across all price messages; never reset.
        /// </summary>
        public int NumberOfPrices { get; private set; }
        public int NumberOfMessages { get; private set; }
        public int MessagesOfLastMinute { get; private set; }
        /// <summary>
        /// Price entries since the current minute began; reset together with MessagesOfLastMinute.
        /// </summary>
        public int PricesOfLastMinute { get; private set; }
        /// <summary>
        /// This is the mean time between messages, in milliseconds. The first message adds no
        /// interval, so N messages have N - 1 gaps. For example, messages at 0, 100 and 300 ms
        /// give 300/2 = 150.
        /// </summary>
        public double Mtbm { get; private set; }

        private static string sqlEscape(object value)
        {
            return value == null ? null : value.ToString().Replace("'", "''");
        }

        private void registerPushMessageHandlers()
        {
            /*
             * 1. Handle the reply to the specific command
             */
            pushController.RegisterMessageHandlers(MessageType.SetRefreshPeriod, delegate(MessageBase message)
            {
                SetRefreshPeriod reply = message as SetRefreshPeriod;
                if (reply == null)
                {
                    log.Error(signOn + ": SetRefreshPeriod reply is null");
                    // A reply of another type returns before the notify callback.
                    return;
                }
                else
                {
                    if (reply.ReturnCode == ReturnCode.Success)
                    {
                        log.InfoFormat("{0}: SetRefreshPeriod (ms) -> {1}", signOn, reply.RefreshPeriodMS);
                    }
                    else
                    {
                        log.ErrorFormat("{0}: SetRefreshPeriod failed with RC {1}", signOn, reply.ReturnCode);
                    }
                }

                // Runs for both success and failure codes.
                if (notifyClientAction != null)
                {
                    notifyClientAction();
                }
            });

            // Handle the reply to the command to subscribe
            pushController.RegisterMessageHandlers(MessageType.SubscribeDetailedMarketPrices, delegate(MessageBase message)
            {
                SubscribeDetailedMarketPrices reply = message as SubscribeDetailedMarketPrices;
                if (reply == null)
                {
                    log.Error(signOn + ": SubscribeDetailedMarketPrices reply is null");
                    return;
                }
                else
                {
                    if (reply.ReturnCode == ReturnCode.Success)
                    {
                        // It's ok, and might contain inactive markets
                        SubscriptionId = reply.SubscriptionId;
                        // A null list leaves InactiveMarkets at its earlier value.
                        if (reply.InactiveMarkets == null)
                        {
                            log.InfoFormat(signOn + ": SubscribeDetailedMarketPrices ok ");
                        }
                        else
                        {
                            this.InactiveMarkets = reply.InactiveMarkets.Count;
                            log.ErrorFormat(signOn + ": SubscribeDetailedMarketPrices reported these markets as inactive: {0}", string.Join("~", reply.InactiveMarkets));
                        }
                    }
                    else
                    {
                        log.ErrorFormat(signOn + ": SubscribeDetailedMarketPrices failed with RC {0}", reply.ReturnCode);
                    }
                }

                if (notifyClientAction != null)
                {
                    notifyClientAction();
                }
            });

            // Have a handler for the reply to the command to Unsubscribe.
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
                        // A failed Unsubscribe keeps the old id.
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
            pushController.RegisterMessageHandlers(MessageType.BackLayVolumeCurrencyOddsFormat, delegate(MessageBase message)
            {
                // Messages of other types cast to null and are logged without being counted.
                var backLayVolumeCurrencyOddsFormat = message as BackLayVolumeCurrencyOddsFormat;
                if (backLayVolumeCurrencyOddsFormat == null)
                    log.Error(signOn + ": BackLayVolumeCurrencyOddsFormat topicMessage is null");
                else
                {
                    // Counted before the gap arithmetic, so on the second message NumberOfMessages
                    // - 1 is 1 and the divisor below is never zero.
                    this.NumberOfMessages++;

                    // track the time interval and update the MTBM
                    var now = DateTime.UtcNow;

                    // average queue lengths ... size of the prices
                    var size = backLayVolumeCurrencyOddsFormat.Prices.Sum(price => price.BackPrices.Count + price.LayPrices.Count);

                    // used to get the rate of change
                    this.NumberOfPrices += size;

                    // The first message only records its time; it adds no gap and cannot close a
                    // minute. Its size, summed over each price's back and lay entries (prices with
                    // 3+2 and 1+0 entries give 6), is still counted.
                    if (previousMessageReceivedOn == null)
                    {
                        previousMessageReceivedOn = now;
                    }
                    else
                    {
                        // The gap since the previous message is added before the average is
                        // recomputed.
                        this.totalTimeInMs += now.Subtract(previousMessageReceivedOn.Value).TotalMilliseconds;
                        this.Mtbm = this.totalTimeInMs / (this.NumberOfMessages - 1);
                        // The first 16 characters of format u (yyyy-MM-dd HH:mm) change only when
                        // the UTC minute changes; the report fires only when a message arrives in
                        // the new minute.
                        if (now.ToString("u").Substring(0, 16) != previousMessageReceivedOn.Value.ToString("u").Substring(0, 16))
                        {
                            // log the prices, and reset the counters
                            LogCountersOfLastMinute();
                        }

                        // Updated after the report, so LogCountersOfLastMinute prints the closed
                        // minute's time.
                        previousMessageReceivedOn = now;
                    }

                    // Added after any reset, so the message that crossed the boundary counts
                    // toward the new minute.
                    this.MessagesOfLastMinute++;
                    this.PricesOfLastMinute += size;
                }
            });
        }

        /// <summary>
        /// just logs the message counts 
        /// </summary>
        public void LogCountersOfLastMinute()
        {
            // Stays true unless the insert completes, so with no connection or a failed insert the
            // figures are logged instead.
            bool logViaLog4Net = true;
            try
            {
                if (db != null)
                {
                    db.ExecuteScript(String.Format(sqlAddData, sqlEscape(signOn), sqlEscape(pushController.ClientId), MessagesOfLastMinute, PricesOfLastMinute));
                    logViaLog4Net = false;
                }
            }
            catch (Exception ex)
            {
                // Clearing db makes the switch to log4net permanent for this object.
                db = null;
                log.Error("PushPriceManager stopped writing to the database", ex);
            }

            // previousMessageReceivedOn still holds the last time within the closed minute, shown
            // as HH:mmZ.
            if (logViaLog4Net)
                log.InfoFormat("{0}: {1:HH:mmZ} -> {2} messages, {3} items", signOn, previousMessageReceivedOn, MessagesOfLastMinute, PricesOfLastMinute);

            // Both per-minute counters are zeroed after either output, also when the method is
            // called from outside.
            MessagesOfLastMinute = 0;
            PricesOfLastMinute = 0;
        }

        /// <summary>
        /// Unregisters the message handlers.
        /// </summary>
        public void Dispose()
        {
            // Exceptions are logged and not rethrown; nothing stops repeated calls.
            try
            {
                pushController.DeregisterMessageHandlers(MessageType.SubscribeDetailedMarketPrices);
                pushController.DeregisterMessageHandlers(MessageType.Unsubscribe);
                pushController.DeregisterMessageHandlers(MessageType.BackLayVolumeCurrencyOddsFormat);

                pushController.DeregisterMessageHandlers(MessageType.SetRefreshPeriod);
            }
            catch (Exception ex)
            {
                log.Error(signOn + ": Exception disposing of PushPriceManager", ex);
            }
        }
    }
}
