/*
 * Builds the outgoing unsubscribe request. AsTopicMessage joins the Subscriptions ids into a
 * single "~"-separated record under key "1", and ToString lists the same ids for logging.
 */
using PushTechnology.DiffusionCore.Messaging.Topic;
using System;
using System.Collections.Generic;
using System.Text;

using ServiceUtilities;

namespace Push.Client.Messaging.ClientMessages
{
    public class Unsubscribe : ClientMessage 
    {
        public Unsubscribe()
            : base("Unsubscribe", (int)MessageTypeIdentifiers.To.Unsubscribe)
        {
        }

        public List<long> Subscriptions { get; set; }
        
        public override ITopicMessage AsTopicMessage()
        {
            // The variable is declared outside the try so the built message can be returned after
            // it.
            ITopicMessage realMessage;
            try
            {
                realMessage = InitialiseMessage();

                // A null or empty list returns the started message with no record added.
                if (Subscriptions == null || Subscriptions.Count == 0)
                {
                    return realMessage;
                }

                // The first id seeds the text and the loop prefixes each later one with "~", so
                // 10, 20 and 30 become "10~20~30".
                var subscriptions = Subscriptions[0].ToString();
                for (var i = 1; i < Subscriptions.Count; i++)
                {
                    subscriptions += "~" + Subscriptions[i];
                }

                realMessage.PutRecord(subscriptions.CreateRecordNVP("1"));
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Unsubscribe", ex);
            }

            return realMessage;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            if (Subscriptions != null)
            {
                sb.Append("Subscriptions: ");
                // Every id, including the last, is followed by ", ". A null list gives an empty
                // string, and an empty list gives just "Subscriptions: ".
                Subscriptions.ForEach(d => sb.AppendFormat("{0}, ", d));
            }

            return sb.ToString();
        }
    }
}
