/*
 * Carries a market-info failure either as an exception or as an action name with a server return
 * code; ReturnCode is nullable, so it stays null when only an exception is set.
 */
using System;
using Push.Client;

namespace Push.Director
{
    public class MarketInfoErrorEventArgs : EventArgs
    {
        public string Action;

        public MarketInfoErrorEventArgs()
        {
        }
        public MarketInfoErrorEventArgs(Exception exception)
        {
            ExceptionThrown = exception;
        }
        public MarketInfoErrorEventArgs(string action, ReturnCode returnCode)
        {
            Action = action;
            ReturnCode = returnCode;
        }
        public Exception ExceptionThrown { get; set; }
        public ReturnCode? ReturnCode { get; set; }
    }
}
