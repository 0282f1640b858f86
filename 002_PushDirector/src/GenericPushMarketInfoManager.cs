/*
 * Turns replies and pushed messages from a PushController into .NET events for market-information
 * subscriptions. The constructor registers one callback per message type on the controller, and
 * Dispose deregisters the same nine types. Subscribe and unsubscribe replies are checked for a
 * Success return code and raise MarketInfoSubscription or MarketInfoUnsubscribed; otherwise they
 * raise MarketInfoError. The seven pushed data types are forwarded unchanged through
 * MarketInfoMessageReceived. Each event is raised only when a handler is attached, so messages
 * arriving with no subscriber produce nothing.
 */
using System;
using System.Data;
using Push.Client;
using Push.Client.Messaging.ServerMessages;
using Push.Client.Messaging.ServerMessages.CommandMessages;
using Push.Client.Messaging.ServerMessages.TopicMessages;

namespace Push.Director
{
    public class GenericPushMarketInfoManager : IDisposable
    {
        private readonly PushController pushController;

        /// <summary>
        /// Raised when a subscription reply has Success; it carries the subscription id and any
        /// inactive market ids.
        /// </summary>
        public event EventHandler<MarketInfoSubscriptionEventArgs> MarketInfoSubscription;
        public event EventHandler MarketInfoUnsubscribed;
        public event EventHandler<MarketInfoMessageReceivedEventArgs> MarketInfoMessageReceived;
        /// <summary>
        /// Raised for a null or wrong-typed reply, a non-success return code, or an exception
        /// during Dispose. The args carry either an exception or an action name with a return code.
        /// </summary>
        public event EventHandler<MarketInfoErrorEventArgs> MarketInfoError;

        /// <summary>
        /// Set up our generic Push client to listen for MARKET_INFO subscriptions
        /// </summary>
        /// <param name="pushController"></param>
        public GenericPushMarketInfoManager(PushController pushController)
        {
            this.pushController = pushController;
            // Registration happens inside the constructor, so callbacks are live before the caller
            // can attach to the events; a message arriving in between raises nothing.
            registerPushMessageHandlers();
        }

