// Stand-in for SQL Server: the TDS 7.4 side (no encryption) that Microsoft.Data.SqlClient talks to.
// Requests are handed to SqlEngine, which runs the T-SQL on in-memory tables.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Listens on 127.0.0.1 and serves each connection on its own thread; every connection shares one
/// in-memory database that lives as long as the server.
/// </summary>
public sealed class TdsServer : IDisposable
{
    private readonly TcpListener listener;
    private readonly Database database = new();
    private readonly List<TcpClient> clients = new();

    public int Port { get; }

    private TdsServer(TcpListener listener)
    {
        this.listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Starts listening; port 0 takes a free port, which Port then tells.</summary>
    public static TdsServer Start(int port = 0)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var server = new TdsServer(listener);
        new Thread(server.AcceptLoop) { IsBackground = true }.Start();
        return server;
    }

    public string ConnectionString(string databaseName = "Portal") =>
        $"Server=127.0.0.1,{Port};Database={databaseName};User Id=sa;Password=any;Encrypt=False";

    private void AcceptLoop()
    {
        try
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                lock (clients) clients.Add(client);
                new Thread(() => new TdsConnection(client.GetStream(), database).Serve()) { IsBackground = true }.Start();
            }
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        listener.Stop();
        lock (clients) clients.ForEach(client => client.Close());
    }
}

internal sealed class TdsConnection(NetworkStream stream, Database database)
{
    private const byte SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
    private readonly Session session = new();
    private int packetSize = 4096;

