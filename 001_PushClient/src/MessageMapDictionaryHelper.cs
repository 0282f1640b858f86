/*
 * Pairs a regular expression with an optional command id. Both are set once in the constructor,
 * and CommandId stays null when it is omitted.
 */
using System.Text.RegularExpressions;

namespace Push.Client
{
    internal class MessageMapDictionaryHelper
    {
        public MessageMapDictionaryHelper(Regex regex, string commandId = null)
        {
            Pattern = regex;
            CommandId = commandId;
        }

        public Regex Pattern { get; private set; }

        public string CommandId { get; private set; }
    }
}
