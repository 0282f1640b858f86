// Stand-in for Push Technology's Diffusion .NET client (not served by any registry): the message
// types that Push.Client builds and reads. Only the members its callers use.
using System;
using System.Collections.Generic;
using System.Linq;
using PushTechnology.DiffusionCore.Messaging.Topic;

namespace PushTechnology.DiffusionCore.Messaging
{
    /// <summary>
    /// One record of a topic message: an ordered list of text fields, any of which may be null.
    /// </summary>
    public sealed class Record
    {
        private readonly List<string> fields;

        public Record(params string[] fields)
        {
            this.fields = new List<string>(fields);
        }

        public string GetField(int index)
        {
            return fields[index];
        }

        public IList<string> GetFields()
        {
            return fields.AsReadOnly();
        }

        public override string ToString()
        {
            return string.Join(",", fields.Select(f => f ?? "<null>"));
        }
    }

    public static class MessageFactory
    {
        /// <summary>
        /// A message that updates a topic; the capacity is only a size hint.
        /// </summary>
        public static ITopicMessage CreateDeltaMessage(string topicName, int capacity)
        {
            return new TopicMessage(topicName, false);
        }
    }
}

namespace PushTechnology.DiffusionCore.Messaging.Topic
{
    public interface ITopicMessage
    {
        string TopicName { get; }
        bool IsTopicLoad { get; }
        IList<string> GetHeaders();
        void SetHeaders(params string[] headers);
        void PutRecord(Record record);
        void PutRecords(params Record[] records);
        Record NextRecord();
        bool HasRemaining { get; }
        void Rewind();
    }

    /// <summary>
    /// Headers and records with a read position: NextRecord reads on, Rewind goes back to the
    /// first record.
    /// </summary>
    public sealed class TopicMessage : ITopicMessage
    {
        private readonly List<string> headers = new List<string>();
        private readonly List<Record> records = new List<Record>();
        private int position;

        public TopicMessage(string topicName, bool isTopicLoad)
        {
            TopicName = topicName;
            IsTopicLoad = isTopicLoad;
        }

        public string TopicName { get; private set; }
        public bool IsTopicLoad { get; private set; }

        public IList<string> GetHeaders()
        {
            return headers.AsReadOnly();
        }

        public void SetHeaders(params string[] values)
        {
            headers.Clear();
            headers.AddRange(values);
        }

        public void PutRecord(Record record)
        {
            records.Add(record);
        }

        public void PutRecords(params Record[] values)
        {
            records.AddRange(values);
        }

        public Record NextRecord()
        {
            if (!HasRemaining)
            {
                throw new InvalidOperationException("No record remains in the message for " + TopicName);
            }
            return records[position++];
        }

        public bool HasRemaining
        {
            get { return position < records.Count; }
        }

        public void Rewind()
        {
            position = 0;
        }

        public override string ToString()
        {
            return string.Format("Topic: {0} Load: {1} Headers: [{2}] Records: [{3}]", TopicName, IsTopicLoad,
                string.Join(",", headers), string.Join("] [", records));
        }
    }

    public interface IMessageSource
    {
    }

    /// <summary>
    /// Returning true tells the client the message was consumed, so later listeners don't get it.
    /// </summary>
    public interface ITopicListener
    {
        bool HandleTopicMessage(IMessageSource source, ITopicMessage message);
    }
}

namespace PushTechnology.DiffusionCore.Messaging.Enums
{
    public enum TopicStatus
    {
        Uncached,
        Removed
    }
}

namespace PushTechnology.DiffusionCore.Messaging.Ack
{
    using PushTechnology.DiffusionCore.Messaging.Topic;

    public interface IServerAckListener
    {
        void MessageAcknowledged(ITopicMessage message);
        void MessageNotAcknowledged(ITopicMessage message);
    }
}
