/*
 * Stand-in for Microsoft SQL Server, which no registry serves. It speaks enough of the TDS protocol
 * for Mono's System.Data.SqlClient: PRELOGIN without encryption, LOGIN7 (any login is accepted),
 * SQL batches, RPC sp_executesql with typed parameters, transaction-manager requests, result sets
 * with typed columns, and errors as ERROR tokens. Each statement goes to SQLite
 * (Microsoft.Data.Sqlite), one database file per catalog; TSql.cs rewrites what SQLite lacks.
 *
 * Settings (environment): SQLSERVER_STUB_PORT (default 14333) on 127.0.0.1, SQLSERVER_STUB_DATA
 * (the folder of the database files, default ./data) and SQLSERVER_STUB_VERSION (the text of
 * @@version).
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public static class Program
{
    public static readonly string DataFolder = Path.GetFullPath(Environment.GetEnvironmentVariable("SQLSERVER_STUB_DATA") ?? "data");
    public static readonly string Version = Environment.GetEnvironmentVariable("SQLSERVER_STUB_VERSION")
        ?? "Microsoft SQL Server 2019 (RTM) - 15.0.2000.5 (X64) stand-in on SQLite";

    public static void Main()
    {
        var port = int.Parse(Environment.GetEnvironmentVariable("SQLSERVER_STUB_PORT") ?? "14333");
        Directory.CreateDirectory(DataFolder);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, databases in {DataFolder}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }
}

internal class Session
{
    private const byte Prelogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, TransactionManager = 0x0E;
    private static long _nextTransaction;

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private int _packetSize = 4096;
    private SqliteConnection _database;
    private long _transaction;

    public Session(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, message) = ReadMessage();
                if (type < 0)
                {
                    break;
                }
                var reply = new Tokens();
                switch (type)
                {
                    case Prelogin:
                        Send(PreloginReply());
                        continue;
                    case Login7:
                        OnLogin(message, reply);
                        break;
                    case SqlBatch:
                        RunBatch(Encoding.Unicode.GetString(message, SkipHeaders(message), message.Length - SkipHeaders(message)), null, reply, false);
                        break;
                    case Rpc:
                        OnRpc(message, reply);
                        break;
                    case TransactionManager:
                        OnTransaction(message, reply);
                        break;
                    case Attention:
                        reply.Done(0xFD, 0x20, 0);
                        break;
                    default:
                        throw new InvalidDataException("Unknown packet type " + type);
                }
                Send(reply.ToArray());
            }
        }
        catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException)
        {
        }
        finally
        {
            _database?.Dispose();
            _client.Dispose();
        }
    }

    private (int Type, byte[] Message) ReadMessage()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (!ReadExactly(header))
            {
                return (-1, null);
            }
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadExactly(body))
            {
                return (-1, null);
            }
            message.Write(body);
            if ((header[1] & 0x01) != 0)
            {
                return (header[0], message.ToArray());
            }
        }
    }

    private bool ReadExactly(byte[] buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = _stream.Read(buffer, read, buffer.Length - read);
            if (count == 0)
            {
                return false;
            }
            read += count;
        }
        return true;
    }

    private void Send(byte[] payload)
    {
        var offset = 0;
        byte packet = 1;
        do
        {
            var size = Math.Min(_packetSize - 8, payload.Length - offset);
            var header = new byte[8];
            header[0] = 0x04;
            header[1] = (byte)(offset + size == payload.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(size + 8));
            header[6] = packet++;
            _stream.Write(header);
            _stream.Write(payload, offset, size);
            offset += size;
        } while (offset < payload.Length);
    }

    private static byte[] PreloginReply()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, then the terminator.
        var options = new (byte Token, byte[] Data)[]
        {
            (0x00, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (0x01, new byte[] { 0x02 }), (0x02, new byte[] { 0 }),
            (0x03, Array.Empty<byte>()), (0x04, new byte[] { 0 })
        };
        var reply = new MemoryStream();
        var offset = options.Length * 5 + 1;
        foreach (var option in options)
        {
            reply.WriteByte(option.Token);
            reply.Write(new[] { (byte)(offset >> 8), (byte)offset, (byte)(option.Data.Length >> 8), (byte)option.Data.Length });
            offset += option.Data.Length;
        }
        reply.WriteByte(0xFF);
        foreach (var option in options)
        {
            reply.Write(option.Data);
        }
        return reply.ToArray();
    }

    private void OnLogin(byte[] login, Tokens reply)
    {
        _packetSize = Math.Clamp((int)BinaryPrimitives.ReadUInt32LittleEndian(login.AsSpan(8)), 512, 32767);
        var databaseOffset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(68));
        var databaseLength = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(70));
        var database = databaseLength == 0 ? "master" : Encoding.Unicode.GetString(login, databaseOffset, databaseLength * 2);
        // A catalog name with no matching file opens a new, empty SQLite database under the data
        // folder, where SQL Server would refuse a login to a database that does not exist.
        _database = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(Program.DataFolder, database + ".db"),
            DefaultTimeout = 30
        }.ToString());
        _database.Open();
        using (var pragma = _database.CreateCommand())
        {
            pragma.CommandText = "PRAGMA journal_mode=WAL";
            pragma.ExecuteNonQuery();
        }

        reply.EnvChange(1, Tokens.BVarChar(database), Tokens.BVarChar("master"));
        reply.EnvChange(7, Tokens.BVarByte(Tds.Collation), Tokens.BVarByte(Array.Empty<byte>()));
        var program = Tokens.BVarChar("Microsoft SQL Server");
        reply.Byte(0xAD);
        reply.UShort((ushort)(1 + 4 + program.Length + 4));
        // The LOGINACK always reports TDS 7.4 and the same server version, whatever TDS version
        // the client asks for, where SQL Server answers with a version both sides support.
        reply.Bytes(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
        reply.Bytes(program);
        reply.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        reply.EnvChange(4, Tokens.BVarChar(_packetSize.ToString()), Tokens.BVarChar(_packetSize.ToString()));
        reply.Done(0xFD, 0, 0);
    }

    private static int SkipHeaders(byte[] message)
    {
        return (int)BinaryPrimitives.ReadUInt32LittleEndian(message);
    }

    private void OnRpc(byte[] message, Tokens reply)
    {
        var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
        reader.BaseStream.Position = SkipHeaders(message);
        var nameLength = reader.ReadUInt16();
        var procedure = nameLength == 0xFFFF ? reader.ReadUInt16().ToString() : new string(reader.ReadChars(nameLength));
        reader.ReadUInt16();
        var values = new List<(string Name, object Value)>();
        while (reader.BaseStream.Position < message.Length)
        {
            var name = new string(reader.ReadChars(reader.ReadByte()));
            reader.ReadByte();
            values.Add((name, Tds.ReadValue(reader)));
        }
        // Only sp_executesql is run, by name or by its procedure id 10; any other procedure, which
        // SQL Server would execute, gets error 2812 here.
        if (procedure != "10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            reply.Error(2812, "Could not find stored procedure '" + procedure + "'.");
            reply.Done(0xFE, 0x02, 0);
            return;
        }
        var parameters = values.Skip(2).ToDictionary(x => x.Name, x => x.Value, StringComparer.OrdinalIgnoreCase);
        if (RunBatch((string)values[0].Value, parameters, reply, true))
        {
            reply.Byte(0x79);
            reply.Int(0);
            reply.Done(0xFE, 0, 0);
        }
    }

    private void OnTransaction(byte[] message, Tokens reply)
    {
        // Only begin, commit and rollback are handled. The isolation level, the transaction name
        // and the other fields of the request are not read, and other requests that SQL Server
        // supports, such as save points, end in error 7000.
        var request = BinaryPrimitives.ReadUInt16LittleEndian(message.AsSpan(SkipHeaders(message)));
        var descriptor = new byte[8];
        switch (request)
        {
            case 5:
                Execute("BEGIN");
                _transaction = Interlocked.Increment(ref _nextTransaction);
                BinaryPrimitives.WriteInt64LittleEndian(descriptor, _transaction);
                reply.EnvChange(8, Tokens.BVarByte(descriptor), Tokens.BVarByte(Array.Empty<byte>()));
                break;
            case 7:
            case 8:
                Execute(request == 7 ? "COMMIT" : "ROLLBACK");
                BinaryPrimitives.WriteInt64LittleEndian(descriptor, _transaction);
                _transaction = 0;
                reply.EnvChange(request == 7 ? (byte)9 : (byte)10, Tokens.BVarByte(Array.Empty<byte>()), Tokens.BVarByte(descriptor));
                break;
            default:
                reply.Error(7000, "Transaction manager request " + request + " is not supported.");
                reply.Done(0xFD, 0x02, 0);
                return;
        }
        reply.Done(0xFD, 0, 0);
    }

    private void Execute(string sql)
    {
        using var command = _database.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs each statement of the batch, writing its results; stops at the first error, which it
    /// writes with a final DONE. Returns whether all ran.
    /// </summary>
    private bool RunBatch(string batch, Dictionary<string, object> parameters, Tokens reply, bool inProcedure)
    {
        var done = inProcedure ? (byte)0xFF : (byte)0xFD;
        try
        {
            var statements = TSql.Prepare(batch, parameters ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
            for (var i = 0; i < statements.Count; i++)
            {
                var more = i < statements.Count - 1 || inProcedure ? (ushort)0x01 : (ushort)0x00;
                using var command = _database.CreateCommand();
                command.CommandText = statements[i].Sql;
                foreach (var parameter in statements[i].Parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, TSql.ToSqlite(parameter.Value));
                }
                using var result = command.ExecuteReader();
                if (result.FieldCount == 0)
                {
                    reply.Done(done, (ushort)(0x10 | more), Math.Max(result.RecordsAffected, 0));
                    continue;
                }
                var rows = new List<object[]>();
                while (result.Read())
                {
                    var row = new object[result.FieldCount];
                    result.GetValues(row);
                    rows.Add(row);
                }
                var columns = Enumerable.Range(0, result.FieldCount)
                    .Select(x => Tds.Column.For(result.GetName(x), result.GetDataTypeName(x), rows.Select(row => row[x])))
                    .ToList();
                var tokens = new Tokens();
                Tds.WriteResult(tokens, columns, rows);
                reply.Bytes(tokens.ToArray());
                reply.Done(done, (ushort)(0x10 | more), rows.Count, 0xC1);
            }
            if (statements.Count == 0)
            {
                reply.Done(done, inProcedure ? (ushort)0x01 : (ushort)0x00, 0);
            }
            return true;
        }
        catch (Exception exception) when (exception is SqliteException or FormatException or InvalidCastException or KeyNotFoundException or OverflowException)
        {
            // Every SQLite constraint failure comes back as 2627, the number SQL Server uses for
            // unique key violations, including NOT NULL, CHECK and foreign key ones. Every other
            // failure comes back as 50000 instead of SQL Server's own error number.
            var number = exception is SqliteException { SqliteErrorCode: 19 } ? 2627 : 50000;
            reply.Error(number, exception.Message);
            reply.Done(inProcedure ? (byte)0xFE : (byte)0xFD, 0x02, 0);
            return false;
        }
    }
}

/// <summary>
/// A TDS token stream under construction.
/// </summary>
internal class Tokens
{
    private readonly MemoryStream _buffer = new();

    public byte[] ToArray() => _buffer.ToArray();
    public void Byte(byte value) => _buffer.WriteByte(value);
    public void Bytes(byte[] value) => _buffer.Write(value);
    public void UShort(ushort value) => _buffer.Write(BitConverter.GetBytes(value));
    public void Int(int value) => _buffer.Write(BitConverter.GetBytes(value));
    public void Long(long value) => _buffer.Write(BitConverter.GetBytes(value));

    public static byte[] BVarChar(string text) => new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
    public static byte[] BVarByte(byte[] value) => new[] { (byte)value.Length }.Concat(value).ToArray();
    public void UsVarChar(string text)
    {
        UShort((ushort)text.Length);
        Bytes(Encoding.Unicode.GetBytes(text));
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        Byte(0xE3);
        UShort((ushort)(1 + newValue.Length + oldValue.Length));
        Byte(type);
        Bytes(newValue);
        Bytes(oldValue);
    }

    /// <summary>
    /// SqlClient reads the count of a SELECT (command 0xC1) only after column metadata.
    /// </summary>
    public void Done(byte token, ushort status, long rowCount, ushort command = 0)
    {
        Byte(token);
        UShort(status);
        UShort(command);
        Long(rowCount);
    }

    /// <summary>
    /// Severity is always 16, state always 1, the line number always 1 and the server name a fixed
    /// text. SQL Server sets these from the actual error and statement instead. Messages longer
    /// than 2000 characters are cut.
    /// </summary>
    public void Error(int number, string message)
    {
        var server = BVarChar("stand-in");
        var text = message.Length > 2000 ? message[..2000] : message;
        Byte(0xAA);
        UShort((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + server.Length + 1 + 4));
        Int(number);
        Byte(1);
        Byte(16);
        UsVarChar(text);
        Bytes(server);
        Byte(0);
        Int(1);
    }
}
