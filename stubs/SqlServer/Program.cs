// STAND-IN for SQL Server, for the tests and the example only; not a database server.
// It listens on a loopback port and speaks the part of the TDS protocol that System.Data.SqlClient
// uses (pre-login without encryption, login without checks, SQL batches, sp_executesql calls with
// int and nvarchar parameters, result sets of nvarchar columns, errors). Each statement runs on an
// in-memory SQLite database, after the T-SQL table hint (NOLOCK) is removed.
// Usage: dotnet run --project stubs/SqlServer -- <port> <script.sql>...   (the scripts run first)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        readonly object dbLock = new object();
        readonly TcpListener listener;

        public static void Main(string[] args)
        {
            new TdsServer(int.Parse(args[0]), args.Skip(1));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public TdsServer(int port, IEnumerable<string> scripts)
        {
            db.Open();
            foreach (string script in scripts)
                using (SqliteCommand command = new SqliteCommand(File.ReadAllText(script), db))
                    command.ExecuteNonQuery();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Task.Run(() => Serve(client));
                }
            });
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte[] message = ReadMessage(stream, out byte type);
                        byte[] reply;
                        // Any other message type, an attention included, gets a bare DONE here,
                        // while SQL Server answers an attention with a DONE that carries the
                        // attention bit.
                        if (type == 0x12)
                            reply = PreLogin();
                        else if (type == 0x10)
                            reply = Login();
                        else if (type == 0x01)
                            reply = Run(Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), new List<SqliteParameter>());
                        else if (type == 0x03)
                            reply = Rpc(message);
                        else
                            reply = Done(0x00, 0, 0);
                        Send(stream, reply);
                    }
                }
                catch (EndOfStreamException) { }
                catch (IOException) { }
            }
        }

        /// <summary>The payload of one client message, gathered over its packets.</summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            while (true)
            {
                stream.ReadExactly(header);
                type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(payload);
                body.Write(payload);
                if ((header[1] & 0x01) != 0)
                    return body.ToArray();
            }
        }

        static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int chunk = Math.Min(4096 - 8, data.Length - offset);
                byte[] packet = new byte[chunk + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + chunk == data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((chunk + 8) >> 8);
                packet[3] = (byte)(chunk + 8);
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, chunk);
                stream.Write(packet);
                offset += chunk;
            } while (offset < data.Length);
        }

        static int HeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        static byte[] PreLogin()
        {
            // VERSION at offset 11 (6 bytes), ENCRYPTION at offset 17 (1 byte: 0x02, not supported).
            return new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 };
        }

        /// <summary>
        /// The login reply holds only the collation change and the login acknowledgement, while SQL
        /// Server also reports the database, the language and the packet size.
        /// </summary>
        static byte[] Login()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write((byte)0xE3);
            w.Write((ushort)8);
            w.Write((byte)0x07);
            w.Write((byte)0x05);
            w.Write(Collation);
            w.Write((byte)0x00);
            byte[] name = Encoding.Unicode.GetBytes("stand-in");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            w.Write((byte)0x01);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write((byte)(name.Length / 2));
            w.Write(name);
            w.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            w.Write(Done(0x00, 0, 0));
            return ms.ToArray();
        }

        static byte[] Done(ushort status, ushort command, long rows)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
            return ms.ToArray();
        }

        /// <summary>An sp_executesql call: the SQL text, the declarations, then one value a parameter.</summary>
        byte[] Rpc(byte[] message)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(message));
            r.ReadBytes(HeadersLength(message));
            // Only a procedure given by number is served, and that number is read but never
            // checked, so any numbered procedure runs as sp_executesql here, while SQL Server runs
            // the procedure that was asked for.
            if (r.ReadUInt16() == 0xFFFF)
                r.ReadUInt16();
            else
                return Error("Only sp_executesql is served.");
            r.ReadUInt16();
            List<object> values = new List<object>();
            List<string> names = new List<string>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                names.Add(Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)));
                r.ReadByte();
                byte type = r.ReadByte();
                if (type == 0x26)
                {
                    r.ReadByte();
                    byte[] bytes = r.ReadBytes(r.ReadByte());
                    values.Add(bytes.Length == 0 ? null : bytes.Select((b, i) => (long)b << (8 * i)).Sum());
                }
                else if (type == 0xE7)
                {
                    ushort maxLength = r.ReadUInt16();
                    r.ReadBytes(5);
                    values.Add(maxLength == 0xFFFF ? ReadPlp(r) : ReadText(r, r.ReadUInt16(), 0xFFFF));
                }
                else if (type == 0x63)
                {
                    r.ReadInt32();
                    r.ReadBytes(5);
                    values.Add(ReadText(r, r.ReadInt32(), -1));
                }
                else
                    return Error("Parameter type 0x" + type.ToString("X2") + " is not served.");
            }
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            for (int i = 2; i < values.Count; i++)
                parameters.Add(new SqliteParameter(names[i], values[i] ?? DBNull.Value));
            return Run((string)values[0], parameters);
        }

        static string ReadText(BinaryReader r, int length, int nullLength)
        {
            return length == nullLength ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
        }

        static string ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            MemoryStream text = new MemoryStream();
            for (int chunk = r.ReadInt32(); chunk != 0; chunk = r.ReadInt32())
                text.Write(r.ReadBytes(chunk));
            return Encoding.Unicode.GetString(text.ToArray());
        }

        /// <summary>Runs sql on SQLite; every result set goes back with nvarchar columns.</summary>
        byte[] Run(string sql, List<SqliteParameter> parameters)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            try
            {
                lock (dbLock)
                    using (SqliteCommand command = new SqliteCommand(Regex.Replace(sql, @"\(\s*NOLOCK\s*\)", " ", RegexOptions.IgnoreCase), db))
                    {
                        command.Parameters.AddRange(parameters);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            do
                            {
                                // A statement without a result set writes no DONE with a row
                                // count, so the client sees no affected rows, where SQL Server
                                // reports them.
                                if (reader.FieldCount == 0)
                                    continue;
                                w.Write((byte)0x81);
                                w.Write((ushort)reader.FieldCount);
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    w.Write(0);
                                    w.Write((ushort)0x0001);
                                    w.Write((byte)0xE7);
                                    w.Write((ushort)8000);
                                    w.Write(Collation);
                                    w.Write((byte)reader.GetName(i).Length);
                                    w.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
                                }
                                long rows = 0;
                                while (reader.Read())
                                {
                                    w.Write((byte)0xD1);
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        if (reader.IsDBNull(i))
                                        {
                                            w.Write((ushort)0xFFFF);
                                            continue;
                                        }
                                        byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                                        w.Write((ushort)value.Length);
                                        w.Write(value);
                                    }
                                    rows++;
                                }
                                w.Write(Done(0x10, 0xC1, rows));
                            } while (reader.NextResult());
                        }
                    }
            }
            catch (SqliteException e)
            {
                return Error(e.Message);
            }
            if (ms.Length == 0)
                w.Write(Done(0x00, 0, 0));
            return ms.ToArray();
        }

        static byte[] Error(string text)
        {
            byte[] message = Encoding.Unicode.GetBytes(text);
            byte[] server = Encoding.Unicode.GetBytes("stand-in");
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + server.Length + 1 + 4));
            // Every error goes back as number 50000, state 1 and severity 16 whatever SQLite said,
            // so SQL Server's own error numbers never appear.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)(message.Length / 2));
            w.Write(message);
            w.Write((byte)(server.Length / 2));
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
            w.Write(Done(0x02, 0, 0));
            return ms.ToArray();
        }
    }
}
