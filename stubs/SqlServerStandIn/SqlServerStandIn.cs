// Stand-in for SQL Server, for the tests only: SQL Server can't be had on Linux, so this speaks
// the part of TDS 7.4 that System.Data.SqlClient uses with a SQL login and no encryption, and
// hands each login and batch to the PostgreSQL server on this machine through Npgsql.
// PostgreSQL's host and port come from PGHOST and PGPORT (default localhost:5432).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Npgsql;

namespace MyGenarator.Stubs
{
    /// <summary>
    /// Listens on 127.0.0.1 and answers PRELOGIN, LOGIN7 and SQL_BATCH messages; every result
    /// column goes back as NVARCHAR.
    /// </summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        #region Constants

        private const byte SqlBatch = 0x01, TabularResult = 0x04, Login7 = 0x10, PreLogin = 0x12;
        private const byte ColMetadataToken = 0x81, ErrorToken = 0xAA, LoginAckToken = 0xAD, RowToken = 0xD1, EnvChangeToken = 0xE3, DoneToken = 0xFD;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        private const int PacketSize = 4096;

        /// <summary>
        /// Collation sent with each NVARCHAR column: SQL_Latin1_General_CP1_CI_AS.
        /// </summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        #endregion

        #region Properties

        private readonly TcpListener _listener;

