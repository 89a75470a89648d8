// Stand-in for SQL Server, which this machine lacks: a small TDS server on 127.0.0.1 that Mono's own
// System.Data.SqlClient talks to, handing every statement to a private MariaDB in sql_mode 'MSSQL',
// one MariaDB connection per client connection. A batch runs verbatim; an RPC runs CALL for a MariaDB
// PROCEDURE (its result sets go back) and SELECT for a FUNCTION (its value goes back as the return
// status), arguments by position. Credentials are not checked.
// Usage: SqlServer [port, default 1433] [MariaDB socket, default /tmp/lorlarel-stubs/mariadb.sock]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
listener.Start();
while (true)
{
    var session = new Session(await listener.AcceptTcpClientAsync(), args.Length > 1 ? args[1] : "/tmp/lorlarel-stubs/mariadb.sock");
    _ = Task.Run(session.Run);
}

class Session(TcpClient client, string socket)
{
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    static readonly DateTime Epoch = new(1900, 1, 1);
    readonly NetworkStream stream = client.GetStream();
    readonly BinaryWriter w = new(new MemoryStream(), Encoding.Unicode);
    MySqlConnection? db;
    string loginDatabase = "master";

    public void Run()
    {
        try
        {
            bool open = true;
            while (open && Read() is (byte type, byte status, byte[] message))
            {
                try
                {
                    // The reset bits only switch back to the login database and sql_mode. Other
                    // session state on the MariaDB connection, such as user variables and
                    // temporary tables, stays, unlike SQL Server's full connection reset.
                    if ((status & 0x18) != 0)
                    {
                        Reset();
                    }
                    switch (type)
                    {
                        // Every PRELOGIN gets this same reply whatever the client asked for,
                        // unlike SQL Server, whose reply depends on the client's options.
                        case 0x12: w.Write([0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2]); break;
                        case 0x10: open = Login(message); break;
                        case 0x01: Batch(Encoding.Unicode.GetString(message, BitConverter.ToInt32(message), message.Length - BitConverter.ToInt32(message))); break;
                        case 0x03: Rpc(message); break;
                        // An attention is only acknowledged with a done token and nothing is
                        // cancelled, since each request has already run to its end before the next
                        // message is read.
                        case 0x06: Done(0xFD, 0x20, 0, 0); break;
                        default: throw new NotSupportedException("TDS message type " + type + " is not supported");
                    }
                }
                catch (Exception e)
                {
                    w.BaseStream.SetLength(0);
                    // Errors not from MariaDB are reported with number 50000. MariaDB errors keep
                    // MariaDB's own number, not the one SQL Server would give.
                    Error(e is MySqlException m ? m.Number : 50000, 16, e.Message);
                }
                Flush();
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    (byte, byte, byte[])? Read()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        byte status = 0;
        do
        {
            if (stream.ReadAtLeast(header, 8, false) < 8)
            {
                return null;
            }
            status |= header[1];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        }
        while ((header[1] & 1) == 0);
        return (header[0], status, message.ToArray());
    }

    void Flush()
    {
        byte[] data = ((MemoryStream)w.BaseStream).ToArray();
        w.BaseStream.SetLength(0);
        byte packet = 1;
        for (int offset = 0; offset < data.Length;)
        {
            int size = Math.Min(4088, data.Length - offset);
            bool last = offset + size == data.Length;
            stream.Write([0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packet++, 0]);
            stream.Write(data, offset, size);
            offset += size;
        }
    }

    /// <summary>LOGIN7: the database to log in to is at offset 68 (its offset and length in characters).</summary>
    bool Login(byte[] message)
    {
        int length = BitConverter.ToUInt16(message, 70);
        if (length > 0)
        {
            loginDatabase = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), length * 2);
        }
        db = new MySqlConnection(new MySqlConnectionStringBuilder
        {
            Server = socket,
            ConnectionProtocol = MySqlConnectionProtocol.UnixSocket,
            UserID = "root",
            Database = loginDatabase,
            AllowUserVariables = true,
            Pooling = false,
        }.ConnectionString);
        try
        {
            db.Open();
        }
        catch (MySqlException)
        {
            Error(4060, 11, "Cannot open database \"" + loginDatabase + "\" requested by the login. The login failed.");
            return false;
        }
        Reset();
        Token(0xAD, t =>
        {
            t.Write([1, 0x74, 0x00, 0x00, 0x04]);
            VarChar(t, "LorlaRel SQL Server stand-in");
            t.Write([16, 0, 0, 0]);
        });
        Database();
        Token(0xE3, t =>
        {
            t.Write((byte)7);
            t.Write((byte)Collation.Length);
            t.Write(Collation);
            t.Write((byte)0);
        });
        Done(0xFD, 0, 0, 0);
        return true;
    }

