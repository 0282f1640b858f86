// Stand-in for SQL Server: reads an RPC parameter's TYPE_INFO and value, for the types SqlClient
// sends for strings, integers, floating point, bits, decimals, binary and datetimes.
using System;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServer
{
    internal static class Parameters
    {
        public static object Read(BinaryReader reader)
        {
            var type = reader.ReadByte();
            switch (type)
            {
                case 0xE7:
                case 0xEF:
                case 0xA7:
                case 0xAF:
                {
                    var max = reader.ReadUInt16();
                    // The five collation bytes are skipped, so single-byte strings are always read
                    // as Latin-1, where SQL Server decodes them by the collation's code page.
                    reader.ReadBytes(5);
                    var bytes = max == 0xFFFF ? ReadPlp(reader) : ReadShortLength(reader);
                    if (bytes == null) return null;
                    return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
                case 0xA5:
                {
                    var max = reader.ReadUInt16();
                    return max == 0xFFFF ? ReadPlp(reader) : ReadShortLength(reader);
                }
                case 0x26:
                {
                    reader.ReadByte();
                    switch (reader.ReadByte())
                    {
                        case 0: return null;
                        case 1: return (long)reader.ReadByte();
                        case 2: return (long)reader.ReadInt16();
                        case 4: return (long)reader.ReadInt32();
                        default: return reader.ReadInt64();
                    }
                }
                case 0x6D:
                {
                    reader.ReadByte();
                    switch (reader.ReadByte())
                    {
                        case 0: return null;
                        case 4: return (double)reader.ReadSingle();
                        default: return reader.ReadDouble();
                    }
                }
                case 0x68:
                {
                    reader.ReadByte();
                    return reader.ReadByte() == 0 ? null : (object)(reader.ReadByte() != 0);
                }
                case 0x6A:
                case 0x6C:
                {
                    reader.ReadByte();
                    reader.ReadByte();
                    var scale = reader.ReadByte();
                    var length = reader.ReadByte();
                    if (length == 0) return null;
                    var positive = reader.ReadByte() == 1;
                    var magnitude = new BigInteger(reader.ReadBytes(length - 1), true);
                    var value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                    return positive ? value : -value;
                }
                case 0x6F:
                {
                    reader.ReadByte();
                    switch (reader.ReadByte())
                    {
                        case 0: return null;
                        case 4: return new DateTime(1900, 1, 1).AddDays(reader.ReadUInt16()).AddMinutes(reader.ReadUInt16());
                        default: return new DateTime(1900, 1, 1).AddDays(reader.ReadInt32()).AddMilliseconds(reader.ReadUInt32() * 10 / 3.0);
                    }
                }
                default:
                    // Any other type, such as uniqueidentifier, date or datetime2, throws here,
                    // where SQL Server accepts it.
                    throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} is not served", type));
            }
        }

        private static byte[] ReadShortLength(BinaryReader reader)
        {
            var length = reader.ReadUInt16();
            return length == 0xFFFF ? null : reader.ReadBytes(length);
        }

        /// <summary>
        /// Partially length-prefixed: total length (all ones for null), then chunks up to a
        /// zero-length one.
        /// </summary>
        private static byte[] ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue) return null;
            var value = new MemoryStream();
            uint chunk;
            while ((chunk = reader.ReadUInt32()) != 0)
            {
                value.Write(reader.ReadBytes((int)chunk), 0, (int)chunk);
            }
            return value.ToArray();
        }
    }
}