        /// <summary>
        /// The port this stand-in listens on.
        /// </summary>
        public int Port { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Starts listening on 127.0.0.1 at the given port; 0 takes any free port.
        /// </summary>
        public SqlServerStandIn(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptAsync();
        }

        public void Dispose() => _listener.Stop();

        #endregion

        #region Sessions

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        /// <summary>
        /// One client: its PostgreSQL connection is opened at LOGIN7 and closed with the client.
        /// </summary>
        private static async Task ServeAsync(TcpClient client)
        {
            NpgsqlConnection pg = null;
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    while (true)
                    {
                        var (type, body) = await ReadMessageAsync(stream);
                        if (body == null) return;
                        if (type == PreLogin)
                        {
                            await SendAsync(stream, PreLoginReply());
                        }
                        else if (type == Login7)
                        {
                            var (reply, connection) = await LoginAsync(body);
                            await SendAsync(stream, reply);
                            if (connection == null) return;
                            pg = connection;
                        }
                        else if (type == SqlBatch && pg != null)
                        {
                            await SendAsync(stream, await BatchAsync(pg, body));
                        }
                        else
                        {
                            // Any other message ends the session, including RPC requests,
                            // attention signals and a batch sent before login. SQL Server answers
                            // RPC requests and cancels the running batch on attention.
                            return;
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                pg?.Dispose();
            }
        }

        /// <summary>
        /// Reads packets until the one marked end of message; null body when the client has gone.
        /// </summary>
        private static async Task<(byte, byte[])> ReadMessageAsync(Stream stream)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!await ReadExactlyAsync(stream, header)) return (0, null);
                var data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!await ReadExactlyAsync(stream, data)) return (0, null);
                body.Write(data);
                if ((header[1] & 0x01) != 0) return (header[0], body.ToArray());
            }
        }

        private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer)
        {
            try
            {
                await stream.ReadExactlyAsync(buffer);
                return true;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a reply as tabular-result packets of at most 4096 bytes.
        /// </summary>
        private static async Task SendAsync(Stream stream, byte[] reply)
        {
            var offset = 0;
            byte packetId = 1;
            do
            {
                var size = Math.Min(PacketSize - 8, reply.Length - offset);
                var packet = new byte[size + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(offset + size == reply.Length ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(reply, offset, packet, 8, size);
                await stream.WriteAsync(packet);
                offset += size;
            } while (offset < reply.Length);
        }

        #endregion

        #region Messages

        /// <summary>
        /// PRELOGIN reply: version, and ENCRYPT_NOT_SUP so nothing is encrypted.
        /// </summary>
        private static byte[] PreLoginReply()
        {
            return new byte[]
            {
                0x00, 0x00, 0x0B, 0x00, 0x06,   // VERSION at offset 11, 6 bytes
                0x01, 0x00, 0x11, 0x00, 0x01,   // ENCRYPTION at offset 17, 1 byte
                0xFF,
                16, 0, 0, 0, 0, 0,
                0x02
            };
        }

        /// <summary>
        /// Opens the login's PostgreSQL connection; on failure the reply is error 18456.
        /// </summary>
        private static async Task<(byte[], NpgsqlConnection)> LoginAsync(byte[] login)
        {
            var user = LoginField(login, 40);
            var database = LoginField(login, 68);
            var scrambled = Encoding.Unicode.GetBytes(LoginField(login, 44));
            for (var i = 0; i < scrambled.Length; i++)
            {
                var b = scrambled[i] ^ 0xA5;
                scrambled[i] = (byte)((b << 4) | (b >> 4));
            }
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = Environment.GetEnvironmentVariable("PGHOST") ?? "localhost",
                Port = int.Parse(Environment.GetEnvironmentVariable("PGPORT") ?? "5432"),
                Username = user.ToLowerInvariant(),
                Password = Encoding.Unicode.GetString(scrambled),
                Database = database.ToLowerInvariant(),
                Pooling = false
            };
            var pg = new NpgsqlConnection(builder.ConnectionString);
            var reply = new Tokens();
            try
            {
                await pg.OpenAsync();
            }
            catch (Exception e) when (e is NpgsqlException || e is SocketException)
            {
                await pg.DisposeAsync();
                reply.Error(18456, 14, e.Message);
                reply.Done(DoneError, 0);
                return (reply.ToArray(), null);
            }
            reply.EnvChange(1, database, "master");
            reply.LoginAck();
            reply.Done(0, 0);
            return (reply.ToArray(), pg);
        }

        /// <summary>
        /// A LOGIN7 string field, found by its offset and length (in characters) at pos.
        /// </summary>
        private static string LoginField(byte[] login, int pos)
        {
            var offset = BitConverter.ToUInt16(login, pos);
            var length = BitConverter.ToUInt16(login, pos + 2);
            return Encoding.Unicode.GetString(login, offset, length * 2);
        }

        /// <summary>
        /// Runs a SQL_BATCH in PostgreSQL, with db..object written as db.object.
        /// </summary>
        private static async Task<byte[]> BatchAsync(NpgsqlConnection pg, byte[] batch)
        {
            var headers = BitConverter.ToInt32(batch, 0);
            var sql = Encoding.Unicode.GetString(batch, headers, batch.Length - headers);
            // Only the db..object form is rewritten. Other T-SQL reaches PostgreSQL as written, so
            // syntax that only SQL Server accepts fails here instead of running.
            sql = Regex.Replace(sql, @"(\w+)\.\.(\w+)", "$1.$2");
            var reply = new Tokens();
            try
            {
                await using var command = new NpgsqlCommand(sql, pg);
                await using var reader = await command.ExecuteReaderAsync();
                bool more;
                do
                {
                    var rows = 0L;
                    if (reader.FieldCount > 0)
                    {
                        var names = new List<string>();
                        for (var i = 0; i < reader.FieldCount; i++) names.Add(reader.GetName(i));
                        reply.ColMetadata(names);
                        var values = new object[reader.FieldCount];
                        while (await reader.ReadAsync())
                        {
                            reader.GetValues(values);
                            reply.Row(values);
                            rows++;
                        }
                    }
                    more = await reader.NextResultAsync();
                    reply.Done((ushort)(more ? DoneCount | DoneMore : DoneCount), rows);
                } while (more);
            }
            catch (PostgresException e)
            {
                reply = new Tokens();
                // Every PostgreSQL error is reported as number 50000 with severity 16, and rows
                // already read are dropped. SQL Server reports each error under its own number.
                reply.Error(50000, 16, e.MessageText);
                reply.Done(DoneError, 0);
            }
            return reply.ToArray();
        }

        #endregion

        #region Tokens

        /// <summary>
        /// Builds a token stream in the little-endian layout of TDS 7.4.
        /// </summary>
        private sealed class Tokens
        {
            private readonly MemoryStream _stream = new MemoryStream();
            private readonly BinaryWriter _writer;

            public Tokens() => _writer = new BinaryWriter(_stream, Encoding.Unicode);

            public byte[] ToArray() => _stream.ToArray();

            private void BVarChar(string text)
            {
                _writer.Write((byte)text.Length);
                _writer.Write(Encoding.Unicode.GetBytes(text));
            }

            /// <summary>
            /// A token whose body is preceded by its USHORT length.
            /// </summary>
            private void WithLength(byte token, Action body)
            {
                _writer.Write(token);
                var at = _stream.Position;
                _writer.Write((ushort)0);
                body();
                var end = _stream.Position;
                _stream.Position = at;
                _writer.Write((ushort)(end - at - 2));
                _stream.Position = end;
            }

            public void EnvChange(byte type, string newValue, string oldValue) => WithLength(EnvChangeToken, () =>
            {
                _writer.Write(type);
                BVarChar(newValue);
                BVarChar(oldValue);
            });

            public void LoginAck() => WithLength(LoginAckToken, () =>
            {
                _writer.Write((byte)1);
                _writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                BVarChar("SqlServerStandIn");
                _writer.Write(new byte[] { 16, 0, 0, 0 });
            });

            public void Error(int number, byte severity, string message) => WithLength(ErrorToken, () =>
            {
                _writer.Write(number);
                _writer.Write((byte)1);
                _writer.Write(severity);
                _writer.Write((ushort)message.Length);
                _writer.Write(Encoding.Unicode.GetBytes(message));
                BVarChar("SqlServerStandIn");
                BVarChar("");
                _writer.Write(1);
            });

            public void ColMetadata(List<string> names)
            {
                _writer.Write(ColMetadataToken);
                _writer.Write((ushort)names.Count);
                foreach (var name in names)
                {
                    _writer.Write(0);                 // UserType
                    _writer.Write((ushort)0x0001);    // Flags: nullable
                    _writer.Write((byte)0xE7);        // NVARCHAR(4000)
                    _writer.Write((ushort)8000);
                    _writer.Write(Collation);
                    BVarChar(name);
                }
            }

            public void Row(object[] values)
            {
                _writer.Write(RowToken);
                foreach (var value in values)
                {
                    if (value is DBNull)
                    {
                        _writer.Write((ushort)0xFFFF);
                        continue;
                    }
                    var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                    _writer.Write((ushort)bytes.Length);
                    _writer.Write(bytes);
                }
            }

            public void Done(ushort status, long rows)
            {
                _writer.Write(DoneToken);
                _writer.Write(status);
                _writer.Write((ushort)0);
                _writer.Write(rows);
            }
        }

        #endregion
    }
}
