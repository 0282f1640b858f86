/*
 * Indexes topic message managers by topic name, with one concurrent dictionary per message type,
 * and finds them by name or by market or selection id. Each AddTopicMessage overload creates or
 * extends the manager for its topic, then looks up a status manager by that same name and marks it
 * Uncached. Name lookups read a dictionary directly; id lookups scan all managers of one type. No
 * method removes entries, so managers stay for the life of this object.
 */
using System.Collections.Concurrent;
using System.Linq;
using Push.Client.Messaging.ServerMessages.TopicMessages;

namespace Push.Client
{
	public class TopicManager
	{
		/// <summary>
		/// Keys are topic names compared as ordinal, case-sensitive strings; values are managers
		/// that accumulate every message received on that topic.
		/// </summary>
		private readonly ConcurrentDictionary<string, ITopicMessageManager<Language3>> language3 = new ConcurrentDictionary<string, ITopicMessageManager<Language3>>();
		private readonly ConcurrentDictionary<string, ITopicMessageManager<Language5>> language5 = new ConcurrentDictionary<string, ITopicMessageManager<Language5>>();
		private readonly ConcurrentDictionary<string, ITopicMessageManager<Language6>> language6 = new ConcurrentDictionary<string, ITopicMessageManager<Language6>>();
		private readonly ConcurrentDictionary<string, ITopicMessageManager<Language7>> language7 = new ConcurrentDictionary<string, ITopicMessageManager<Language7>>();
		private readonly ConcurrentDictionary<string, ITopicMessageManager<Market1>> market1 = new ConcurrentDictionary<string, ITopicMessageManager<Market1>>();
		private readonly ConcurrentDictionary<string, ITopicMessageManager<MExchangeInfo>> mExchangeInfo = new ConcurrentDictionary<string, ITopicMessageManager<MExchangeInfo>>();
		private readonly ConcurrentDictionary<string, ITopicMessageManager<Selection1>> selection1 = new ConcurrentDictionary<string, ITopicMessageManager<Selection1>>();
		private readonly ConcurrentDictionary<string, ITopicMessageManager<SExchangeInfo>> sExchangeInfo = new ConcurrentDictionary<string, ITopicMessageManager<SExchangeInfo>>();

		/// <summary>
		/// On the first message for a topic the add factory builds a manager, whose constructor
		/// stores the message; later messages go through the update lambda, which appends and
		/// returns the same manager, so the entry is unchanged. For example, two Language3 messages
		/// on topic T with MarketId 7 leave one manager holding both, with ItemId 7.
		/// </summary>
		public void AddTopicMessage(Language3 message)
		{
			language3.AddOrUpdate(message.TopicName, s => new TopicMessageManager<Language3>(message, message.MarketId), (s, tmm) => tmm.AddTopicMessage(message, message.MarketId));
			// Runs after AddOrUpdate so a manager for this name already exists; status is reset to
			// Uncached on every add, new topic or not.
			StatusManager(message.TopicName).SetTopicStatus(PushTechnology.DiffusionCore.Messaging.Enums.TopicStatus.Uncached);
		}

		/// <summary>
		/// Language5, Language6, Selection1 and SExchangeInfo managers take SelectionId as their
		/// item id; Language3, Language7, Market1 and MExchangeInfo take MarketId.
		/// </summary>
		public void AddTopicMessage(Language5 message)
		{
			language5.AddOrUpdate(message.TopicName, s => new TopicMessageManager<Language5>(message, message.SelectionId), (s, tmm) => tmm.AddTopicMessage(message, message.SelectionId));
			StatusManager(message.TopicName).SetTopicStatus(PushTechnology.DiffusionCore.Messaging.Enums.TopicStatus.Uncached);
		}

		public void AddTopicMessage(Language6 message)
		{
			language6.AddOrUpdate(message.TopicName, s => new TopicMessageManager<Language6>(message, message.SelectionId), (s, tmm) => tmm.AddTopicMessage(message, message.SelectionId));
			StatusManager(message.TopicName).SetTopicStatus(PushTechnology.DiffusionCore.Messaging.Enums.TopicStatus.Uncached);
		}

		public void AddTopicMessage(Language7 message)
		{
			language7.AddOrUpdate(message.TopicName, s => new TopicMessageManager<Language7>(message, message.MarketId), (s, tmm) => tmm.AddTopicMessage(message, message.MarketId));
			StatusManager(message.TopicName).SetTopicStatus(PushTechnology.DiffusionCore.Messaging.Enums.TopicStatus.Uncached);
		}

		public void AddTopicMessage(Market1 message)
		{
			market1.AddOrUpdate(message.TopicName, s => new TopicMessageManager<Market1>(message, message.MarketId), (s, tmm) => tmm.AddTopicMessage(message, message.MarketId));
			StatusManager(message.TopicName).SetTopicStatus(PushTechnology.DiffusionCore.Messaging.Enums.TopicStatus.Uncached);
		}

		public void AddTopicMessage(MExchangeInfo message)
		{
			mExchangeInfo.AddOrUpdate(message.TopicName, s => new TopicMessageManager<MExchangeInfo>(message, message.MarketId), (s, tmm) => tmm.AddTopicMessage(message, message.MarketId));
			StatusManager(message.TopicName).SetTopicStatus(PushTechnology.DiffusionCore.Messaging.Enums.TopicStatus.Uncached);
		}

