// Stand-in for SQL Server, which doesn't run here: speaks as much TDS 7.4 as System.Data.SqlClient
// needs for Push.Director's DbUtil (PRELOGIN without encryption, LOGIN7, SQL batches and the
// sp_executesql RPC) and runs each statement for real on SQLite (Database.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public sealed class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;
        private const byte TabularResult = 0x04;
        private readonly Database database;
        private TcpListener listener;

        public TdsServer(Database database)
        {
            this.database = database;
        }

        /// <summary>
        /// Listens on 127.0.0.1; port 0 takes a free one. Returns the port listened on.
        /// </summary>
        public int Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var tcp = listener.AcceptTcpClient();
                        new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Dispose()
        {
            listener?.Stop();
        }

        private void Serve(TcpClient tcp)
        {
            using (tcp)
            {
                var stream = tcp.GetStream();
                try
                {
                    byte type;
                    byte[] payload;
                    while (ReadMessage(stream, out type, out payload))
                    {
                        // A message of any other type gets no reply, so the client waits. This
                        // includes the transaction manager request (0x0E) that SqlClient sends for
                        // BeginTransaction, which SQL Server answers.
                        switch (type)
                        {
                            case 0x12:
                                Send(stream, PreloginResponse());
                                break;
                            case 0x10:
                                Send(stream, LoginResponse());
                                break;
                            case 0x01:
                                Send(stream, Execute(SkipAllHeaders(payload, out var offset) ? Encoding.Unicode.GetString(payload, offset, payload.Length - offset) : "", null, false));
                                break;
                            case 0x03:
                                Send(stream, Rpc(payload));
                                break;
                            case 0x06:
                                var attention = new Tokens();
                                attention.Done(0x0020, 0, 0, 0xFD);
                                Send(stream, attention.ToArray());
                                break;
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException)
                {
                }
            }
        }

        private static bool ReadMessage(Stream stream, out byte type, out byte[] payload)
        {
            type = 0;
            payload = null;
            var message = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadExactly(stream, header))
                {
                    return false;
                }
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, body))
                {
                    return false;
                }
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    payload = message.ToArray();
                    return true;
                }
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            var read = 0;
            while (read < buffer.Length)
            {
                var n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] data)
        {
            byte packetId = 1;
            var offset = 0;
            do
            {
                var length = Math.Min(PacketSize - 8, data.Length - offset);
                var last = offset + length == data.Length;
                var packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                // Every packet carries SPID 51 in its header, the same for each connection, where
                // SQL Server gives each session its own.
                packet[5] = 0x33;
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < data.Length);
            stream.Flush();
        }

        /// <summary>
        /// VERSION, ENCRYPTION (not supported), INSTOPT, THREADID and MARS (off).
        /// </summary>
        private static byte[] PreloginResponse()
        {
            var options = new[]
            {
                new KeyValuePair<byte, byte[]>(0x00, new byte[] { 16, 0, 0, 0, 0, 0 }),
                new KeyValuePair<byte, byte[]>(0x01, new byte[] { 0x02 }),
                new KeyValuePair<byte, byte[]>(0x02, new byte[] { 0x00 }),
                new KeyValuePair<byte, byte[]>(0x03, new byte[0]),
                new KeyValuePair<byte, byte[]>(0x04, new byte[] { 0x00 }),
            };
            var data = new MemoryStream();
            var offset = options.Length * 5 + 1;
            foreach (var option in options)
            {
                data.Write(new[] { option.Key, (byte)(offset >> 8), (byte)offset, (byte)(option.Value.Length >> 8), (byte)option.Value.Length }, 0, 5);
                offset += option.Value.Length;
            }
            data.WriteByte(0xFF);
            foreach (var option in options)
            {
                data.Write(option.Value, 0, option.Value.Length);
            }
            return data.ToArray();
        }

        /// <summary>
        /// Any login is accepted: LOGINACK for TDS 7.4, the database, collation and packet size.
        /// </summary>
        private static byte[] LoginResponse()
        {
            var tokens = new Tokens();
            // The database is reported as master whatever LOGIN7 asked for, where SQL Server
            // switches to the requested one; here every statement runs on the one Database this
            // server was given.
            tokens.EnvChange(1, Tokens.BVarChar("master"), Tokens.BVarChar("master"));
            tokens.EnvChange(7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
            tokens.EnvChange(4, Tokens.BVarChar(PacketSize.ToString()), Tokens.BVarChar(PacketSize.ToString()));
            var ack = new MemoryStream();
            ack.WriteByte(1);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
            var name = Tokens.BVarChar("SqlServer stand-in");
            ack.Write(name, 0, name.Length);
            ack.Write(new byte[] { 16, 0, 0, 0 }, 0, 4);
            tokens.Token(0xAD, ack.ToArray());
            tokens.Done(0, 0, 0, 0xFD);
            return tokens.ToArray();
        }

        private static bool SkipAllHeaders(byte[] payload, out int offset)
        {
            offset = BitConverter.ToInt32(payload, 0);
            return offset <= payload.Length;
        }

        /// <summary>
        /// sp_executesql: the statement, the parameter declarations, then the parameters by name.
        /// </summary>
        private byte[] Rpc(byte[] payload)
        {
            SkipAllHeaders(payload, out var offset);
            var reader = new BinaryReader(new MemoryStream(payload, offset, payload.Length - offset), Encoding.Unicode);
            var nameLength = reader.ReadUInt16();
            var procedure = nameLength == 0xFFFF ? "#" + reader.ReadUInt16() : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            reader.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            try
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                    reader.ReadByte();
                    values.Add(new KeyValuePair<string, object>(name, Parameters.Read(reader)));
                }
            }
            catch (NotSupportedException e)
            {
                return Error(e.Message, true);
            }
            if (procedure != "#10" && procedure.ToLowerInvariant() != "sp_executesql")
            {
                return Error("Only sp_executesql is served, not " + procedure, true);
            }
            return Execute((string)values[0].Value, values.Skip(2).ToList(), true);
        }

        private byte[] Execute(string sql, List<KeyValuePair<string, object>> parameters, bool rpc)
        {
            Database.Result result;
            try
            {
                result = database.Execute(sql, parameters);
            }
            catch (Exception e)
            {
                return Error(e.Message, rpc);
            }
            var tokens = new Tokens();
            var doneToken = rpc ? (byte)0xFF : (byte)0xFD;
            if (result.Columns != null)
            {
                tokens.Rows(result);
                tokens.Done(0x10, 0xC1, result.Rows.Count, doneToken);
            }
            else
            {
                // Every non-query is reported as command 0xC3 (INSERT) whatever the statement was,
                // where SQL Server names UPDATE or DELETE as such.
                tokens.Done(0x10, 0xC3, result.RecordsAffected, doneToken);
            }
            if (rpc)
            {
                tokens.ReturnStatus(0);
                tokens.Done(0, 0xE0, 0, 0xFE);
            }
            return tokens.ToArray();
        }

        /// <summary>
        /// An ERROR token of severity 16, so SqlClient raises SqlException.
        /// </summary>
        private static byte[] Error(string message, bool rpc)
        {
            var tokens = new Tokens();
            // Every failure comes back as error 50000, so SqlException.Number is never the code
            // SQL Server would give for the cause, such as 2627 for a duplicate key.
            tokens.Error(50000, 16, message);
            tokens.Done(0x02, 0, 0, rpc ? (byte)0xFE : (byte)0xFD);
            return tokens.ToArray();
        }
    }
}