    public void Serve()
    {
        try
        {
            while (ReadMessage() is (byte type, byte[] payload))
            {
                switch (type)
                {
                    case PreLogin: Send(PreLoginAnswer()); break;
                    case Login7: Send(LoginAnswer(payload)); break;
                    case SqlBatch: Send(Execute(Encoding.Unicode.GetString(payload, HeadersLength(payload), payload.Length - HeadersLength(payload)), [], false)); break;
                    case Rpc: Send(RunRpc(payload)); break;
                    case Attention: Send(new TokenWriter().Done(0xFD, 0x20, 0, 0).ToArray()); break;
                    default: return;
                }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        finally
        {
            stream.Close();
        }
    }

    private (byte, byte[])? ReadMessage()
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (!ReadExactly(header)) return null;
            // Here only the scope identity is cleared on a reset request. SQL Server restores the
            // whole session state, including temporary tables and SET options, when a pooled
            // connection is reset.
            if (payload.Length == 0 && (header[1] & 0x18) != 0)
            {
                // A pooled connection handed out again asks for a reset: the session starts afresh.
                session.ScopeIdentity = null;
            }
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadExactly(body)) return null;
            payload.Write(body);
            if ((header[1] & 0x01) != 0) return (header[0], payload.ToArray());
        }
    }

    private bool ReadExactly(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    /// <summary>Splits a reply into packets of the negotiated size.</summary>
    private void Send(byte[] reply)
    {
        int chunk = packetSize - 8, offset = 0;
        byte packetId = 1;
        do
        {
            int length = Math.Min(chunk, reply.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + length >= reply.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId++;
            Array.Copy(reply, offset, packet, 8, length);
            stream.Write(packet);
            offset += length;
        } while (offset < reply.Length);
    }

    /// <summary>Version 16.0, encryption not supported, no instance, no MARS.</summary>
    private static byte[] PreLoginAnswer()
    {
        byte[][] options = [[16, 0, 0, 0, 0, 0], [0x02], [0x00], [0x00]];
        var answer = new MemoryStream();
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            answer.Write([(byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length]);
            offset += options[i].Length;
        }
        answer.WriteByte(0xFF);
        foreach (var option in options) answer.Write(option);
        return answer.ToArray();
    }

    private byte[] LoginAnswer(byte[] login)
    {
        // Only the packet size and database name are read from LOGIN7. The user name and password
        // are never checked and the database is never looked up, so every login succeeds. SQL
        // Server rejects bad credentials or an unknown database with an error.
        packetSize = Math.Clamp((int)BinaryPrimitives.ReadUInt32LittleEndian(login.AsSpan(8)), 512, 32767);
        int databaseOffset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(68));
        int databaseLength = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(70));
        string databaseName = databaseLength > 0 ? Encoding.Unicode.GetString(login, databaseOffset, databaseLength * 2) : "master";

        var writer = new TokenWriter();
        writer.EnvChange(1, w => { w.BVarChar(databaseName); w.BVarChar("master"); });
        writer.EnvChange(7, w => { w.Byte(5); w.Bytes(TokenWriter.Collation); w.Byte(0); });
        writer.Token(0xAD, w =>
        {
            w.Byte(1);
            w.Bytes([0x74, 0x00, 0x00, 0x04]);
            w.BVarChar("SQL Server stand-in");
            w.Bytes([16, 0, 0, 0]);
        });
        writer.EnvChange(4, w => { w.BVarChar(packetSize.ToString()); w.BVarChar("4096"); });
        return writer.Done(0xFD, 0, 0, 0).ToArray();
    }

    private static int HeadersLength(byte[] payload) => (int)BinaryPrimitives.ReadUInt32LittleEndian(payload);

    /// <summary>
    /// Reads an sp_executesql call: the statement, the declaration list (not needed, since each
    /// parameter carries its own type) and the parameters.
    /// </summary>
    private byte[] RunRpc(byte[] payload)
    {
        var reader = new TokenReader(payload, HeadersLength(payload));
        ushort nameLength = reader.UShort();
        string procedure = nameLength == 0xFFFF ? reader.UShort() == 10 ? "sp_executesql" : "?" : reader.Chars(nameLength);
        reader.UShort();
        var parameters = new List<Parameter>();
        while (!reader.AtEnd)
        {
            string name = reader.Chars(reader.Byte());
            byte status = reader.Byte();
            var (type, value) = reader.TypedValue();
            parameters.Add(new Parameter(name, type, value, (status & 0x01) != 0));
        }
        // Any procedure other than sp_executesql fails here with error 2812, even one that SQL
        // Server has built in, such as sp_prepare.
        if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || parameters.Count == 0)
        {
            var writer = new TokenWriter();
            writer.Error(new SqlError(2812, $"Could not find stored procedure '{procedure}'."));
            return writer.Done(0xFE, 0x02, 0, 0).ToArray();
        }
        return Execute((string)parameters[0].Value!, parameters.Skip(2).ToList(), true);
    }

    private byte[] Execute(string sql, List<Parameter> parameters, bool inProcedure)
    {
        var writer = new TokenWriter();
        byte doneToken = inProcedure ? (byte)0xFF : (byte)0xFD;
        var variables = parameters.ToDictionary(p => p.Name, p => new Variable(p.Type, p.Value), StringComparer.OrdinalIgnoreCase);
        var outputs = new List<object>();
        SqlError? error = null;
        try
        {
            // The lock runs every batch from every connection one at a time against the shared
            // database. SQL Server runs sessions concurrently under its own locking and isolation
            // rules.
            lock (database) new SqlEngine(database, session, variables, outputs).Run(sql);
        }
        catch (SqlError e)
        {
            error = e;
        }
        catch (Exception e)
        {
            error = new SqlError(50000, $"The SQL Server stand-in failed: {e.Message}");
        }
        foreach (var output in outputs)
        {
            if (output is ResultSet result)
            {
                writer.Results(result);
                writer.Done(doneToken, 0x11, 0xC1, result.Rows.Count);
            }
            else if (output is RowCount count)
            {
                writer.Done(doneToken, 0x11, count.Command, count.Rows);
            }
        }
        if (error != null)
        {
            writer.Error(error);
            return writer.Done(inProcedure ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0).ToArray();
        }
        if (!inProcedure)
        {
            return writer.Done(0xFD, 0, 0, 0).ToArray();
        }
        writer.Token(0x79, w => w.Int(0), withLength: false);
        for (int i = 0; i < parameters.Count; i++)
        {
            if (!parameters[i].IsOutput) continue;
            var variable = variables[parameters[i].Name];
            writer.ReturnValue(i + 2, parameters[i].Name, variable.Type, variable.Value);
        }
        return writer.Done(0xFE, 0, 0, 0).ToArray();
    }

    private sealed record Parameter(string Name, string Type, object? Value, bool IsOutput);
}

/// <summary>Reads the parts of a request payload: little-endian numbers, names and typed values.</summary>
internal sealed class TokenReader(byte[] data, int position)
{
    public bool AtEnd => position >= data.Length;

    public byte Byte() => data[position++];

