// Stand-in for SQL Server: a small TDS 7.4 server on 127.0.0.1 that System.Data.SqlClient reaches
// unencrypted. It runs each statement that it is sent on SQLite, with the database file attached as
// dbo, so that SQL Server's [bracketed] names and @parameters run unchanged. It serves login, plain
// batches and sp_executesql (int and text parameters), and answers with int, uniqueidentifier and
// text columns, or with an error that leaves the connection usable.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public sealed class SqlServerStandIn : IDisposable
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

        private readonly string databaseFile = Path.Combine(Path.GetTempPath(), $"store-{Guid.NewGuid():N}.db");
        private readonly TcpListener listener;

        /// <summary>
        /// Runs the script on a fresh database, then listens on the port.
        /// </summary>
        public SqlServerStandIn(int port, string script)
        {
            using (SqliteConnection db = Open())
            using (SqliteCommand cmd = new(script, db))
            {
                cmd.ExecuteNonQuery();
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            SqliteConnection.ClearAllPools();
            File.Delete(databaseFile);
        }

        private SqliteConnection Open()
        {
            SqliteConnection db = new("Data Source=:memory:");
            db.Open();
            using SqliteCommand cmd = new("ATTACH DATABASE @file AS dbo", db);
            cmd.Parameters.AddWithValue("@file", databaseFile);
            cmd.ExecuteNonQuery();
            return db;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (SqliteConnection db = Open())
            {
                NetworkStream stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        (byte type, byte[] data) = Receive(stream);
                        byte[] reply;
                        try
                        {
                            reply = type switch
                            {
                                // PRELOGIN: VERSION, and ENCRYPTION 2, not supported.
                                0x12 => [0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2],
                                0x10 => LoginAck(),
                                0x01 => Execute(db, Encoding.Unicode.GetString(data.AsSpan(BitConverter.ToInt32(data))), [], false),
                                0x03 => ExecuteSql(db, data),
                                // Attention: acknowledged; every reply is already whole.
                                0x06 => Tokens(w => Done(w, 0xFD, 0x20, 0, 0)),
                                _ => throw new NotSupportedException($"Packet type 0x{type:X2} is not supported.")
                            };
                        }
                        catch (Exception e) when (type is 0x01 or 0x03)
                        {
                            reply = Error(e.Message, type == 0x03);
                        }
                        Send(stream, reply);
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        /// <summary>
        /// A whole request: its packets' data joined up to the one that ends the message.
        /// </summary>
        private static (byte, byte[]) Receive(Stream stream)
        {
            MemoryStream data = new();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] packet = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(packet);
                data.Write(packet);
            }
            while ((header[1] & 0x01) == 0);
            return (header[0], data.ToArray());
        }

        private static void Send(Stream stream, byte[] reply)
        {
            for (int offset = 0; offset < reply.Length; offset += PacketSize - 8)
            {
                int length = Math.Min(PacketSize - 8, reply.Length - offset);
                bool last = offset + length == reply.Length;
                stream.Write([0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0]);
                stream.Write(reply, offset, length);
            }
        }

        private static byte[] Tokens(Action<BinaryWriter> write)
        {
            MemoryStream buffer = new();
            using (BinaryWriter w = new(buffer))
            {
                write(w);
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// This reply goes out for any login packet without reading it. User, password and database
        /// name are never checked, and every connection sees the one attached file. SQL Server, by
        /// contrast, rejects a bad login and opens the database that the connection string names.
        /// </summary>
        private static byte[] LoginAck()
        {
            return Tokens(w =>
            {
                // ENVCHANGE 7: the collation.
                w.Write((byte)0xE3);
                w.Write((ushort)(3 + Collation.Length));
                w.Write((byte)7);
                w.Write((byte)Collation.Length);
                w.Write(Collation);
                w.Write((byte)0);
                // LOGINACK: SQL interface, TDS 7.4, program name and version.
                const string program = "SQL Server stand-in";
                w.Write((byte)0xAD);
                w.Write((ushort)(10 + 2 * program.Length));
                w.Write([1, 0x74, 0x00, 0x00, 0x04]);
                WriteText(w, program, false);
                w.Write([16, 0, 0, 0]);
                Done(w, 0xFD, 0, 0, 0);
            });
        }

        /// <summary>
        /// An RPC request: sp_executesql, its statement, its declarations, then the parameters.
        /// </summary>
        private static byte[] ExecuteSql(SqliteConnection db, byte[] data)
        {
            BinaryReader r = new(new MemoryStream(data));
            r.BaseStream.Position = r.ReadInt32();
            if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
            {
                throw new NotSupportedException("Only sp_executesql is supported.");
            }
            r.ReadUInt16();
            string sql = null;
            List<SqliteParameter> parameters = [];
            for (int index = 0; r.BaseStream.Position < data.Length; index++)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                r.ReadByte();
                object value;
                switch (r.ReadByte())
                {
                    case 0x26: // INTN
                        r.ReadByte();
                        int size = r.ReadByte();
                        value = size == 0 ? null : size == 4 ? r.ReadInt32() : r.ReadInt64();
                        break;
                    case 0xE7: // NVARCHAR
                        r.ReadUInt16();
                        r.ReadBytes(Collation.Length);
                        ushort length = r.ReadUInt16();
                        value = length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                        break;
                    case 0x63: // NTEXT
                        r.ReadInt32();
                        r.ReadBytes(Collation.Length);
                        int textLength = r.ReadInt32();
                        value = textLength == -1 ? null : Encoding.Unicode.GetString(r.ReadBytes(textLength));
                        break;
                    case byte type:
                        throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported.");
                }
                // The declaration list, the second parameter, is read and then dropped. Each value
                // is bound to SQLite by name with the type it arrived in, whereas SQL Server
                // converts each value to its declared type.
                if (index == 0)
                {
                    sql = (string)value;
                }
                else if (index > 1)
                {
                    parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
                }
            }
            return Execute(db, sql, parameters, true);
        }

        /// <summary>
        /// Each result set as COLMETADATA, ROWs and a DONE (DONEINPROC in an RPC), then a last
        /// DONE (DONEPROC). A column's type comes from its declared type, or for an expression from
        /// its first value: int, uniqueidentifier, otherwise text.
        /// </summary>
        private static byte[] Execute(SqliteConnection db, string sql, List<SqliteParameter> parameters, bool rpc)
        {
            using SqliteCommand cmd = new(sql, db);
            cmd.Parameters.AddRange(parameters);
            using SqliteDataReader reader = cmd.ExecuteReader();
            return Tokens(w =>
            {
                do
                {
                    if (reader.FieldCount == 0)
                    {
                        continue;
                    }
                    bool more = reader.Read();
                    char[] types = new char[reader.FieldCount];
                    w.Write((byte)0x81);
                    w.Write((ushort)types.Length);
                    for (int i = 0; i < types.Length; i++)
                    {
                        string type = reader.GetDataTypeName(i).ToLowerInvariant();
                        types[i] = type.StartsWith("int") ? 'i' : type == "uniqueidentifier" ? 'g' : 's';
                        w.Write(0u);
                        w.Write((ushort)0x0001);
                        if (types[i] == 's')
                        {
                            w.Write((byte)0xE7);
                            w.Write((ushort)8000);
                            w.Write(Collation);
                        }
                        else
                        {
                            w.Write([types[i] == 'i' ? (byte)0x26 : (byte)0x24, types[i] == 'i' ? (byte)4 : (byte)16]);
                        }
                        WriteText(w, reader.GetName(i), false);
                    }
                    long rows = 0;
                    for (; more; more = reader.Read(), rows++)
                    {
                        w.Write((byte)0xD1);
                        for (int i = 0; i < types.Length; i++)
                        {
                            if (reader.IsDBNull(i))
                            {
                                w.Write(types[i] == 's' ? [0xFF, 0xFF] : new byte[] { 0 });
                            }
                            else if (types[i] == 'i')
                            {
                                w.Write((byte)4);
                                w.Write(reader.GetInt32(i));
                            }
                            else if (types[i] == 'g')
                            {
                                w.Write((byte)16);
                                w.Write(reader.GetGuid(i).ToByteArray());
                            }
                            else
                            {
                                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                                w.Write((ushort)text.Length);
                                w.Write(text);
                            }
                        }
                    }
                    Done(w, rpc ? (byte)0xFF : (byte)0xFD, 0x11, 0xC1, rows);
                }
                while (reader.NextResult());
                // This closing DONE is the only one that carries an affected-row count: SQLite's
                // total for the whole command. SQL Server instead reports a count in each
                // statement's own DONE.
                Done(w, rpc ? (byte)0xFE : (byte)0xFD, (ushort)(reader.RecordsAffected >= 0 ? 0x10 : 0), 0, Math.Max(reader.RecordsAffected, 0));
            });
        }

        /// <summary>
        /// ERROR with severity 16, which the client throws as a SqlException, then the last DONE
        /// with its error bit.
        /// </summary>
        private static byte[] Error(string message, bool rpc)
        {
            return Tokens(w =>
            {
                w.Write((byte)0xAA);
                w.Write((ushort)(14 + 2 * message.Length));
                // Every failure gets the same error number, state and line, with SQLite's own
                // message text. Code that checks SqlException.Number, or matches SQL Server's
                // wording, sees different values than it would from SQL Server.
                w.Write(50000);
                w.Write([1, 16]);
                WriteText(w, message, true);
                w.Write([0, 0]);
                w.Write(1);
                Done(w, rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
            });
        }

        private static void WriteText(BinaryWriter w, string text, bool longLength)
        {
            if (longLength)
            {
                w.Write((ushort)text.Length);
            }
            else
            {
                w.Write((byte)text.Length);
            }
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }
    }
}
