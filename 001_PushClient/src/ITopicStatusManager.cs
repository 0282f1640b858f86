/*
 * Exposes a topic's name, item id and Diffusion TopicStatus, plus a method that sets the status.
 */
using PushTechnology.DiffusionCore.Messaging.Enums;

namespace Push.Client
{
	public interface ITopicStatusManager
	{
		string TopicName { get; }
		long ItemId { get; }
		TopicStatus TopicStatus { get; }

		void SetTopicStatus(TopicStatus topicStatus);
	}
}