    public ushort UShort()
    {
        position += 2;
        return BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position - 2));
    }

    public byte[] Bytes(int count)
    {
        position += count;
        return data[(position - count)..position];
    }

    public string Chars(int count) => Encoding.Unicode.GetString(Bytes(count * 2));

    /// <summary>A parameter's TYPE_INFO and value, as the stand-in's type name and value.</summary>
    public (string, object?) TypedValue()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26:
            {
                byte size = Byte();
                byte[] value = Bytes(Byte());
                object? number = value.Length switch
                {
                    0 => null,
                    4 => BinaryPrimitives.ReadInt32LittleEndian(value),
                    _ => BinaryPrimitives.ReadInt64LittleEndian(value),
                };
                return (size == 4 ? "int" : "bigint", number);
            }
            case 0x68:
            {
                Byte();
                byte[] value = Bytes(Byte());
                return ("bit", value.Length == 0 ? null : value[0] != 0);
            }
            case 0x24:
            {
                Byte();
                byte[] value = Bytes(Byte());
                return ("uniqueidentifier", value.Length == 0 ? null : new Guid(value));
            }
            case 0xE7 or 0xA7:
            {
                ushort maxLength = UShort();
                // The collation is skipped and varchar text is always decoded as Latin-1. SQL
                // Server decodes it by the code page of the collation that was sent.
                Bytes(5);
                byte[]? value = maxLength == 0xFFFF ? PartiallyLengthPrefixed() : VarBytes();
                var encoding = type == 0xE7 ? Encoding.Unicode : Encoding.Latin1;
                return (type == 0xE7 ? "nvarchar" : "varchar", value == null ? null : encoding.GetString(value));
            }
            // A parameter of any type not listed above, such as decimal, datetime2 or varbinary,
            // ends the connection through the IOException that Serve catches. SQL Server accepts
            // every TDS type.
            default:
                throw new IOException($"The SQL Server stand-in does not read parameters of TDS type 0x{type:X2}.");
        }
    }

    private byte[]? VarBytes()
    {
        ushort length = UShort();
        return length == 0xFFFF ? null : Bytes(length);
    }

    private byte[]? PartiallyLengthPrefixed()
    {
        ulong total = BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8));
        if (total == ulong.MaxValue) return null;
        var value = new MemoryStream();
        while (BinaryPrimitives.ReadInt32LittleEndian(Bytes(4)) is int chunk and > 0)
        {
            value.Write(Bytes(chunk));
        }
        return value.ToArray();
    }
}

/// <summary>Writes response tokens: results, counts, errors, output parameters.</summary>
internal sealed class TokenWriter
{
    /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private readonly MemoryStream buffer = new();

    public byte[] ToArray() => buffer.ToArray();

