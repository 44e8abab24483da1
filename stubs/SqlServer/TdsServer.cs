/*
 * Stand-in for SQL Server, for the tests and the example: not SQL Server, but a small server on
 * 127.0.0.1 that speaks as much of the TDS protocol (7.4) as SqlClient needs to log in and run SQL
 * batches, and runs the SQL on SQLite. Each <name>.sql file of the folder it serves is loaded at
 * start into an in-memory database <name>, which a connection's Initial Catalog selects; every
 * database also holds a table sysdatabases listing them all with master, tempdb, model and msdb.
 * Encryption is not supported and any user and password are accepted.
 * As a program: SqlServer.exe <folder> <port>
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace Stubs.SqlServer
{
    public class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;
        private readonly Dictionary<string, SqliteConnection> _databases =
            new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);
        private readonly TcpListener _listener;

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public TdsServer(string folder, int port)
        {
            var names = new[] { "master", "tempdb", "model", "msdb" }
                .Concat(Directory.GetFiles(folder, "*.sql").Select(Path.GetFileNameWithoutExtension))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var name in names)
            {
                var database = new SqliteConnection("Data Source=:memory:");
                database.Open();
                new SqliteCommand("CREATE TABLE sysdatabases (name nvarchar)", database).ExecuteNonQuery();
                foreach (var listed in names)
                {
                    var insert = new SqliteCommand("INSERT INTO sysdatabases (name) VALUES (@name)", database);
                    insert.Parameters.AddWithValue("@name", listed);
                    insert.ExecuteNonQuery();
                }
                var script = Path.Combine(folder, name + ".sql");
                if (File.Exists(script))
                {
                    new SqliteCommand(File.ReadAllText(script), database).ExecuteNonQuery();
                }
                _databases[name] = database;
            }
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public static void Main(string[] args)
        {
            var server = new TdsServer(args[0], int.Parse(args[1]));
            server.Start();
            Console.WriteLine($"SQL Server stand-in serving {args[0]} on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var database = "master";
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        switch (type)
                        {
                            case 0x12:
                                Send(stream, PreLoginResponse());
                                break;
                            case 0x10:
                                // The catalog is taken as given, with no check that such a
                                // database exists, whereas SQL Server refuses a login to a
                                // database it does not have; an empty catalog keeps master.
                                var catalog = ReadLoginString(message, 68);
                                database = catalog.Length > 0 ? catalog : database;
                                Send(stream, LoginResponse(database));
                                break;
                            case 0x01:
                                var headers = BitConverter.ToInt32(message, 0);
                                Send(stream, Run(database, Encoding.Unicode.GetString(message, headers, message.Length - headers)));
                                break;
                            // Any other message type, such as an RPC request, closes the
                            // connection, whereas SQL Server would run it.
                            default:
                                return;
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message and returns their joined payload, or null at the end of
        /// the stream.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            type = 0;
            var payload = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!ReadFully(stream, header))
                {
                    return null;
                }
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, body))
                {
                    return null;
                }
                payload.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return payload.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (var read = 0; read < buffer.Length;)
            {
                var count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            byte packetId = 1;
            var offset = 0;
            do
            {
                var length = Math.Min(PacketSize - 8, payload.Length - offset);
                var last = offset + length == payload.Length;
                var total = length + 8;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(total >> 8), (byte)total, 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(payload, offset, length);
                offset += length;
            } while (offset < payload.Length);
        }

        private static string ReadLoginString(byte[] login, int position)
        {
            return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, position), BitConverter.ToUInt16(login, position + 2) * 2);
        }

        private static byte[] PreLoginResponse()
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT and MARS (off), then their data.
            return new byte[]
            {
                0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                11, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00
            };
        }

        private static byte[] LoginResponse(string database)
        {
            return Tokens(writer =>
            {
                WriteEnvironmentChange(writer, 1, database, "master");
                WriteEnvironmentChange(writer, 4, PacketSize.ToString(), PacketSize.ToString());
                WriteToken(writer, 0xAD, body =>
                {
                    body.Write((byte)1);
                    body.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                    WriteBVarChar(body, "SQL Server stand-in");
                    body.Write(new byte[] { 11, 0, 0, 0 });
                });
                WriteDone(writer, 0, 0);
            });
        }

        private byte[] Run(string databaseName, string sql)
        {
            var database = _databases[databaseName];
            return Tokens(writer =>
            {
                lock (database)
                {
                    try
                    {
                        // SQLite runs the batch, so T-SQL that SQLite does not understand fails
                        // here, where SQL Server would run it.
                        using (var command = new SqliteCommand(sql, database))
                        using (var reader = command.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0)
                                {
                                    WriteResultSet(writer, reader);
                                }
                            } while (reader.NextResult());
                        }
                        // No row count is sent for statements that change rows, unlike SQL Server,
                        // which reports the affected count unless NOCOUNT is on.
                        WriteDone(writer, 0, 0);
                    }
                    catch (SqliteException exception)
                    {
                        // Every SQLite failure is sent with error number 50000, state 1 and class
                        // 16, not with the number and severity that SQL Server would give the same
                        // fault.
                        WriteToken(writer, 0xAA, body =>
                        {
                            body.Write(50000);
                            body.Write((byte)1);
                            body.Write((byte)16);
                            body.Write((ushort)exception.Message.Length);
                            body.Write(Encoding.Unicode.GetBytes(exception.Message));
                            WriteBVarChar(body, "SQL Server stand-in");
                            WriteBVarChar(body, "");
                            body.Write(1);
                        });
                        WriteDone(writer, 0x02, 0);
                    }
                }
            });
        }

        private enum ColumnType { Int, BigInt, Float, NVarChar }

        /// <summary>
        /// Only the int, bigint, float and nvarchar column types are ever sent, whereas SQL Server
        /// sends each column's own type; a date or decimal column, for instance, arrives as text.
        /// </summary>
        private static void WriteResultSet(BinaryWriter writer, SqliteDataReader reader)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }

            var types = Enumerable.Range(0, reader.FieldCount)
                .Select(i => TypeOf(reader.GetDataTypeName(i), rows.Count > 0 ? rows[0][i] : null)).ToArray();

            writer.Write((byte)0x81);
            writer.Write((ushort)types.Length);
            for (var i = 0; i < types.Length; i++)
            {
                writer.Write(0);
                writer.Write((ushort)0x0001);
                switch (types[i])
                {
                    case ColumnType.Int:
                        writer.Write(new byte[] { 0x26, 4 });
                        break;
                    case ColumnType.BigInt:
                        writer.Write(new byte[] { 0x26, 8 });
                        break;
                    case ColumnType.Float:
                        writer.Write(new byte[] { 0x6D, 8 });
                        break;
                    default:
                        // Up to 4000 characters, collation Latin1_General (LCID 1033).
                        writer.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                        break;
                }
                WriteBVarChar(writer, reader.GetName(i));
            }

            foreach (var row in rows)
            {
                writer.Write((byte)0xD1);
                for (var i = 0; i < types.Length; i++)
                {
                    var value = row[i] is DBNull ? null : row[i];
                    if (types[i] == ColumnType.NVarChar)
                    {
                        var text = value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value));
                        writer.Write((ushort)(text == null ? 0xFFFF : text.Length));
                        writer.Write(text ?? new byte[0]);
                    }
                    else if (value == null)
                    {
                        writer.Write((byte)0);
                    }
                    else if (types[i] == ColumnType.Int)
                    {
                        writer.Write((byte)4);
                        writer.Write(Convert.ToInt32(value));
                    }
                    else if (types[i] == ColumnType.BigInt)
                    {
                        writer.Write((byte)8);
                        writer.Write(Convert.ToInt64(value));
                    }
                    else
                    {
                        writer.Write((byte)8);
                        writer.Write(Convert.ToDouble(value));
                    }
                }
            }
            WriteDone(writer, 0x11, rows.Count);
        }

        /// <summary>
        /// Types a column by its declared SQLite type, or by its first value when it has none.
        /// </summary>
        private static ColumnType TypeOf(string declaredType, object firstValue)
        {
            var declared = (declaredType ?? "").ToLowerInvariant();
            if (declared.Contains("bigint"))
            {
                return ColumnType.BigInt;
            }
            if (declared.Contains("int"))
            {
                return ColumnType.Int;
            }
            if (declared.Contains("float") || declared.Contains("real") || declared.Contains("double"))
            {
                return ColumnType.Float;
            }
            if (declared.Length == 0 && firstValue is long)
            {
                return ColumnType.BigInt;
            }
            if (declared.Length == 0 && firstValue is double)
            {
                return ColumnType.Float;
            }
            return ColumnType.NVarChar;
        }

        private static byte[] Tokens(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            write(new BinaryWriter(stream));
            return stream.ToArray();
        }

        private static void WriteToken(BinaryWriter writer, byte token, Action<BinaryWriter> write)
        {
            var body = Tokens(write);
            writer.Write(token);
            writer.Write((ushort)body.Length);
            writer.Write(body);
        }

        private static void WriteEnvironmentChange(BinaryWriter writer, byte type, string newValue, string oldValue)
        {
            WriteToken(writer, 0xE3, body =>
            {
                body.Write(type);
                WriteBVarChar(body, newValue);
                WriteBVarChar(body, oldValue);
            });
        }

        private static void WriteDone(BinaryWriter writer, ushort status, long rowCount)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0xC1);
            writer.Write(rowCount);
        }

        private static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
