using PushTechnology.DiffusionCore.Messaging.Topic;
using PushTechnology.DiffusionExternalClient;
using log4net;

using Push.Client;

namespace Push.Director
{
    /// <summary>
    /// This class implements a custom ClientMessageManager that logs the raw messages sent
    /// </summary>
    internal sealed class PushMessageInterface : ClientMessageManager
    {
        /// <summary>
        /// The logger name is fixed so raw traffic can be routed or filtered separately from the
        /// class loggers.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("Push.RawMessages");

        public PushMessageInterface(ExternalClient client)
            : base(client)
        {
            
        }

        /// <summary>
        /// This only logs, at debug level, the raw outgoing message together with the client
        /// message it came from.
        /// </summary>
        protected override void MessageSent(ITopicMessage rawMessage, ClientMessage clientMessage)
        {
            log.DebugFormat("Message Sent\n{0}", rawMessage);
        }
    }
}