    /// <summary>A reused pooled connection starts again in the login database and sql_mode.</summary>
    void Reset()
    {
        db!.ChangeDatabase(loginDatabase);
        new MySqlCommand("SET sql_mode = 'MSSQL'", db).ExecuteNonQuery();
    }

    void Batch(string text)
    {
        long count = string.IsNullOrWhiteSpace(text) ? 0 : Results(new MySqlCommand(text, db), 0xFD);
        if (Regex.IsMatch(text, @"^\s*use\s", RegexOptions.IgnoreCase))
        {
            Database();
        }
        Done(0xFD, 0x10, 0, count);
    }

    /// <summary>RPC: ALL_HEADERS, the procedure's name, option flags, then each parameter: name, status, type, value.</summary>
    void Rpc(byte[] m)
    {
        int p = BitConverter.ToInt32(m);
        int nameLength = BitConverter.ToUInt16(m, p);
        string name = Encoding.Unicode.GetString(m, p + 2, nameLength * 2);
        p += 4 + nameLength * 2;
        var command = new MySqlCommand("SELECT ROUTINE_TYPE FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = DATABASE() AND ROUTINE_NAME = @name", db);
        command.Parameters.AddWithValue("@name", name);
        string kind = command.ExecuteScalar() as string ?? throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
        command = new MySqlCommand("", db);
        while (p < m.Length)
        {
            // Each parameter's name is skipped, unlike SQL Server, which matches named RPC
            // parameters by name.
            p += 1 + m[p] * 2 + 1;
            command.Parameters.AddWithValue("@p" + command.Parameters.Count, Parameter(m, ref p));
        }
        command.CommandText = (kind == "FUNCTION" ? "SELECT `" : "CALL `") + name.Replace("`", "``") + "`("
            + string.Join(", ", command.Parameters.Cast<MySqlParameter>().Select(parameter => parameter.ParameterName)) + ")";
        long count = 0;
        int returnStatus = 0;
        if (kind == "FUNCTION")
        {
            object? value = command.ExecuteScalar();
            returnStatus = value is null or DBNull ? 0 : Convert.ToInt32(value);
        }
        else
        {
            count = Results(command, 0xFF);
        }
        w.Write((byte)0x79);
        w.Write(returnStatus);
        Done(0xFE, 0x10, 0, count);
    }

    static object Parameter(byte[] m, ref int p)
    {
        byte type = m[p++];
        if (type == 0xE7)
        {
            int maxLength = BitConverter.ToUInt16(m, p);
            p += 2 + Collation.Length;
            if (maxLength != 0xFFFF)
            {
                int length = BitConverter.ToUInt16(m, p);
                p += 2;
                if (length == 0xFFFF)
                {
                    return DBNull.Value;
                }
                p += length;
                return Encoding.Unicode.GetString(m, p - length, length);
            }
            long total = BitConverter.ToInt64(m, p);
            p += 8;
            if (total == -1)
            {
                return DBNull.Value;
            }
            var chunks = new MemoryStream();
            for (int chunk; (chunk = BitConverter.ToInt32(m, p)) != 0; p += 4 + chunk)
            {
                chunks.Write(m, p + 4, chunk);
            }
            p += 4;
            return Encoding.Unicode.GetString(chunks.ToArray());
        }
        int size = m[p + 1];
        p += 2 + size;
        return (type, size) switch
        {
            (_, 0) => DBNull.Value,
            (0x26, 4) => BitConverter.ToInt32(m, p - 4),
            (0x26, 8) => BitConverter.ToInt64(m, p - 8),
            (0x6F, 8) => Epoch.AddDays(BitConverter.ToInt32(m, p - 8)).AddTicks(BitConverter.ToUInt32(m, p - 4) * TimeSpan.TicksPerSecond / 300),
            _ => throw new NotSupportedException("Parameter type " + type + " is not supported"),
        };
    }

