// Stand-in for the appliance's SQL Server (not to be had here): a TDS 7.4 server on 127.0.0.1 that
// System.Data.SqlClient connects to without encryption (pre-login answers ENCRYPT_NOT_SUP), checking the SQL login it
// was started with, and running what it is sent (SQL batches, and sp_executesql calls with parameters) on a SQLite
// file through Microsoft.Data.Sqlite. T-SQL is translated minimally: GETUTCDATE(), SELECT TOP n, (max) sizes, N'...',
// IF [NOT] EXISTS (...) BEGIN ... END [ELSE BEGIN ... END]; statements of one batch end with ';'. Result sets carry
// the SQL Server type of each column's declared type; row counts and errors go back as DONE and ERROR tokens.
using System;
using System.Collections.Generic;
using System.Data;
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
    public sealed class TdsServer : IDisposable
    {
        private const byte c_preLogin = 0x12, c_login = 0x10, c_sqlBatch = 0x01, c_rpc = 0x03, c_attention = 0x06;
        private const byte c_done = 0xFD, c_doneProc = 0xFE, c_doneInProc = 0xFF;
        private const ushort c_doneMore = 0x01, c_doneError = 0x02, c_doneCount = 0x10, c_doneAttention = 0x20;
        private const byte c_intN = 0x26, c_bitN = 0x68, c_floatN = 0x6D, c_guid = 0x24, c_dateTimeN = 0x6F;
        private const byte c_nvarchar = 0xE7, c_varbinary = 0xA5;
        private const int c_packetSize = 4096;
        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] s_collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        // Strings, quoted names, comments, words and single characters of T-SQL.
        private static readonly Regex s_token = new Regex(@"'(?:[^']|'')*'|""[^""]*""|\[[^\]]*\]|--[^\n]*|/\*.*?\*/|[\w@#$.]+|\S", RegexOptions.Singleline);

        private readonly TcpListener m_listener;
        private readonly string m_connectionString;
        private readonly string m_user;
        private readonly string m_password;

        // A plain statement (Sql), or IF [NOT] EXISTS (Condition) with the statements of its branches.
        private sealed record Statement(string Sql, string Condition = null, bool Negated = false, List<Statement> Then = null, List<Statement> Else = null);

        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: SqlServerStandIn <sqlite file> <user> <password> [port (1433)]");
                return 2;
            }

            using var server = new TdsServer(args[0], args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 1433);
            server.Start();
            Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{server.Port}, database {Path.GetFullPath(args[0])}; Ctrl+C stops it");
            await Task.Delay(Timeout.Infinite);
            return 0;
        }

        public TdsServer(string databaseFile, string user, string password, int port = 1433)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile, Pooling = false }.ToString();
            m_user = user;
            m_password = password;
        }

        public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

        public void Start()
        {
            m_listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await m_listener.AcceptTcpClientAsync();
                    }
                    catch (Exception e) when (e is ObjectDisposedException or SocketException)
                    {
                        return;
                    }
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        public void Dispose()
        {
            m_listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var sqlite = new SqliteConnection(m_connectionString))
            {
                try
                {
                    Stream stream = client.GetStream();
                    while (ReadMessage(stream) is (byte type, byte[] message))
                    {
                        var response = new BinaryWriter(new MemoryStream());
                        switch (type)
                        {
                            case c_preLogin:
                                // Options VERSION (16.0) and ENCRYPTION (ENCRYPT_NOT_SUP), then their data.
                                response.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
                                break;
                            case c_login:
                                Login(message, sqlite, response);
                                break;
                            case c_sqlBatch:
                            case c_rpc:
                                if (sqlite.State != ConnectionState.Open)
                                {
                                    return;
                                }
                                Execute(message, type == c_rpc, sqlite, response);
                                break;
                            case c_attention:
                                WriteDone(response, c_done, c_doneAttention, 0, null);
                                break;
                            // Any other message type, such as the transaction manager request
                            // SqlClient sends for BeginTransaction, closes the connection here,
                            // where SQL Server would carry it out.
                            default:
                                return;
                        }
                        Send(stream, ((MemoryStream)response.BaseStream).ToArray());
                        if (type == c_login && sqlite.State != ConnectionState.Open)
                        {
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

        private static (byte Type, byte[] Data)? ReadMessage(Stream stream)
        {
            var data = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length)
                {
                    return null;
                }
                var body = new byte[(header[2] << 8 | header[3]) - header.Length];
                stream.ReadExactly(body);
                data.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            return (header[0], data.ToArray());
        }

        private static void Send(Stream stream, byte[] data)
        {
            int size = c_packetSize - 8;
            for (int offset = 0, packet = 1; ; offset += size, packet++)
            {
                int length = Math.Min(size, data.Length - offset);
                bool last = offset + length == data.Length;
                // Every packet carries SPID 0 in its header, where SQL Server puts the session's
                // process id.
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)packet, 0 });
                stream.Write(data, offset, length);
                if (last)
                {
                    return;
                }
            }
        }

        private void Login(byte[] login, SqliteConnection sqlite, BinaryWriter response)
        {
            string Field(int at, bool password = false)
            {
                byte[] bytes = login.AsSpan(BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2).ToArray();
                for (int i = 0; password && i < bytes.Length; i++)
                {
                    byte b = (byte)(bytes[i] ^ 0xA5);
                    bytes[i] = (byte)(b << 4 | b >> 4);
                }
                return Encoding.Unicode.GetString(bytes);
            }

            string user = Field(40);
            string database = Field(68);
            if (user != m_user || Field(44, password: true) != m_password)
            {
                WriteError(response, 18456, 14, $"Login failed for user '{user}'.");
                WriteDone(response, c_done, c_doneError, 0, null);
                return;
            }

            sqlite.Open();
            // The database change reports whatever database the login named, though every
            // connection works on the one SQLite file; SQL Server fails such a login with error
            // 4060 when that database does not exist or cannot be opened.
            WriteToken(response, 0xE3, b => { b.Write((byte)1); WriteBVarChar(b, database); WriteBVarChar(b, "master"); });
            WriteToken(response, 0xE3, b => { b.Write((byte)7); b.Write((byte)s_collation.Length); b.Write(s_collation); b.Write((byte)0); });
            WriteToken(response, 0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 0x04 }); WriteBVarChar(b, "Microsoft SQL Server"); b.Write(new byte[] { 16, 0, 0, 0 }); });
            // The packet size is fixed at 4096 and the size the client asked for in its login is
            // ignored, whereas SQL Server agrees to a requested size within its limits.
            WriteToken(response, 0xE3, b => { b.Write((byte)4); WriteBVarChar(b, c_packetSize.ToString()); WriteBVarChar(b, c_packetSize.ToString()); });
            WriteDone(response, c_done, 0, 0, null);
        }

        private static void Execute(byte[] message, bool rpc, SqliteConnection sqlite, BinaryWriter response)
        {
            try
            {
                var parameters = new List<(string Name, object Value)>();
                string sql = rpc ? ReadRpc(message, parameters) : Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0));
                Run(Parse(sql), parameters, sqlite, response, rpc ? c_doneInProc : c_done);
                if (rpc)
                {
                    // RETURNSTATUS 0
                    response.Write((byte)0x79);
                    response.Write(0);
                }
                WriteDone(response, rpc ? c_doneProc : c_done, 0, 0, null);
            }
            catch (Exception e) when (e is not IOException)
            {
                // Every failure goes back as error 50000 at severity 16, unlike SQL Server, which
                // uses the error's own number, such as 102 for a syntax error, 2812 for a missing
                // procedure or 2627 for a duplicate key.
                WriteError(response, 50000, 16, e.Message);
                WriteDone(response, rpc ? c_doneProc : c_done, c_doneError, 0, null);
            }
        }

        private static string ReadRpc(byte[] message, List<(string Name, object Value)> parameters)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.ReadBytes(reader.ReadInt32() - 4);
            ushort nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "(procedure id)") : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            // Only sp_executesql is carried out, whether named or given by its procedure id; any
            // other procedure fails here, though SQL Server would run it.
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Could not find stored procedure '{procedure}'.");
            }
            reader.ReadUInt16();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                // The parameter's status flags are skipped, so output parameters get no
                // RETURNVALUE token, which SQL Server would send with their final values.
                reader.ReadByte();
                parameters.Add((name, ReadValue(reader)));
            }
            // The statement, then the declaration of the parameters, then the parameters.
            string sql = (string)parameters[0].Value;
            // The declaration string is dropped without being read, so values keep the TDS type
            // they were sent with instead of being converted to the declared types as SQL Server
            // does.
            parameters.RemoveRange(0, Math.Min(2, parameters.Count));
            return sql;
        }

        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type is c_intN or c_bitN or c_floatN or c_guid or c_dateTimeN)
            {
                reader.ReadByte();
                byte[] data = reader.ReadBytes(reader.ReadByte());
                return data.Length == 0 ? DBNull.Value : type switch
                {
                    // Guids are kept as text.
                    c_guid => new Guid(data).ToString(),
                    c_floatN => data.Length == 8 ? BitConverter.ToDouble(data) : BitConverter.ToSingle(data),
                    c_dateTimeN => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, 0)).AddTicks(BitConverter.ToUInt32(data, 4) * TimeSpan.TicksPerSecond / 300).ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    _ => (object)(data.Length switch { 1 => data[0], 2 => BitConverter.ToInt16(data), 4 => BitConverter.ToInt32(data), _ => BitConverter.ToInt64(data) })
                };
            }
            if (type is c_nvarchar or c_varbinary)
            {
                ushort maxLength = reader.ReadUInt16();
                if (type == c_nvarchar)
                {
                    reader.ReadBytes(s_collation.Length);
                }
                byte[] data = maxLength == 0xFFFF ? ReadPlp(reader) : reader.ReadUInt16() is ushort length && length != 0xFFFF ? reader.ReadBytes(length) : null;
                return data == null ? DBNull.Value : type == c_nvarchar ? Encoding.Unicode.GetString(data) : data;
            }
            // Other parameter types, such as decimal, datetime2, date or varchar, are refused
            // here, while SQL Server accepts them.
            throw new NotSupportedException($"Parameters of TDS type 0x{type:X2} are not supported.");
        }

        private static byte[] ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            var data = new MemoryStream();
            for (int chunk; (chunk = reader.ReadInt32()) > 0;)
            {
                data.Write(reader.ReadBytes(chunk));
            }
            return data.ToArray();
        }

        private static List<Statement> Parse(string sql)
        {
            List<Match> tokens = s_token.Matches(sql).Where(t => !t.Value.StartsWith("--") && !t.Value.StartsWith("/*")).ToList();
            int k = 0;
            List<Statement> statements = ParseStatements(sql, tokens, ref k);
            if (k < tokens.Count)
            {
                throw Syntax(tokens, k);
            }
            return statements;
        }

        private static List<Statement> ParseStatements(string sql, List<Match> tokens, ref int k)
        {
            var statements = new List<Statement>();
            while (k < tokens.Count && !Is(tokens, k, "END"))
            {
                if (Is(tokens, k, ";"))
                {
                    k++;
                }
                else if (Is(tokens, k, "IF"))
                {
                    bool negated = Is(tokens, ++k, "NOT");
                    k += negated ? 1 : 0;
                    if (!Is(tokens, k, "EXISTS") || !Is(tokens, k + 1, "("))
                    {
                        throw Syntax(tokens, k);
                    }
                    int open = k + 1;
                    k += 2;
                    Scan(tokens, ref k);
                    if (!Is(tokens, k, ")"))
                    {
                        throw Syntax(tokens, k);
                    }
                    string condition = sql[(tokens[open].Index + 1)..tokens[k++].Index];
                    List<Statement> then = ParseBranch(sql, tokens, ref k);
                    List<Statement> otherwise = null;
                    if (Is(tokens, k, "ELSE"))
                    {
                        k++;
                        otherwise = ParseBranch(sql, tokens, ref k);
                    }
                    statements.Add(new Statement(null, condition, negated, then, otherwise));
                }
                else
                {
                    statements.Add(ParsePlain(sql, tokens, ref k));
                }
            }
            return statements;
        }

        private static List<Statement> ParseBranch(string sql, List<Match> tokens, ref int k)
        {
            if (!Is(tokens, k, "BEGIN"))
            {
                return new List<Statement> { ParsePlain(sql, tokens, ref k) };
            }
            k++;
            List<Statement> block = ParseStatements(sql, tokens, ref k);
            if (!Is(tokens, k, "END"))
            {
                throw Syntax(tokens, k);
            }
            k++;
            return block;
        }

        private static Statement ParsePlain(string sql, List<Match> tokens, ref int k)
        {
            int start = k;
            Scan(tokens, ref k);
            if (k == start)
            {
                throw Syntax(tokens, k);
            }
            return new Statement(sql[tokens[start].Index..(tokens[k - 1].Index + tokens[k - 1].Length)]);
        }

        // Moves to the ';', END, ELSE or ')' that ends the statement (or condition) at k.
        private static void Scan(List<Match> tokens, ref int k)
        {
            for (int depth = 0; k < tokens.Count; k++)
            {
                string token = tokens[k].Value.ToUpperInvariant();
                if (depth == 0 && token is ";" or "END" or "ELSE" or ")")
                {
                    return;
                }
                depth += token is "(" or "CASE" ? 1 : token is ")" or "END" ? -1 : 0;
            }
        }

        private static bool Is(List<Match> tokens, int k, string value)
        {
            return k < tokens.Count && tokens[k].Value.Equals(value, StringComparison.OrdinalIgnoreCase);
        }

        private static Exception Syntax(List<Match> tokens, int k)
        {
            return new InvalidOperationException(k < tokens.Count ? $"Incorrect syntax near '{tokens[k].Value}'." : "Incorrect syntax near the end of the batch.");
        }

        private static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\bGETUTCDATE\s*\(\s*\)", "datetime('now')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"'(?:[^']|'')*'|\b[Nn](?=')", m => m.Length == 1 ? "" : m.Value);
            if (Regex.IsMatch(sql, @"^CREATE\s+TABLE\b", RegexOptions.IgnoreCase))
            {
                // Guids are kept as text, compared whatever their letter case as SQL Server does.
                sql = Regex.Replace(sql, @"\[?\buniqueidentifier\b\]?", "$0 COLLATE NOCASE", RegexOptions.IgnoreCase);
            }
            Match top = Regex.Match(sql, @"^(SELECT\s+(?:DISTINCT\s+)?)TOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
            return top.Success ? top.Groups[1].Value + sql[top.Length..] + "\nLIMIT " + top.Groups[2].Value : sql;
        }

        private static void Run(List<Statement> statements, List<(string Name, object Value)> parameters, SqliteConnection sqlite, BinaryWriter response, byte doneToken)
        {
            foreach (Statement statement in statements)
            {
                if (statement.Condition != null)
                {
                    using SqliteCommand exists = Command(sqlite, $"SELECT EXISTS ({Translate(statement.Condition.Trim())})", parameters);
                    bool found = (long)exists.ExecuteScalar() != 0;
                    Run(found != statement.Negated ? statement.Then : statement.Else ?? new List<Statement>(), parameters, sqlite, response, doneToken);
                    continue;
                }

                string sql = Translate(statement.Sql);
                using SqliteCommand command = Command(sqlite, sql, parameters);
                using SqliteDataReader reader = command.ExecuteReader();
                // A statement's tokens are written whole or not at all.
                var output = new BinaryWriter(new MemoryStream());
                if (reader.FieldCount > 0)
                {
                    var columns = Enumerable.Range(0, reader.FieldCount).Select(i => ColumnType(reader.GetDataTypeName(i))).ToArray();
                    output.Write((byte)0x81);
                    output.Write((ushort)columns.Length);
                    for (int i = 0; i < columns.Length; i++)
                    {
                        output.Write(0);
                        // Every column is described as nullable with user type 0, whatever its
                        // declaration; SQL Server reports each column's own nullability and flags
                        // such as identity.
                        output.Write((ushort)0x0001);
                        output.Write(columns[i].Type);
                        if (columns[i].Length != 0)
                        {
                            output.Write(columns[i].Length);
                        }
                        else
                        {
                            // Text and binary columns are always described as nvarchar(max) or
                            // varbinary(max) and sent in chunks, even when declared with a length,
                            // whereas SQL Server describes them with their declared length.
                            output.Write((ushort)0xFFFF);
                            output.Write(columns[i].Type == c_nvarchar ? s_collation : Array.Empty<byte>());
                        }
                        WriteBVarChar(output, reader.GetName(i));
                    }
                    long rows = 0;
                    for (; reader.Read(); rows++)
                    {
                        output.Write((byte)0xD1);
                        for (int i = 0; i < columns.Length; i++)
                        {
                            WriteValue(output, columns[i], reader.GetValue(i));
                        }
                    }
                    WriteDone(output, doneToken, c_doneMore, 0xC1, rows);
                }
                else
                {
                    ushort verb = Regex.Match(sql, @"^\w+").Value.ToUpperInvariant() switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
                    WriteDone(output, doneToken, c_doneMore, verb, verb == 0 ? null : reader.RecordsAffected);
                }
                response.Write(((MemoryStream)output.BaseStream).ToArray());
            }
        }

        private static SqliteCommand Command(SqliteConnection sqlite, string sql, List<(string Name, object Value)> parameters)
        {
            SqliteCommand command = sqlite.CreateCommand();
            command.CommandText = sql;
            foreach ((string name, object value) in parameters)
            {
                command.Parameters.AddWithValue(name, value);
            }
            return command;
        }

        private static (byte Type, byte Length) ColumnType(string declaredType)
        {
            return declaredType.Trim('[', ']', ' ').ToLowerInvariant() switch
            {
                // T-SQL's INTEGER is int, and SQLite names a computed integer (e.g. COUNT(*)) INTEGER.
                "int" or "integer" => (c_intN, 4),
                "bigint" => (c_intN, 8),
                "bit" => (c_bitN, 1),
                "float" or "real" => (c_floatN, 8),
                "uniqueidentifier" => (c_guid, 16),
                "datetime" => (c_dateTimeN, 8),
                "varbinary" or "binary" or "blob" => (c_varbinary, 0),
                _ => (c_nvarchar, 0)
            };
        }

        private static void WriteValue(BinaryWriter output, (byte Type, byte Length) column, object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (column.Length == 0)
            {
                // nvarchar(max) and varbinary(max) go in chunks (PLP).
                if (value is DBNull)
                {
                    output.Write(ulong.MaxValue);
                    return;
                }
                byte[] bytes = column.Type == c_nvarchar ? Encoding.Unicode.GetBytes(text) : value as byte[] ?? Encoding.UTF8.GetBytes(text);
                output.Write((ulong)bytes.Length);
                if (bytes.Length > 0)
                {
                    output.Write(bytes.Length);
                    output.Write(bytes);
                }
                output.Write(0);
                return;
            }
            if (value is DBNull)
            {
                output.Write((byte)0);
                return;
            }
            output.Write(column.Length);
            switch (column.Type)
            {
                case c_guid:
                    output.Write(value as byte[] ?? Guid.Parse(text).ToByteArray());
                    break;
                case c_floatN:
                    output.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    break;
                case c_dateTimeN:
                    DateTime time = DateTime.Parse(text, CultureInfo.InvariantCulture);
                    output.Write((time.Date - new DateTime(1900, 1, 1)).Days);
                    output.Write((uint)(time.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
                    break;
                default:
                    output.Write(BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture)), 0, column.Length);
                    break;
            }
        }

        private static void WriteDone(BinaryWriter output, byte token, ushort status, ushort command, long? count)
        {
            output.Write(token);
            output.Write((ushort)(status | (count.HasValue ? c_doneCount : 0)));
            output.Write(command);
            output.Write((ulong)(count ?? 0));
        }

        private static void WriteError(BinaryWriter output, int number, byte severity, string message)
        {
            WriteToken(output, 0xAA, b =>
            {
                b.Write(number);
                b.Write((byte)1);
                b.Write(severity);
                b.Write((ushort)message.Length);
                b.Write(Encoding.Unicode.GetBytes(message));
                WriteBVarChar(b, "SqlServerStandIn");
                WriteBVarChar(b, "");
                b.Write(1);
            });
        }

        private static void WriteToken(BinaryWriter output, byte token, Action<BinaryWriter> body)
        {
            var buffer = new MemoryStream();
            body(new BinaryWriter(buffer));
            output.Write(token);
            output.Write((ushort)buffer.Length);
            output.Write(buffer.ToArray());
        }

        private static void WriteBVarChar(BinaryWriter output, string value)
        {
            output.Write((byte)value.Length);
            output.Write(Encoding.Unicode.GetBytes(value));
        }
    }
}
