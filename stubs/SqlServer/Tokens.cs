// Stand-in for SQL Server: the TDS tokens it answers with (little-endian, strings in UCS-2).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServer
{
    internal sealed class Tokens
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly MemoryStream data = new MemoryStream();
        private readonly BinaryWriter writer;

        public Tokens()
        {
            writer = new BinaryWriter(data, Encoding.Unicode);
        }

        public byte[] ToArray()
        {
            writer.Flush();
            return data.ToArray();
        }

        public static byte[] BVarChar(string text)
        {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        /// <summary>
        /// A token whose body follows a 16-bit length.
        /// </summary>
        public void Token(byte type, byte[] body)
        {
            writer.Write(type);
            writer.Write((ushort)body.Length);
            writer.Write(body);
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Token(0xE3, new[] { type }.Concat(newValue).Concat(oldValue).ToArray());
        }

        /// <summary>
        /// DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).
        /// </summary>
        public void Done(ushort status, ushort command, long count, byte token)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write(command);
            writer.Write(count);
        }

        public void ReturnStatus(int value)
        {
            writer.Write((byte)0x79);
            writer.Write(value);
        }

        public void Error(int number, byte severity, string message)
        {
            var body = new MemoryStream();
            var bodyWriter = new BinaryWriter(body, Encoding.Unicode);
            bodyWriter.Write(number);
            bodyWriter.Write((byte)1);
            bodyWriter.Write(severity);
            bodyWriter.Write((ushort)message.Length);
            bodyWriter.Write(Encoding.Unicode.GetBytes(message));
            bodyWriter.Write(BVarChar("SqlServer stand-in"));
            bodyWriter.Write(BVarChar(""));
            bodyWriter.Write(1);
            bodyWriter.Flush();
            Token(0xAA, body.ToArray());
        }

        /// <summary>
        /// COLMETADATA, then a ROW token for each row.
        /// </summary>
        public void Rows(Database.Result result)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)result.Columns.Count);
            foreach (var column in result.Columns)
            {
                writer.Write(0);
                // Every column is flagged nullable, where SQL Server sends each column's own
                // nullability.
                writer.Write((ushort)0x0001);
                switch (column.Type)
                {
                    case ColumnType.Int:
                    case ColumnType.BigInt:
                        writer.Write((byte)0x26);
                        writer.Write((byte)(column.Type == ColumnType.Int ? 4 : 8));
                        break;
                    case ColumnType.Float:
                        writer.Write((byte)0x6D);
                        writer.Write((byte)8);
                        break;
                    case ColumnType.NVarChar:
                        writer.Write((byte)0xE7);
                        writer.Write((ushort)8000);
                        writer.Write(Collation);
                        break;
                    case ColumnType.VarBinary:
                        writer.Write((byte)0xA5);
                        writer.Write((ushort)8000);
                        break;
                }
                writer.Write(BVarChar(column.Name));
            }
            foreach (var row in result.Rows)
            {
                writer.Write((byte)0xD1);
                for (var i = 0; i < row.Length; i++)
                {
                    Value(result.Columns[i].Type, row[i]);
                }
            }
        }

        private void Value(ColumnType type, object value)
        {
            var isNull = value == null || value is DBNull;
            switch (type)
            {
                case ColumnType.Int:
                    writer.Write((byte)(isNull ? 0 : 4));
                    if (!isNull) writer.Write(Convert.ToInt32(value));
                    break;
                case ColumnType.BigInt:
                    writer.Write((byte)(isNull ? 0 : 8));
                    if (!isNull) writer.Write(Convert.ToInt64(value));
                    break;
                case ColumnType.Float:
                    writer.Write((byte)(isNull ? 0 : 8));
                    if (!isNull) writer.Write(Convert.ToDouble(value));
                    break;
                case ColumnType.NVarChar:
                case ColumnType.VarBinary:
                    if (isNull)
                    {
                        writer.Write((ushort)0xFFFF);
                        break;
                    }
                    var bytes = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    // Longer text or binary is cut to 8000 bytes without any error. SQL Server
                    // would instead send a max-typed column in PLP chunks and keep the whole
                    // value.
                    bytes = bytes.Take(8000).ToArray();
                    writer.Write((ushort)bytes.Length);
                    writer.Write(bytes);
                    break;
            }
        }
    }
}