    /// <summary>Sends each result set: COLMETADATA, ROWs, then a done token; returns the rows affected.</summary>
    long Results(MySqlCommand command, byte done)
    {
        using var reader = command.ExecuteReader();
        do
        {
            if (reader.FieldCount == 0)
            {
                continue;
            }
            var columns = new (byte Type, byte Size)[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)columns.Length);
            for (int i = 0; i < columns.Length; i++)
            {
                // Any column type not listed here, such as decimal or Guid, is sent as NVARCHAR
                // text, where SQL Server would send its own type.
                columns[i] = Type.GetTypeCode(reader.GetFieldType(i)) switch
                {
                    TypeCode.Boolean => (0x68, 1),
                    TypeCode.DateTime => (0x6F, 8),
                    TypeCode.SByte or TypeCode.Byte or TypeCode.Int16 or TypeCode.UInt16 or TypeCode.Int32 => (0x26, 4),
                    TypeCode.UInt32 or TypeCode.Int64 => (0x26, 8),
                    _ => (0xE7, 0),
                };
                w.Write(0);
                w.Write((ushort)1);
                w.Write(columns[i].Type);
                if (columns[i].Type == 0xE7)
                {
                    // Every text column claims the same maximum of 8000 bytes, whatever its real
                    // width.
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                else
                {
                    w.Write(columns[i].Size);
                }
                VarChar(w, reader.GetName(i));
            }
            long rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < columns.Length; i++)
                {
                    Value(columns[i], reader.GetValue(i));
                }
            }
            Done(done, 0x11, 0xC1, rows);
        }
        while (reader.NextResult());
        return Math.Max(reader.RecordsAffected, 0);
    }

    /// <summary>A value of a column of INTN (0x26), BITN (0x68), DATETIMN (0x6F) or NVARCHAR (0xE7): its length, then its bytes.</summary>
    void Value((byte Type, byte Size) column, object value)
    {
        if (value is DBNull)
        {
            w.Write(column.Type == 0xE7 ? [0xFF, 0xFF] : [(byte)0]);
            return;
        }
        if (column.Type != 0xE7)
        {
            w.Write(column.Size);
        }
        switch (column)
        {
            case (0x26, 4): w.Write(Convert.ToInt32(value)); break;
            case (0x26, 8): w.Write(Convert.ToInt64(value)); break;
            case (0x68, _): w.Write((bool)value); break;
            case (0x6F, _):
                var date = (DateTime)value;
                w.Write((date.Date - Epoch).Days);
                w.Write((int)(date.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
                break;
            default:
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "");
                w.Write((ushort)text.Length);
                w.Write(text);
                break;
        }
    }

    /// <summary>ENVCHANGE 1: the database now in use.</summary>
    void Database()
    {
        string name = (string)new MySqlCommand("SELECT DATABASE()", db).ExecuteScalar()!;
        Token(0xE3, t =>
        {
            t.Write((byte)1);
            VarChar(t, name);
            VarChar(t, "");
        });
    }

    void Error(int number, byte severity, string message)
    {
        Token(0xAA, t =>
        {
            t.Write(number);
            t.Write((byte)1);
            t.Write(severity);
            t.Write((ushort)message.Length);
            t.Write(Encoding.Unicode.GetBytes(message));
            VarChar(t, "LorlaRel");
            VarChar(t, "");
            t.Write(1);
        });
        Done(0xFD, 0x02, 0, 0);
    }

    void Done(byte token, ushort status, ushort command, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    /// <summary>A token whose body follows its two-byte length.</summary>
    void Token(byte token, Action<BinaryWriter> body)
    {
        var buffer = new MemoryStream();
        using (var t = new BinaryWriter(buffer, Encoding.Unicode))
        {
            body(t);
        }
        byte[] bytes = buffer.ToArray();
        w.Write(token);
        w.Write((ushort)bytes.Length);
        w.Write(bytes);
    }

    static void VarChar(BinaryWriter t, string value)
    {
        t.Write((byte)value.Length);
        t.Write(Encoding.Unicode.GetBytes(value));
    }
}
