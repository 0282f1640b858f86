// Stand-in for Push Technology's Diffusion .NET client (not served by any registry): the plain
// frame format that this stand-in and the stand-in push server (stubs/PushServer) share.
using System.IO;
using System.Linq;
using System.Text;
using PushTechnology.DiffusionCore.Messaging;
using PushTechnology.DiffusionCore.Messaging.Enums;
using PushTechnology.DiffusionCore.Messaging.Topic;

namespace PushTechnology.DiffusionExternalClient.Network
{
    public enum FrameKind : byte
    {
        /// <summary>Client to server: the credentials' user name (the broker id).</summary>
        Credentials = (byte)'C',
        /// <summary>Server to client: accepted, with the client id assigned.</summary>
        Accepted = (byte)'A',
        /// <summary>Server to client: credentials refused.</summary>
        Rejected = (byte)'R',
        /// <summary>Either way: one topic message.</summary>
        Message = (byte)'M',
        /// <summary>Server to client: a topic's status changed.</summary>
        TopicStatus = (byte)'S'
    }

    /// <summary>
    /// A frame is its kind byte, then its fields: strings are a presence byte and a length-prefixed
    /// UTF-8 text, counts are 32-bit little-endian integers.
    /// </summary>
    public sealed class Frame
    {
        public FrameKind Kind { get; set; }
        public string Text { get; set; }
        public ITopicMessage Message { get; set; }
        public TopicStatus Status { get; set; }

        public void WriteTo(Stream stream)
        {
            var buffer = new MemoryStream();
            using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
            {
                writer.Write((byte)Kind);
                switch (Kind)
                {
                    case FrameKind.Credentials:
                    case FrameKind.Accepted:
                        WriteText(writer, Text);
                        break;
                    case FrameKind.TopicStatus:
                        WriteText(writer, Text);
                        writer.Write((int)Status);
                        break;
                    case FrameKind.Message:
                        WriteText(writer, Message.TopicName);
                        writer.Write(Message.IsTopicLoad);
                        var headers = Message.GetHeaders();
                        writer.Write(headers.Count);
                        headers.ToList().ForEach(h => WriteText(writer, h));
                        var records = new System.Collections.Generic.List<Record>();
                        Message.Rewind();
                        while (Message.HasRemaining)
                        {
                            records.Add(Message.NextRecord());
                        }
                        Message.Rewind();
                        writer.Write(records.Count);
                        foreach (var record in records)
                        {
                            var fields = record.GetFields();
                            writer.Write(fields.Count);
                            fields.ToList().ForEach(f => WriteText(writer, f));
                        }
                        break;
                }
            }
            buffer.WriteTo(stream);
            stream.Flush();
        }

        /// <summary>
        /// Returns null when the stream ends before a frame starts.
        /// </summary>
        public static Frame ReadFrom(BinaryReader reader)
        {
            int kind;
            try
            {
                kind = reader.ReadByte();
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            var frame = new Frame { Kind = (FrameKind)kind };
            switch (frame.Kind)
            {
                case FrameKind.Credentials:
                case FrameKind.Accepted:
                    frame.Text = ReadText(reader);
                    break;
                case FrameKind.TopicStatus:
                    frame.Text = ReadText(reader);
                    frame.Status = (TopicStatus)reader.ReadInt32();
                    break;
                case FrameKind.Message:
                    var message = new TopicMessage(ReadText(reader), reader.ReadBoolean());
                    message.SetHeaders(Enumerable.Range(0, reader.ReadInt32()).Select(i => ReadText(reader)).ToArray());
                    var recordCount = reader.ReadInt32();
                    for (var r = 0; r < recordCount; r++)
                    {
                        message.PutRecord(new Record(Enumerable.Range(0, reader.ReadInt32()).Select(i => ReadText(reader)).ToArray()));
                    }
                    frame.Message = message;
                    break;
                case FrameKind.Rejected:
                    break;
                default:
                    throw new InvalidDataException("Unknown frame kind " + kind);
            }
            return frame;
        }

        private static void WriteText(BinaryWriter writer, string text)
        {
            writer.Write(text != null);
            if (text != null)
            {
                writer.Write(text);
            }
        }

        private static string ReadText(BinaryReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }
    }
}
