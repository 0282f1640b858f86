/*
 * Each run goes through one ManualResetEventSlim. The session manager's first callback either sets
 * that event when no session was established, or sets the refresh period, subscribes prices and
 * market information and starts the pings. Its second callback sets the event as well. The main
 * thread waits on the event for the run time: if the event is set, the run ended early and the
 * exit code is 1. If the wait times out, the run went its full length, so counts are logged,
 * subscriptions are dropped and, when a metrics connection string is given, the metrics tables are
 * queried.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using Push.Director;

namespace Push.Example
{
    /// <summary>
    /// Sets Push.Director going against a push server: connects, opens a session, subscribes
    /// prices and market information for the configured markets, pings, then after the run time
    /// prints the figures, writes the last minute's counts, unsubscribes, logs off and disconnects.
    /// Settings come from App.config, each overridable as key=value on the command line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var appender = new ConsoleAppender { Layout = new PatternLayout("%date{HH:mm:ss.fff} %-5level %logger - %message%newline") };
            // log4net appenders apply their options only after ActivateOptions, so the call must
            // come before the appender is handed to the configurator.
            appender.ActivateOptions();
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()), appender);

            var settings = ConfigurationManager.AppSettings.AllKeys.ToDictionary(k => k, k => ConfigurationManager.AppSettings[k]);
            foreach (var arg in args.Where(a => a.Contains('=')))
            {
                // The split is at the first '=', so "password=a=b" sets password to "a=b"; an
                // argument with no '=' is skipped.
                settings[arg.Substring(0, arg.IndexOf('='))] = arg.Substring(arg.IndexOf('=') + 1);
            }
            return Run(settings);
        }

        public static int Run(IDictionary<string, string> settings)
        {
            const string signOn = "example";
            // Every setting read in Run must be present, or the dictionary lookup throws.
            // marketIds is comma-separated, such as "101,102", and any entry that is not a number
            // makes long.Parse throw before anything connects.
            var marketIds = settings["marketIds"].Split(',').Select(long.Parse).ToArray();
            var connectionString = settings["metricsConnectionString"];
            // An empty userName chooses an anonymous session in place of a punter logon, and it
            // also decides whether LogoffPunter is called at the end.
            var loggedOn = !string.IsNullOrEmpty(settings["userName"]);
            var stopped = new ManualResetEventSlim(false);

            using (var controller = new PushController(settings["brokerId"], settings["scheme"], settings["host"], int.Parse(settings["port"]), signOn,
                () => Console.WriteLine("onDisconnect: the connection to the push server is down")))
            {
                var prices = new PushPriceManager(controller, signOn, null, connectionString);
                var marketInfo = new PushMarketInfoManager(controller, signOn, null, connectionString);
                var genericMarketInfo = new GenericPushMarketInfoManager(controller);
                genericMarketInfo.MarketInfoSubscription += (s, e) => Console.WriteLine("MarketInfoSubscription: id {0}, inactive markets {1}", e.SubscriptionId, e.InactiveMarkets == null ? "none" : string.Join("~", e.InactiveMarkets));
                genericMarketInfo.MarketInfoMessageReceived += (s, e) => Console.WriteLine("MarketInfoMessageReceived: {0} on {1}", e.Message.MessageName, e.Message.TopicName);
                genericMarketInfo.MarketInfoUnsubscribed += (s, e) => Console.WriteLine("MarketInfoUnsubscribed");
                genericMarketInfo.MarketInfoError += (s, e) => Console.WriteLine("MarketInfoError: {0} {1} {2}", e.Action, e.ReturnCode, e.ExceptionThrown);
                var pings = new PushPingManager(controller, signOn, int.Parse(settings["pingFrequencyMs"]), connectionString);
                // The callback below reads session, so the variable is declared before the
                // constructor call that captures it.
                PushSessionManager session = null;
                session = new PushSessionManager(controller, signOn, () =>
                {
                    if (!session.SessionEstablished)
                    {
                        stopped.Set();
                        return;
                    }
                    controller.SetRefreshPeriod(int.Parse(settings["refreshPeriodMs"]));
                    controller.CreateMarketPriceSubscription(marketIds, int.Parse(settings["backPriceDepth"]), int.Parse(settings["layPriceDepth"]));
                    controller.CreateMarketInfoSubscription(marketIds);
                    pings.Start();
                }, stopped.Set);

                // On failure this returns 1 at once, and the using block still disposes the
                // controller.
                if (!controller.Connect(10000))
                {
                    Console.WriteLine("Could not connect to {0}://{1}:{2} as broker {3}", settings["scheme"], settings["host"], settings["port"], settings["brokerId"]);
                    return 1;
                }
                Console.WriteLine("Connected as client {0}", controller.ClientId);
                if (loggedOn)
                {
                    controller.LogonPunter(settings["aapiVersion"], settings["userName"], settings["password"], settings["currency"], settings["language"]);
                }
                else
                {
                    controller.CreateAnonymousSession(settings["aapiVersion"], settings["priceFormat"], settings["currency"], settings["language"]);
                }

                // runSeconds is parsed as a double in the current culture, so "2.5" waits two and
                // a half seconds. The result is true only when stopped was set before the time ran
                // out.
                var refused = stopped.Wait(TimeSpan.FromSeconds(double.Parse(settings["runSeconds"])));
                Console.WriteLine("Session established: {0}", session.SessionEstablished);
                Console.WriteLine("Prices: subscription {0}, inactive markets {1}, messages {2}, prices {3}, mean time between messages {4:0} ms",
                    prices.SubscriptionId, prices.InactiveMarkets, prices.NumberOfMessages, prices.NumberOfPrices, prices.Mtbm);
                Console.WriteLine("Market information: subscription {0}, inactive markets {1}, messages {2}",
                    marketInfo.SubscriptionId, marketInfo.InactiveMarkets, marketInfo.NumberOfMessages);
                // Only a run that used its full time logs counters, unsubscribes and reads the
                // metrics.
                if (!refused)
                {
                    prices.LogCountersOfLastMinute();
                    marketInfo.LogCountersOnMinuteRollover(false);
                    controller.Unsubscribe();
                    // Waits at most 5000 ms for both managers to clear their subscription ids; on
                    // timeout it carries on regardless.
                    SpinWait.SpinUntil(() => prices.SubscriptionId == null && marketInfo.SubscriptionId == null, 5000);
                    if (loggedOn)
                    {
                        controller.LogoffPunter();
                        // Gives the logoff up to 5000 ms to set stopped through the session's
                        // callbacks; the result is not checked.
                        stopped.Wait(5000);
                    }
                    if (!string.IsNullOrEmpty(connectionString))
                    {
                        var db = new DbUtil(connectionString);
                        // Rows are matched on TaskId equal to the sign-on name "example", so rows
                        // left by earlier runs under that name are counted too. The pings count
                        // below has no filter at all.
                        var rows = db.GetFromDb("SELECT MetricType, COUNT(*), SUM(MessageCount) FROM dbo.PriceChangeMetrics WHERE TaskId = @taskId GROUP BY MetricType",
                            r => new List<object> { r.GetValue(0), r.GetValue(1), r.GetValue(2) }, new[] { new SqlParameter("@taskId", signOn) });
                        rows.ForEach(r => Console.WriteLine("dbo.PriceChangeMetrics: {0} rows of {1}, {2} messages", r[1], r[0], r[2]));
                        Console.WriteLine("dbo.Pings: {0} rows", db.GetFromDb<int>("SELECT COUNT(*) FROM dbo.Pings"));
                    }
                }

                // The managers are disposed before Disconnect, and the using block disposes the
                // controller last.
                pings.Dispose();
                session.Dispose();
                genericMarketInfo.Dispose();
                marketInfo.Dispose();
                prices.Dispose();
                controller.Disconnect();
                return refused ? 1 : 0;
            }
        }
    }
}