		public void AddTopicMessage(Selection1 message)
		{
			selection1.AddOrUpdate(message.TopicName, s => new TopicMessageManager<Selection1>(message, message.SelectionId), (s, tmm) => tmm.AddTopicMessage(message, message.SelectionId));
			StatusManager(message.TopicName).SetTopicStatus(PushTechnology.DiffusionCore.Messaging.Enums.TopicStatus.Uncached);
		}

		public void AddTopicMessage(SExchangeInfo message)
		{
			sExchangeInfo.AddOrUpdate(message.TopicName, s => new TopicMessageManager<SExchangeInfo>(message, message.SelectionId), (s, tmm) => tmm.AddTopicMessage(message, message.SelectionId));
			// SExchangeInfo is searched last by StatusManager, so if the same topic name exists in
			// another dictionary, that manager receives this status rather than the one just
			// updated.
			StatusManager(message.TopicName).SetTopicStatus(PushTechnology.DiffusionCore.Messaging.Enums.TopicStatus.Uncached);
		}

		/// <summary>
		/// Tries the eight dictionaries in a fixed order and returns the first manager found; a
		/// name present in several types resolves to the earliest. When none holds the name, every
		/// check fails and null is returned.
		/// </summary>
		public ITopicStatusManager StatusManager(string topicName)
		{
			ITopicStatusManager manager = null;

			manager = Language3(topicName);
			if (manager != null) return manager;
			manager = Language5(topicName);
			if (manager != null) return manager;
			manager = Language6(topicName);
			if (manager != null) return manager;
			manager = Language7(topicName);
			if (manager != null) return manager;
			manager = Market1(topicName);
			if (manager != null) return manager;
			manager = MExchangeInfo(topicName);
			if (manager != null) return manager;
			manager = Selection1(topicName);
			if (manager != null) return manager;
			manager = SExchangeInfo(topicName);
			if (manager != null) return manager;

			return manager;
		}

		public ITopicMessageManager<Language3> Language3(string topicName)
		{
			// ContainsKey guards the indexer, which would throw KeyNotFoundException for an absent
			// name, so an unknown topic yields null; a null topicName makes ContainsKey throw
			// ArgumentNullException.
			if (!language3.ContainsKey(topicName)) return null;
			return language3[topicName];
		}

		public ITopicMessageManager<Language5> Language5(string topicName)
		{
			if (!language5.ContainsKey(topicName)) return null;
			return language5[topicName];
		}

		public ITopicMessageManager<Language6> Language6(string topicName)
		{
			if (!language6.ContainsKey(topicName)) return null;
			return language6[topicName];
		}

		public ITopicMessageManager<Language7> Language7(string topicName)
		{
			if (!language7.ContainsKey(topicName)) return null;
			return language7[topicName];
		}

		public ITopicMessageManager<Market1> Market1(string topicName)
		{
			if (!market1.ContainsKey(topicName)) return null;
			return market1[topicName];
		}

		public ITopicMessageManager<MExchangeInfo> MExchangeInfo(string topicName)
		{
			if (!mExchangeInfo.ContainsKey(topicName)) return null;
			return mExchangeInfo[topicName];
		}

		public ITopicMessageManager<Selection1> Selection1(string topicName)
		{
			if (!selection1.ContainsKey(topicName)) return null;
			return selection1[topicName];
		}

		public ITopicMessageManager<SExchangeInfo> SExchangeInfo(string topicName)
		{
			if (!sExchangeInfo.ContainsKey(topicName)) return null;
			return sExchangeInfo[topicName];
		}

		/// <summary>
		/// Scans every Language3 manager by ItemId, which holds the id from that topic's most
		/// recent message; SingleOrDefault returns null when none matches and throws
		/// InvalidOperationException when two topics share the id.
		/// </summary>
		public ITopicMessageManager<Language3> Language3(long marketId)
		{
			return language3.Values.SingleOrDefault(d => d.ItemId == marketId);
		}

		/// <summary>
		/// Compares SelectionId as stored by the Language5 overload of AddTopicMessage; the other
		/// long overloads work the same way on their own dictionary.
		/// </summary>
		public ITopicMessageManager<Language5> Language5(long selectionId)
		{
			return language5.Values.SingleOrDefault(d => d.ItemId == selectionId);
		}

		public ITopicMessageManager<Language6> Language6(long selectionId)
		{
			return language6.Values.SingleOrDefault(d => d.ItemId == selectionId);
		}

		public ITopicMessageManager<Language7> Language7(long marketId)
		{
			return language7.Values.SingleOrDefault(d => d.ItemId == marketId);
		}

		public ITopicMessageManager<Market1> Market1(long marketId)
		{
			return market1.Values.SingleOrDefault(d => d.ItemId == marketId);
		}

		public ITopicMessageManager<MExchangeInfo> MExchangeInfo(long marketId)
		{
			return mExchangeInfo.Values.SingleOrDefault(d => d.ItemId == marketId);
		}

		public ITopicMessageManager<Selection1> Selection1(long selectionId)
		{
			return selection1.Values.SingleOrDefault(d => d.ItemId == selectionId);
		}

		public ITopicMessageManager<SExchangeInfo> SExchangeInfo(long selectionId)
		{
			return sExchangeInfo.Values.SingleOrDefault(d => d.ItemId == selectionId);
		}
	}
}
