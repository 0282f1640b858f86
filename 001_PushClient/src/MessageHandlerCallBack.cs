/*
 * Internal callback signature receiving one ITopicMessage, visible only inside this assembly.
 */
using PushTechnology.DiffusionCore.Messaging.Topic;
using PushTechnology.DiffusionExternalClient;

namespace Push.Client
{
	internal delegate void MessageHandlerCallBack(ITopicMessage TopicMessage);
}
