/*
 * Reads an unsubscribe reply. It collects inactive subscription ids from the tilde-separated value
 * at ordinal 3 and ignores every other ordinal. The ids go into a list created with the object,
 * and MessageDetail joins that list with '~'.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ServiceUtilities;

namespace Push.Client.Messaging.ServerMessages.CommandMessages
{
    public class Unsubscribe : MessageBase<Unsubscribe>
    {
        /// <summary>
        /// The list is created once and only appended to. Ids from several ordinal 3 records build
        /// up in arrival order, and InactiveSubscriptions hands out this same list.
        /// </summary>
        private readonly List<Int64> _inactiveSubscriptions = new List<long>();

        public List<Int64> InactiveSubscriptions
        {
            get { return _inactiveSubscriptions; }
        } 

        #region Overrides of MessageBase<Unsubscribe>

        public override Unsubscribe ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            do
            {
                Marker marker = messageParser.moveNextOrdinal();
                String value = messageParser.getFieldValue();

                switch (marker.FieldOrdinal)
                {
                    case 3:
                        // Empty tokens are removed, so "5~~7" adds 5 and 7. A token
                        // Convert.ToInt64 cannot read throws partway through, and any ids added
                        // before it stay in the list.
                        List<String> inactiveSubscriptions = value.Split(new[] {'~'}, StringSplitOptions.RemoveEmptyEntries).ToList();
                        inactiveSubscriptions.ForEach(d => InactiveSubscriptions.Add(Convert.ToInt64(d)));
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }

        protected override string MessageDetail()
        {
            return "Inactive Subscriptions: " + (InactiveSubscriptions != null ? InactiveSubscriptions.Join("~") : "Not Set");
        }

        #endregion
    }
}
