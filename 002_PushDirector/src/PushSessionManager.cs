/*
 * Tracks whether a session with the push server is established by handling the replies to the
 * anonymous-session, logon and logoff commands sent through a PushController. The constructor
 * registers one delegate per reply type. The first two set SessionEstablished from the return code
 * and call onStart, and the logoff delegate clears it and calls onStop. The Dispose pattern
 * removes these registrations once, and only on an explicit Dispose, not from the finalizer.
 */
using log4net;

using Push.Client;
using Push.Client.Messaging.ServerMessages;
using Push.Client.Messaging.ServerMessages.CommandMessages;

namespace Push.Director
{
    /// <summary>
    /// This class manages the business logic unique to session messages
    /// </summary>
    public class PushSessionManager : System.IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string signOn;
        private readonly PushController pushController;
        /// <summary>
        /// Set by the first Dispose call of either kind, so later calls return at once.
        /// </summary>
        private bool isDisposed = false;

        public PushSessionManager(PushController pushController, string signOn, System.Action onStart = null, System.Action onStop = null)
        {
            this.signOn = signOn;
            this.pushController = pushController;
            pushController.RegisterMessageHandlers(MessageType.SetAnonymousSessionContext, delegate(MessageBase message)
            {
                SetAnonymousSessionContext reply = message as SetAnonymousSessionContext;
                // A reply of another type logs and returns before onStart, leaving
                // SessionEstablished as it was.
                if (reply == null)
                {
                    log.Error(signOn + ": SetAnonymousSessionContext reply is null");
                    return;
                }
                else
                {
                    // Any code other than Success marks the session as not established.
                    SessionEstablished = reply.ReturnCode == ReturnCode.Success;
                    if (SessionEstablished)
                    {
                        log.Info(signOn + ": SetAnonymousSessionContext ok");
                    }
                    else
                    {
                        log.ErrorFormat(signOn + ": SetAnonymousSessionContext failed with RC {0}", reply.ReturnCode);
                    }
                }

                // onStart runs after a failure too, so it has to read SessionEstablished to know
                // the outcome.
                if (onStart != null)
                {
                    onStart();
                }
            });

            // Have a handler for the reply to the command to logon.
            pushController.RegisterMessageHandlers(MessageType.LogonPunter, delegate(MessageBase message)
            {
                LogonPunter reply = message as LogonPunter;
                if (reply == null)
                {
                    log.Error(signOn + ": LogonPunter reply is null");
                    return;
                }
                else
                {
                    SessionEstablished = reply.ReturnCode == ReturnCode.Success;
                    if (SessionEstablished)
                    {
                        log.Info(signOn + ": LogonPunter ok");
                    }
                    else
                    {
                        log.ErrorFormat(signOn + ": LogonPunter failed with RC {0}", reply.ReturnCode);
                    }
                }

                if (onStart != null)
                {
                    onStart();
                }
            });

            // Have a handler for the reply to the command to logoff.
            pushController.RegisterMessageHandlers(MessageType.LogoffPunter, delegate(MessageBase message)
            {
                LogoffPunter reply = message as LogoffPunter;
                if (reply == null)
                {
                    log.Error(signOn + ": LogoffPunter reply is null");
                    return;
                }
                else
                {
                    // Cleared before the return code is checked, so even a failed logoff reports
                    // no session.
                    SessionEstablished = false;
                    if (reply.ReturnCode == ReturnCode.Success)
                    {
                        log.Info(signOn + ": LogoffPunter ok");
                    }
                    else
                    {
                        log.ErrorFormat(signOn + ": LogoffPunter failed with RC {0}", reply.ReturnCode);
                    }
                }

                // onStop runs for both outcomes, but not for a reply of the wrong type.
                if (onStop != null)
                {
                    onStop();
                }
            });
        }

        /// <summary>
        /// True only while the latest anonymous-session or logon reply succeeded and no logoff
        /// reply has arrived since.
        /// </summary>
        public bool SessionEstablished { get; private set; }

        public void Dispose(bool byUser)
        {
            if (isDisposed)
            {
                return;
            }

            isDisposed = true;
            // The finalizer passes false, so the controller is only called to deregister from
            // Dispose().
            if (byUser)
            {
                // this resource is supposed to shut down
                try
                {
                    if (this.pushController != null)
                    {
                        this.pushController.DeregisterMessageHandlers(MessageType.SetAnonymousSessionContext);
                        this.pushController.DeregisterMessageHandlers(MessageType.LogonPunter);
                        this.pushController.DeregisterMessageHandlers(MessageType.LogoffPunter);
                    }
                }
                catch (System.Exception ex)
                {
                    log.Error(signOn + ": Exception disposing of PushSessionManager", ex);
                }
            }
        }

        // Implement IDisposable using the "Dispose Pattern"

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization keeps the finalizer from running after an explicit Dispose.
            System.GC.SuppressFinalize(this);
        }

        ~PushSessionManager()
        {
            Dispose(false);
        }

    }
}
