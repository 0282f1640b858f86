/*
 * Contract for turning a client, topic message and regex Match into a MessageBase, with a name and
 * a command-response flag.
 */
using System.Text.RegularExpressions;
using PushTechnology.DiffusionCore.Messaging.Topic;
using PushTechnology.DiffusionExternalClient;

namespace Push.Client
{
	public interface IMessageResolver
	{
		string MessageName { get; set; }
		bool IsCommandResponse { get; set; }
		MessageBase Resolve(ExternalClient client, ITopicMessage message, Match regexMatch);
	}
}