        /// <summary>
        /// Hook up our handlers.
        /// </summary>
        private void registerPushMessageHandlers()
        {
            // MARKET_INFO subscription reply.
            pushController.RegisterMessageHandlers(MessageType.SubscribeMarketInformation, message =>
                {
                    // The as-cast gives null both when message is null and when an object of
                    // another class arrives for this message type, and both cases are reported as
                    // errors.
                    SubscribeMarketInformation reply = message as SubscribeMarketInformation;

                    // Error.
                    if (reply == null)
                    {
                        RaiseError(MessageType.SubscribeMarketInformation.ToString());
                        return;
                    }
                    // Success on subscription.
                    else if (reply.ReturnCode == ReturnCode.Success)
                    {
                        MarketInfoSubscriptionEventArgs receivedArgs = new MarketInfoSubscriptionEventArgs();
                        receivedArgs.SubscriptionId = reply.SubscriptionId;
                        // InactiveMarkets stays null in the event args when the reply omits it, so
                        // subscribers must handle a null array.
                        if (reply.InactiveMarkets != null)
                        {
                            receivedArgs.InactiveMarkets = reply.InactiveMarkets.ToArray();
                        }
                        if (MarketInfoSubscription != null)
                        {
                            MarketInfoSubscription(this, receivedArgs);
                        }
                    }
                    // Handle the case where MARKET_INFO subscription returns error.
                    else
                    {
                        // A non-success code is reported with the message type name as the action,
                        // e.g. "SubscribeMarketInformation" plus the returned code, and no
                        // subscription event is raised.
                        RaiseError(MessageType.SubscribeMarketInformation.ToString(), reply.ReturnCode);
                    }
                }
            );

            // MARKET_INFO unsubscription order reply.
            pushController.RegisterMessageHandlers(MessageType.Unsubscribe, message =>
                {

                    Unsubscribe reply = message as Unsubscribe;

                    // Handle error
                    if (reply == null)
                    {
                        RaiseError(MessageType.Unsubscribe.ToString());
                        return;
                    }

                    // MarketInfoUnsubscribed is raised with EventArgs.Empty, so the event itself
                    // does not say which subscription ended.
                    if (reply.ReturnCode == ReturnCode.Success)
                    {
                        if (MarketInfoUnsubscribed != null)
                        {
                            MarketInfoUnsubscribed(this, EventArgs.Empty);
                        }
                    }
                    else
                    {
                        RaiseError(MessageType.Unsubscribe.ToString(), reply.ReturnCode);
                    }
                }
            );

            // MARKET_INFO push messages.

            // Specific handlers

            pushController.RegisterMessageHandlers(MessageType.Market1, message =>
                    {
                        Market1 reply = message as Market1;

                        if (reply == null)
                        {
                            RaiseError("Market1");
                        }
                        else
                        {
                            RaiseMessageReceived(reply);
                        }
                    }
                );

            pushController.RegisterMessageHandlers(MessageType.Language7, message =>
                    {
                        Language7 reply = message as Language7;

                        if (reply == null)
                        {
                            RaiseError("Language7");
                        }
                        else
                        {
                            RaiseMessageReceived(reply);
                        }
                    }
                );

            pushController.RegisterMessageHandlers(MessageType.MExchangeInfo, message =>
                    {
                        MExchangeInfo reply = message as MExchangeInfo;

                        if (reply == null)
                        {
                            RaiseError("MExchangeInfo");
                        }
                        else
                        {
                            RaiseMessageReceived(reply);
                        }
                    }
                );

            pushController.RegisterMessageHandlers(MessageType.Language3, message =>
                    {
                        Language3 reply = message as Language3;

                        if (reply == null)
                        {
                            RaiseError("Language3");
                        }
                        else
                        {
                            RaiseMessageReceived(reply);
                        }
                    }
                );

            pushController.RegisterMessageHandlers(MessageType.Language5, message =>
                    {
                        Language5 reply = message as Language5;

                        if (reply == null)
                        {
                            RaiseError("Language5");
                        }
                        else
                        {
                            RaiseMessageReceived(reply);
                        }
                    }
                );

            pushController.RegisterMessageHandlers(MessageType.SExchangeInfo, message =>
                    {
                        SExchangeInfo reply = message as SExchangeInfo;

                        if (reply == null)
                        {
                            RaiseError("SExchangeInfo");
                        }
                        else
                        {
                            RaiseMessageReceived(reply);
                        }
                    }
                );

            pushController.RegisterMessageHandlers(MessageType.Language6, message =>
                    {
                        Language6 reply = message as Language6;

                        if (reply == null)
                        {
                            RaiseError("Language6");
                        }
                        else
                        {
                            RaiseMessageReceived(reply);
                        }
                    }
                );
        }

        /// <summary>
        /// Listeners receive the base message type and must downcast it themselves to Market1,
        /// MExchangeInfo and the rest.
        /// </summary>
        private void RaiseMessageReceived(MessageBase message)
        {
            if (MarketInfoMessageReceived != null)
            {
                MarketInfoMessageReceived(this, new MarketInfoMessageReceivedEventArgs(message));
            }
        }
        /// <summary>
        /// Used for replies that arrived but carried a non-success return code; ExceptionThrown
        /// stays null on the args.
        /// </summary>
        private void RaiseError(string action, ReturnCode code)
        {
            if (MarketInfoError != null)
            {
                MarketInfoError(this, new MarketInfoErrorEventArgs(action, code));
            }
        }
        /// <summary>
        /// Reached only from Dispose; the wrapped exception keeps the original as its inner
        /// exception.
        /// </summary>
        private void RaiseError(Exception exception)
        {
            if (MarketInfoError != null)
            {
                MarketInfoError(this, new MarketInfoErrorEventArgs(exception));
            }
        }
        /// <summary>
        /// Used when a reply is null or of the wrong class. The action name goes into the exception
        /// text, e.g. "Market1 reply is null", while Action and ReturnCode on the args stay unset.
        /// </summary>
        private void RaiseError(string action)
        {
            if (MarketInfoError != null)
            {
                MarketInfoError(this, new MarketInfoErrorEventArgs(new NoNullAllowedException(action + " reply is null")));
            }
        }

        /// <summary>
        /// Deregistration is keyed only by message type, so it depends on listing the same nine
        /// types registered in the constructor; a type added there and missed here stays
        /// registered.
        /// </summary>
        public void Dispose()
        {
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
                // The exception is reported through MarketInfoError instead of being thrown. With
                // no handler attached, nothing is reported, and types after the failing call are
                // not deregistered.
                RaiseError(new ApplicationException("Exception disposing of GenericPushMarketInfoManager", ex));
            }
        }
    }
}
