/*
 * Keeps an append-only, lock-guarded list of messages for one topic, with its item id and status.
 * The constructor records the first message, and TopicMessages returns a snapshot array, so
 * callers can enumerate while adds continue.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using PushTechnology.DiffusionCore.Messaging.Enums;

namespace Push.Client
{
	public interface ITopicMessageManager<T> : ITopicStatusManager where T : MessageBase<T>
	{
		IEnumerable<T> TopicMessages { get; }
		ITopicMessageManager<T> AddTopicMessage(T topicMessage, long marketId);
	}

	internal class TopicMessageManager<T> : ITopicMessageManager<T> where T : MessageBase<T>
	{
		private readonly object syncLock = new object();
		private readonly List<T> topicMessages = new List<T>();
		private TopicStatus currentTopicStatus;

		public TopicMessageManager(T topicMessage, long itemId)
		{
			TopicName = topicMessage.TopicName;
			AddTopicMessage(topicMessage, itemId);
		}

		public string TopicName { get; private set; }
		public long ItemId { get; private set; }

		public IEnumerable<T> TopicMessages
		{
			get
			{
				lock (syncLock)
				{
					return topicMessages.ToArray();
				}
			}
		}

		public ITopicMessageManager<T> AddTopicMessage(T topicMessage, long itemId)
		{
			// Overwritten outside the lock on each add, so ItemId reflects the latest call's id.
			ItemId = itemId;
			lock (syncLock)
			{
				topicMessages.Add(topicMessage);
			}
			return this;
		}

		public TopicStatus TopicStatus
		{
			get { return currentTopicStatus; }
		}

		/// <summary>
		/// Plain field write with no lock or validation; the last write wins.
		/// </summary>
		public void SetTopicStatus(TopicStatus topicStatus)
		{
			currentTopicStatus = topicStatus;
		}
	}
}
