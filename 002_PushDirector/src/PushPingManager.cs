using System;
using System.Timers;
using log4net;

using Push.Client;
using Push.Client.Messaging.ServerMessages;
using Push.Client.Messaging.ServerMessages.CommandMessages;

namespace Push.Director
{
    /// <summary>
    /// This class manages the business logic unique to ping messages
    /// It sends Ping messages at a preset frequency and records the round-trip
    /// time of each reply.
    /// </summary>
    public class PushPingManager : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const string sqlAddPing = "INSERT INTO dbo.Pings(TaskId, ClientId, RoundTripMs, MessagesInQueue) VALUES('{0}', '{1}', {2}, {3})";

        private readonly string signOn;
        private readonly Timer timer;
        private bool isDisposed = false;
        private readonly PushController pushController;

        /// <summary>
        /// This starts at construction time, so a reply before the first tick measures from
        /// construction.
        /// </summary>
        private DateTime lastPingedAt = DateTime.UtcNow;
        /// <summary>
        /// The reply handler sets this; TimerElapsed sends it with the next ping.
        /// </summary>
        private TimeSpan lastPingRoundTrip = TimeSpan.MinValue;

        /// <summary>
        /// The frequency is in milliseconds
        /// </summary>
        public PushPingManager(PushController pushController, string signOn, int pingFrequencyMs, string connectionString = null)
        {
            this.signOn = signOn;
            this.pushController = pushController;
            // A frequency of 0 marks the instance as disposed. No handler or timer is created, so
            // Start, Stop and Dispose do nothing.
            if (pingFrequencyMs == 0)
            {
                this.isDisposed = true;
                log.InfoFormat("frequency=0; pinging is turned off");
                return;
            }

            // This is captured by the handler below. Setting it to null after a failure stops
            // database writes for good.
            DbUtil db = null;
            if (!string.IsNullOrEmpty(connectionString))
            {
                db = new DbUtil(connectionString);
            }

            pushController.RegisterMessageHandlers(MessageType.Ping, delegate(MessageBase message)
            {
                Ping reply = message as Ping;
                if (reply == null)
                {
                    log.Error(signOn + ": Ping reply is null");
                }
                else
                {
                    // used to assess network perspective of round-trip time
                    lastPingRoundTrip = DateTime.UtcNow.Subtract(lastPingedAt);

                    bool logViaLog4Net = true;
                    if (db != null)
                    {
                        try
                        {
                            db.ExecuteScript(String.Format(sqlAddPing, sqlEscape(signOn), sqlEscape(pushController.ClientId), lastPingRoundTrip.TotalMilliseconds, reply.MessagesInQueue));
                            logViaLog4Net = false;
                        }
                        catch (Exception ex)
                        {
                            db = null;
                            log.Error("PingManager stopped writing to the database", ex);
                        }
                    }

                    // The ping figures go to the log whenever they do not go to the database.
                    if (logViaLog4Net)
                    {
                        log.InfoFormat("{0}: Ping roundtrip={1}ms, queue length={2}", signOn, lastPingRoundTrip.TotalMilliseconds, reply.MessagesInQueue);
                    }
                }
            });
            
            // The timer is created stopped and only begins when Start is called.
            timer = new Timer(pingFrequencyMs);
            timer.Elapsed += TimerElapsed;
            timer.AutoReset = true;
        }

        private static string sqlEscape(object value)
        {
            return value == null ? null : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// configures and sends the ping message
        /// </summary>
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The send time is recorded before sending so the reply handler can measure the round
            // trip from it.
            lastPingedAt = DateTime.UtcNow;

            // Send a Ping message
            pushController.PingServer(this.lastPingedAt, (long)this.lastPingRoundTrip.TotalMilliseconds); 
        } 

        // Handling the disposing of this resource

        /// <summary>
        /// Stops pinging and deregisters the callback
        /// </summary>
        public void Stop()
        {
            if (isDisposed)
            {
                return;
            }

            // Stop is the same as a full Dispose, so a stopped manager cannot be started again.
            Dispose();
        }

        /// <summary>
        /// starts pinging
        /// </summary>
        public void Start()
        {
            if (isDisposed)
            {
                return;
            }

            // Start the ping cycle
            timer.Start();
            log.Info(signOn + ": Ping Manager Starting...");
        }

        /// <summary>
        /// Cancels the pinging and deregisters the callback
        /// </summary>
        public void Dispose(bool byUser)
        {
            if (isDisposed)
            {
                return;
            }

            // The flag is set first so repeated or concurrent calls return early, including the
            // call from the finalizer.
            isDisposed = true;
            log.Info(signOn + ": Ping Manager Stop Requested");

            // From the finalizer, with byUser false, the timer and controller are not touched.
            // Only the flag is set.
            if (byUser)
            {
                // this resource is supposed to shut down
                try
                {
                    if (timer != null)
                    {
                        timer.Stop();
                        timer.Dispose();
                    }

                    if (pushController != null)
                    {
                        pushController.DeregisterMessageHandlers(MessageType.Ping);
                    }
                }
                catch (Exception ex)
                {
                    log.Error(signOn + ": Exception disposing of PushPingManager", ex);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~PushPingManager()
        {
            Dispose(false);
        }
    }
}
