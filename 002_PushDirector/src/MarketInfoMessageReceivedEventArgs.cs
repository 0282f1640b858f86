/*
 * Wraps one pushed market-info message, typed as the base class, for delivery through the
 * manager's message event.
 */
using System;
using Push.Client;

namespace Push.Director
{
    public class MarketInfoMessageReceivedEventArgs : EventArgs
    {
        public MessageBase Message { get; set; }

        public MarketInfoMessageReceivedEventArgs()
        {
        }

        public MarketInfoMessageReceivedEventArgs(MessageBase message)
        {
            Message = message;
        }
    }
}
