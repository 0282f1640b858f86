using System;
using PushTechnology.DiffusionCore.Messaging.Topic;

namespace Push.Client.Messaging.ClientMessages
{
    public class LogoffPunter : ClientMessage 
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="LogoffPunter"/> class.
        /// </summary>
        public LogoffPunter() : base("LogoffPunter", 3) { }

        /// <summary>
        /// Converts to topicmessage.
        /// </summary>
        /// <exception cref="System.ArgumentException"></exception>
        public override ITopicMessage AsTopicMessage()
        {
            try
            {
                return InitialiseMessage();
            }
            catch (Exception ex)
            {
                throw new ArgumentException("LogoffPunterMessageOut", ex);
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return "| LogOffPunter |";
        }
    }
}