    public void Byte(byte value) => buffer.WriteByte(value);
    public void Bytes(byte[] value) => buffer.Write(value);
    public void UShort(int value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)value); buffer.Write(b); }
    public void Int(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); buffer.Write(b); }
    public void Long(long value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, value); buffer.Write(b); }
    public void BVarChar(string value) { Byte((byte)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }
    public void UsVarChar(string value) { UShort(value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }

    /// <summary>Writes a token, by default with its body length as a USHORT before the body.</summary>
    public void Token(byte token, Action<TokenWriter> body, bool withLength = true)
    {
        var inner = new TokenWriter();
        body(inner);
        Byte(token);
        if (withLength) UShort((int)inner.buffer.Length);
        inner.buffer.WriteTo(buffer);
    }

    public void EnvChange(byte type, Action<TokenWriter> values) => Token(0xE3, w => { w.Byte(type); values(w); });

    public TokenWriter Done(byte token, int status, int command, long rows)
    {
        Byte(token);
        UShort(status);
        UShort(command);
        Long(rows);
        return this;
    }

    public void Error(SqlError error) => Token(0xAA, w =>
    {
        w.Int(error.Number);
        w.Byte(error.State);
        w.Byte(error.Class);
        w.UsVarChar(error.Message);
        w.BVarChar("SQL Server stand-in");
        w.BVarChar("");
        // The line number is always 1. SQL Server reports the line of the batch where the error
        // arose.
        w.Int(1);
    });

    public void Results(ResultSet result)
    {
        // Columns go out by this mapping rather than as declared. datetime goes out as datetime2,
        // varchar as nvarchar and any unlisted type as int. Every column is flagged nullable with
        // user type 0, whereas SQL Server describes each column as it is defined.
        var types = result.Columns.Select((column, i) => WireType(column.Type, result.Rows.Select(row => row[i]))).ToArray();
        Byte(0x81);
        UShort(result.Columns.Count);
        for (int i = 0; i < types.Length; i++)
        {
            Int(0);
            UShort(0x0001);
            TypeInfo(types[i]);
            BVarChar(result.Columns[i].Name);
        }
        foreach (var row in result.Rows)
        {
            Byte(0xD1);
            for (int i = 0; i < types.Length; i++) Value(types[i], row[i]);
        }
    }

    public void ReturnValue(int ordinal, string name, string type, object? value)
    {
        string wire = WireType(type, [value]);
        Byte(0xAC);
        UShort(ordinal);
        BVarChar(name);
        Byte(0x01);
        Int(0);
        UShort(0x0001);
        TypeInfo(wire);
        Value(wire, value);
    }

    /// <summary>
    /// The type a column goes out as; text longer than nvarchar(4000) goes out as nvarchar(max).
    /// </summary>
    private static string WireType(string type, IEnumerable<object?> values) => type switch
    {
        "bigint" => "bigint",
        "bit" => "bit",
        "varbinary" => "varbinary",
        "uniqueidentifier" => "uniqueidentifier",
        "datetimeoffset" => "datetimeoffset",
        "datetime" or "datetime2" => "datetime2",
        "varchar" or "nvarchar" => values.Any(v => v is string s && s.Length > 4000) ? "nvarchar(max)" : "nvarchar",
        _ => "int",
    };

    private void TypeInfo(string type)
    {
        switch (type)
        {
            case "int": Byte(0x26); Byte(4); break;
            case "bigint": Byte(0x26); Byte(8); break;
            case "bit": Byte(0x68); Byte(1); break;
            case "uniqueidentifier": Byte(0x24); Byte(16); break;
            case "datetimeoffset": Byte(0x2B); Byte(7); break;
            case "datetime2": Byte(0x2A); Byte(7); break;
            case "varbinary": Byte(0xA5); UShort(8000); break;
            case "nvarchar": Byte(0xE7); UShort(8000); Bytes(Collation); break;
            default: Byte(0xE7); UShort(0xFFFF); Bytes(Collation); break;
        }
    }

    private void Value(string type, object? value)
    {
        value = Values.ConvertTo(value, type == "nvarchar(max)" ? "nvarchar" : type);
        switch (type)
        {
            case "int": if (value == null) Byte(0); else { Byte(4); Int((int)value); } break;
            case "bigint": if (value == null) Byte(0); else { Byte(8); Long((long)value); } break;
            case "bit": if (value == null) Byte(0); else { Byte(1); Byte((bool)value ? (byte)1 : (byte)0); } break;
            case "uniqueidentifier": if (value == null) Byte(0); else { Byte(16); Bytes(((Guid)value).ToByteArray()); } break;
            case "datetimeoffset":
                if (value is DateTimeOffset offset)
                {
                    Byte(10);
                    DateAndTime(offset.UtcDateTime);
                    UShort((short)offset.Offset.TotalMinutes);
                }
                else Byte(0);
                break;
            case "datetime2":
                if (value is DateTime dateTime) { Byte(8); DateAndTime(dateTime); }
                else Byte(0);
                break;
            case "varbinary": if (value == null) UShort(0xFFFF); else { UShort(((byte[])value).Length); Bytes((byte[])value); } break;
            case "nvarchar": if (value == null) UShort(0xFFFF); else UsVarCharBytes((string)value); break;
            default:
                if (value == null) { Long(-1); break; }
                byte[] text = Encoding.Unicode.GetBytes((string)value);
                Long(text.Length);
                if (text.Length > 0) { Int(text.Length); Bytes(text); }
                Int(0);
                break;
        }
    }

    private void UsVarCharBytes(string value)
    {
        byte[] text = Encoding.Unicode.GetBytes(value);
        UShort(text.Length);
        Bytes(text);
    }

    /// <summary>Time as 100-nanosecond units since midnight in 5 bytes, then days since 0001-01-01 in 3.</summary>
    private void DateAndTime(DateTime value)
    {
        long time = value.TimeOfDay.Ticks;
        int days = (int)(value.Date.Ticks / TimeSpan.TicksPerDay);
        Bytes([(byte)time, (byte)(time >> 8), (byte)(time >> 16), (byte)(time >> 24), (byte)(time >> 32)]);
        Bytes([(byte)days, (byte)(days >> 8), (byte)(days >> 16)]);
    }
}
