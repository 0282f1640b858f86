/*
 * Drives one push-server session. It builds the server URI from scheme, host and port, owns a
 * PushClient, and turns each session or subscription request into a client message stamped with
 * the broker id. Handlers are registered by message type through this class, and the send methods
 * discard the value SendMessage returns. Methods other than ClientId and Dispose must not be
 * called after Dispose, since the client is then null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using Push.Client;
using Push.Client.Messaging.ClientMessages;
using Push.Client.Messaging.ServerMessages;

namespace Push.Director
{
    public class PushController : IDisposable
    {

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set to null by Dispose; ClientId checks for that, and the other members do not.
        /// </summary>
        private PushClient client;
        private readonly string uri;
        private readonly string id;

        /// <summary>
        /// Construct an object used to manage the connection
        /// </summary>
        /// <param name="brokerId"></param>
        /// <param name="scheme"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="id"></param>
        /// <param name="onDisconnect"></param>
        public PushController(string brokerId, string scheme, string host, int port, string id, Action onDisconnect)
        {
            this.id = id;
            BrokerId = brokerId;
            uri = new UriBuilder(scheme, host, port).Uri.ToString();
            client = new PushClient(onDisconnect);
        }

        public string BrokerId { get; private set; }

        /// <summary>
        /// Reports "&lt;not set&gt;" after Dispose, distinct from PushClient's own "Not Set" and
        /// null cases.
        /// </summary>
        public string ClientId { get { return client == null ? "<not set>" : client.ClientId; } }

        public void RegisterMessageHandlers(MessageType messageType, MessageCallBack callback)
        {
            client.RegisterMessageHandlers(messageType, callback);
        }

        public void DeregisterMessageHandlers(MessageType messageType)
        {
            client.DeregisterMessageHandlers(messageType);
        }

        public void CreateAnonymousSession(string version, string priceFormat, string currency, string language = "--", long? integrationPartner = null)
        {
            // Zero or negative partner ids are treated as absent and sent as null: 0 becomes null,
            // while 42 is sent as is. LogonPunter does not apply this rule.
            if (integrationPartner.HasValue && integrationPartner.Value <= 0)
            {
                integrationPartner = null;
            }

            // priceFormat must name a PriceFormat member exactly (case-sensitive) or be a numeric
            // string; otherwise Enum.Parse throws before anything is sent. Play markets are always
            // requested off.
            client.SendMessage(new SetAnonymousSessionContext
                                   {
                                       BrokerId = BrokerId,
                                       AAPIVersion = version,
                                       Currency = currency,
                                       Language = language,
                                       OddsFormat = (PriceFormat)Enum.Parse(typeof(PriceFormat), priceFormat),
                                       WantPlayMarkets = false,
                                       IntegrationPartnerId = integrationPartner
                                   });

        }

        public void LogonPunter(string version, string userName, string userPassword, string currency, string language = "--", long? integrationPartnerId = null)
        {
            // Credentials go into the message as given, and the integration partner id is passed
            // without the non-positive check used for anonymous sessions.
            client.SendMessage(new LogonPunter
                                   {
                                       BrokerId = BrokerId,
                                       AAPIVersion = version,
                                       Currency = currency,
                                       Language = language,
                                       PartnerUsername = userName,
                                       Password = userPassword,
                                       IntegrationPartnerId = integrationPartnerId
                                   });
        }

        public void LogoffPunter()
        {
            client.SendMessage(new LogoffPunter
                                   {
                                       BrokerId = BrokerId
                                   });
        }

        /// <summary>
        /// filterByVolume defaults to 1.0, and the two depths fill NumberBackPrices and
        /// NumberLayPrices unchanged.
        /// </summary>
        public void CreateMarketPriceSubscription(long[] marketIds, int backPriceDepth, int layPriceDepth, decimal filterByVolume = 1.0m)
        {
            client.SendMessage(new SubscribeDetailedMarketPrices
                                   {
                                       BrokerId = BrokerId,
                                       FetchOnly = false,
                                       MarketIds = marketIds,
                                       FilterByVolume = filterByVolume,
                                       NumberBackPrices = backPriceDepth,
                                       NumberLayPrices = layPriceDepth
                                   });
        }

        /// <summary>
        /// A GenericPushMarketInfoManager on this controller handles the SubscribeMarketInformation
        /// reply and raises its subscription event.
        /// </summary>
        public void CreateMarketInfoSubscription(long[] marketIds)
        {
            client.SendMessage(new SubscribeMarketInformation
            {
                BrokerId = BrokerId,
                FetchOnly = false,
                MarketIds = marketIds,
            });
        }

        public void Unsubscribe(long? subscriptionId = null)
        {
            // With no id, Subscriptions is sent as null rather than an empty list; with an id, a
            // one-element list is sent.
            client.SendMessage(new Unsubscribe
                                   {
                                       BrokerId = BrokerId,
                                       Subscriptions = subscriptionId.HasValue ? new List<long> { subscriptionId.Value } : null
                                   });
        }

        /// <summary>
        /// The period is in milliseconds and is passed through unchanged.
        /// </summary>
        public void SetRefreshPeriod(int refreshPeriodMs)
        {
            client.SendMessage(new SetRefreshPeriod
                                   {
                                       BrokerId = BrokerId,
                                       RefreshPeriodMS = refreshPeriodMs
                                   });
        }

        /// <summary>
        /// Sends the time of the previous ping and its measured round trip in milliseconds; the
        /// caller keeps both values between pings.
        /// </summary>
        public void PingServer(DateTime lastPingedAt, long lastPingRoundtripMs)
        {
            client.SendMessage(new Ping
                                   {
                                       BrokerId = BrokerId,
                                       LastPingedAt = lastPingedAt,
                                       LastPingRoundtripMS = lastPingRoundtripMs
                                   });
        }

        public bool Disconnect()
        {
            // Returns PushClient's post-call state, so true means the connection is still up.
            return client.Disconnect();
        }

        public void Dispose()
        {
            try
            {
                if (client != null)
                {
                    client.Dispose();
                }
                // Nulling the client makes a second Dispose a no-op; a failure in client.Dispose
                // is logged with the id and not rethrown.
                client = null;
            }
            catch (Exception ex)
            {
                log.Error(id + ": Exception disposing of PushController", ex);
            }
        }

        public bool Connect(int timeOutMs = 30000, bool parseMessageBodies = true)
        {
            // ParseMessageBodies is set on MessageBase itself, so the setting applies across the
            // process, not only to this controller.
            MessageBase.ParseMessageBodies = parseMessageBodies;
            return client.Connect(BrokerId, uri, timeOutMs);
        }
    }
}
