// Stand-in for the host's SQL Server: one client's TDS session on its own SQLite connection.
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStub;

sealed class TdsSession : IDisposable
{
    const byte Batch = 1, Rpc = 3, Reply = 4, Login = 16, TransactionManager = 14, PreLogin = 18;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
    // Latin1_General_CI_AS: LCID 0x0409, sort id 52.
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly Stream stream;
    readonly SqliteConnection db;
    SqliteTransaction transaction;
    int packetSize = 4096;
    readonly MemoryStream output = new();

    public TdsSession(Stream stream, string database)
    {
        this.stream = stream;
        db = new SqliteConnection(database);
        db.Open();
    }

    public void Dispose() => db.Dispose();

    public void Run()
    {
        while (true)
        {
            (byte type, byte[] message) = ReadMessage();
            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            switch (type)
            {
                case PreLogin: WritePreLoginReply(); break;
                case Login: WriteLoginReply(message); break;
                case Batch:
                    SkipAllHeaders(reader);
                    Execute(new string(reader.ReadChars((message.Length - (int)reader.BaseStream.Position) / 2)), new(), false);
                    break;
                case Rpc:
                    SkipAllHeaders(reader);
                    ExecuteRpc(reader);
                    break;
                case TransactionManager:
                    SkipAllHeaders(reader);
                    ManageTransaction(reader);
                    break;
                // Any other message type, including an attention (cancel) request, ends the
                // session here, whereas SQL Server answers attention by cancelling the running
                // request.
                default: throw new IOException($"Unsupported TDS message {type}");
            }
            Send();
        }
    }

    (byte, byte[]) ReadMessage()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        byte type;
        do
        {
            stream.ReadExactly(header);
            type = header[0];
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 0x01) == 0);
        return (type, message.ToArray());
    }

    /// <summary>Sends what was written as reply packets no larger than the negotiated size.</summary>
    void Send()
    {
        byte[] data = output.ToArray();
        output.SetLength(0);
        int chunk = packetSize - 8;
        byte packetId = 1;
        for (int offset = 0; offset == 0 || offset < data.Length; offset += chunk)
        {
            int length = Math.Min(chunk, data.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = Reply;
            packet[1] = (byte)(offset + length >= data.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, length);
            stream.Write(packet);
        }
        stream.Flush();
    }

    static void SkipAllHeaders(BinaryReader reader) => reader.BaseStream.Position = reader.ReadUInt32();

    /// <summary>
    /// Encryption is always declined (value 2) in this stub, whereas SQL Server can offer TLS for
    /// the session.
    /// </summary>
    void WritePreLoginReply()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off); then the terminator.
        (byte token, byte[] value)[] options =
        {
            (0, new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }),
            (3, new byte[4]), (4, new byte[] { 0 })
        };
        int offset = options.Length * 5 + 1;
        foreach (var (token, value) in options)
        {
            output.WriteByte(token);
            WriteUInt16BigEndian(offset);
            WriteUInt16BigEndian(value.Length);
            offset += value.Length;
        }
        output.WriteByte(0xFF);
        foreach (var (_, value) in options)
            output.Write(value);
    }

    /// <summary>
    /// No user name or password is checked and every login succeeds in this stub, unlike SQL
    /// Server, which rejects bad credentials.
    /// </summary>
    void WriteLoginReply(byte[] login)
    {
        int requested = BinaryPrimitives.ReadInt32LittleEndian(login.AsSpan(8));
        string oldSize = packetSize.ToString();
        packetSize = requested is >= 512 and <= 32767 ? requested : packetSize;

        var ack = new MemoryStream();
        ack.WriteByte(1);
        ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        WriteBVarChar(ack, "Microsoft SQL Server");
        ack.Write(new byte[] { 16, 0, 0x07, 0xD0 });
        output.WriteByte(0xAD);
        WriteUInt16(ack.Length);
        output.Write(ack.ToArray());

        // The current database is always reported as master, whatever the login asked for, whereas
        // SQL Server switches to the requested database.
        WriteEnvChange(1, Encoding.Unicode.GetBytes("EVRALIX"), true, Encoding.Unicode.GetBytes("master"), true);
        WriteEnvChange(7, Collation, false, Array.Empty<byte>(), false);
        WriteEnvChange(4, Encoding.Unicode.GetBytes(packetSize.ToString()), true, Encoding.Unicode.GetBytes(oldSize), true);
        WriteDone(0xFD, 0, 0);
    }

    /// <summary>ENVCHANGE; character values give their length in characters, binary ones in bytes.</summary>
    void WriteEnvChange(byte type, byte[] newValue, bool newIsText, byte[] oldValue, bool oldIsText)
    {
        output.WriteByte(0xE3);
        WriteUInt16(3 + newValue.Length + oldValue.Length);
        output.WriteByte(type);
        output.WriteByte((byte)(newIsText ? newValue.Length / 2 : newValue.Length));
        output.Write(newValue);
        output.WriteByte((byte)(oldIsText ? oldValue.Length / 2 : oldValue.Length));
        output.Write(oldValue);
    }

    void ManageTransaction(BinaryReader reader)
    {
        const int Begin = 5, Commit = 7, Rollback = 8;
        int request = reader.ReadUInt16();
        byte[] descriptor = BitConverter.GetBytes((long)GetHashCode());
        // Only begin, commit and rollback are served here, and any isolation level other than read
        // uncommitted runs as SQLite's default, whereas SQL Server also handles savepoints and
        // applies each requested level.
        if (request == Begin)
        {
            // Isolation level 1 is read uncommitted.
            Run($"PRAGMA read_uncommitted = {(reader.ReadByte() == 1 ? 1 : 0)}");
            transaction = db.BeginTransaction();
            WriteEnvChange(8, descriptor, false, Array.Empty<byte>(), false);
        }
        else if (request is Commit or Rollback)
        {
            if (request == Commit) transaction?.Commit(); else transaction?.Rollback();
            transaction = null;
            WriteEnvChange((byte)(request == Commit ? 10 : 9), Array.Empty<byte>(), false, descriptor, false);
        }
        else
            throw new IOException($"Unsupported transaction manager request {request}");
        WriteDone(0xFD, 0, 0);
    }

    void Run(string sql)
    {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>sp_executesql: the statement, the parameters' declaration, then the parameters.</summary>
    void ExecuteRpc(BinaryReader reader)
    {
        const ushort ExecuteSql = 10;
        ushort nameLength = reader.ReadUInt16();
        bool executeSql = nameLength == 0xFFFF ? reader.ReadUInt16() == ExecuteSql
            : new string(reader.ReadChars(nameLength)).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
        reader.ReadUInt16();
        var parameters = new List<(string, object)>();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            string name = new string(reader.ReadChars(reader.ReadByte()));
            reader.ReadByte();
            parameters.Add((name, ReadValue(reader)));
        }
        // Any procedure other than sp_executesql gets an error in this stub, whereas SQL Server
        // runs whichever stored procedure is named.
        if (!executeSql)
        {
            WriteError("Only sp_executesql is served here.");
            WriteDone(0xFE, DoneError, 0);
            return;
        }
        Execute((string)parameters[0].Item2, parameters.Skip(2).ToList(), true);
    }

    static object ReadValue(BinaryReader reader)
    {
        byte type = reader.ReadByte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: // INTN, BITN, FLTN, DATETIMN
            {
                reader.ReadByte();
                byte[] bytes = reader.ReadBytes(reader.ReadByte());
                if (bytes.Length == 0) return DBNull.Value;
                if (type == 0x6D) return bytes.Length == 4 ? BitConverter.ToSingle(bytes) : BitConverter.ToDouble(bytes);
                if (type == 0x6F) return ToDateTime(bytes);
                long value = 0;
                for (int i = bytes.Length - 1; i >= 0; i--) value = (value << 8) | bytes[i];
                return bytes.Length == 4 ? (int)value : value;
            }
            case 0x6A: case 0x6C: // DECIMALN, NUMERICN
            {
                reader.ReadByte(); reader.ReadByte();
                byte scale = reader.ReadByte();
                int length = reader.ReadByte();
                if (length == 0) return DBNull.Value;
                bool positive = reader.ReadByte() == 1;
                var magnitude = new BigInteger(reader.ReadBytes(length - 1), isUnsigned: true);
                return (decimal)magnitude / (decimal)Math.Pow(10, scale) * (positive ? 1 : -1);
            }
            case 0x28: // DATE: days since 0001-01-01
            {
                byte[] bytes = reader.ReadBytes(reader.ReadByte());
                if (bytes.Length == 0) return DBNull.Value;
                return DateTime.MinValue.AddDays(bytes[0] | bytes[1] << 8 | bytes[2] << 16).ToString("yyyy-MM-dd");
            }
            case 0xE7: case 0xA7: case 0xEF: case 0xAF: // NVARCHAR, VARCHAR, NCHAR, CHAR
            {
                ushort maxLength = reader.ReadUInt16();
                reader.ReadBytes(5);
                byte[] bytes;
                if (maxLength == 0xFFFF)
                {
                    if (reader.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                    var plp = new MemoryStream();
                    for (uint chunk; (chunk = reader.ReadUInt32()) != 0;)
                        plp.Write(reader.ReadBytes((int)chunk));
                    bytes = plp.ToArray();
                }
                else
                {
                    ushort length = reader.ReadUInt16();
                    if (length == 0xFFFF) return DBNull.Value;
                    bytes = reader.ReadBytes(length);
                }
                return (type is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(bytes);
            }
            default: throw new IOException($"Unsupported parameter type 0x{type:X2}");
        }
    }

    /// <summary>Runs the statements and writes each result set described by the schema's declared types.</summary>
    void Execute(string text, List<(string, object)> parameters, bool inProcedure)
    {
        // The text runs as SQLite SQL with only ISNULL rewritten, so T-SQL that SQLite does not
        // accept fails here although SQL Server would run it.
        using var command = db.CreateCommand();
        // T-SQL spellings that SQLite lacks.
        command.CommandText = Regex.Replace(text, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
        command.Transaction = transaction;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        byte done = inProcedure ? (byte)0xFF : (byte)0xFD, final = inProcedure ? (byte)0xFE : (byte)0xFD;
        try
        {
            using SqliteDataReader reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0) continue;
                var columns = Enumerable.Range(0, reader.FieldCount).Select(i => Column.Of(reader.GetName(i), reader.GetDataTypeName(i))).ToArray();
                WriteColumnMetadata(columns);
                long rows = 0;
                while (reader.Read())
                {
                    output.WriteByte(0xD1);
                    for (int i = 0; i < columns.Length; i++)
                        WriteValue(columns[i], reader, i);
                    rows++;
                }
                WriteDone(done, DoneMore | DoneCount, rows);
            } while (reader.NextResult());
            if (reader.RecordsAffected >= 0)
                WriteDone(done, DoneMore | DoneCount, reader.RecordsAffected);
        }
        catch (SqliteException ex)
        {
            WriteError(ex.Message);
            WriteDone(final, DoneError, 0);
            return;
        }
        if (inProcedure)
        {
            output.WriteByte(0x79);
            output.Write(new byte[4]);
        }
        WriteDone(final, 0, 0);
    }

    record Column(string Name, byte Type, byte Scale)
    {
        public static Column Of(string name, string declared)
        {
            string type = declared.ToUpperInvariant();
            if (type.StartsWith("INT")) return new(name, 0x26, 0);
            if (type.StartsWith("BIT")) return new(name, 0x68, 0);
            if (type.StartsWith("FLOAT") || type.StartsWith("REAL")) return new(name, 0x6D, 0);
            if (type.StartsWith("DECIMAL") || type.StartsWith("NUMERIC"))
            {
                Match scale = Regex.Match(type, @",\s*(\d+)");
                return new(name, 0x6A, scale.Success ? byte.Parse(scale.Groups[1].Value) : (byte)4);
            }
            if (type.StartsWith("DATE")) return new(name, 0x6F, 0);
            // Result types come from each column's declared SQLite type name, so a computed column
            // with no declared type is sent as NVARCHAR, whereas SQL Server reports the
            // expression's real type.
            return new(name, 0xE7, 0);
        }
    }

    void WriteColumnMetadata(Column[] columns)
    {
        output.WriteByte(0x81);
        WriteUInt16(columns.Length);
        foreach (Column column in columns)
        {
            output.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00, column.Type });
            switch (column.Type)
            {
                case 0x26: case 0x6D: case 0x6F: output.WriteByte(column.Type == 0x26 ? (byte)4 : (byte)8); break;
                case 0x68: output.WriteByte(1); break;
                case 0x6A: output.Write(new byte[] { 17, 38, column.Scale }); break;
                default: WriteUInt16(8000); output.Write(Collation); break;
            }
            WriteBVarChar(output, column.Name);
        }
    }

    void WriteValue(Column column, SqliteDataReader reader, int i)
    {
        if (reader.IsDBNull(i))
        {
            if (column.Type == 0xE7) WriteUInt16(0xFFFF); else output.WriteByte(0);
            return;
        }
        switch (column.Type)
        {
            case 0x26: output.WriteByte(4); output.Write(BitConverter.GetBytes(reader.GetInt32(i))); break;
            case 0x68: output.WriteByte(1); output.WriteByte(reader.GetInt64(i) != 0 ? (byte)1 : (byte)0); break;
            case 0x6D: output.WriteByte(8); output.Write(BitConverter.GetBytes(reader.GetDouble(i))); break;
            case 0x6A:
            {
                decimal value = reader.GetDecimal(i);
                var magnitude = new BigInteger(Math.Round(Math.Abs(value) * (decimal)Math.Pow(10, column.Scale)));
                var bytes = new byte[16];
                magnitude.TryWriteBytes(bytes, out _, isUnsigned: true);
                output.WriteByte(17);
                output.WriteByte(value < 0 ? (byte)0 : (byte)1);
                output.Write(bytes);
                break;
            }
            case 0x6F:
            {
                // Days since 1900-01-01, then three-hundredths of a second since midnight.
                DateTime value = reader.GetDateTime(i);
                output.WriteByte(8);
                output.Write(BitConverter.GetBytes((value.Date - new DateTime(1900, 1, 1)).Days));
                output.Write(BitConverter.GetBytes((uint)Math.Round(value.TimeOfDay.TotalMilliseconds * 0.3)));
                break;
            }
            default:
            {
                byte[] bytes = Encoding.Unicode.GetBytes(reader.GetString(i));
                WriteUInt16(bytes.Length);
                output.Write(bytes);
                break;
            }
        }
    }

    static DateTime ToDateTime(byte[] bytes) =>
        new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes)).AddMilliseconds(BitConverter.ToUInt32(bytes, 4) / 0.3);

    void WriteError(string message)
    {
        var error = new MemoryStream();
        // Every error carries number 50000, state 1, severity 16 and server name "stub", whereas
        // SQL Server sends the actual error number, severity and server name.
        error.Write(BitConverter.GetBytes(50000));
        error.WriteByte(1);
        error.WriteByte(16);
        byte[] text = Encoding.Unicode.GetBytes(message);
        error.Write(BitConverter.GetBytes((ushort)(text.Length / 2)));
        error.Write(text);
        WriteBVarChar(error, "stub");
        WriteBVarChar(error, "");
        error.Write(BitConverter.GetBytes(1));
        output.WriteByte(0xAA);
        WriteUInt16(error.Length);
        output.Write(error.ToArray());
    }

    void WriteDone(byte token, ushort status, long rows)
    {
        output.WriteByte(token);
        WriteUInt16(status);
        WriteUInt16(0xC1);
        output.Write(BitConverter.GetBytes(rows));
    }

    static void WriteBVarChar(Stream to, string value)
    {
        to.WriteByte((byte)value.Length);
        to.Write(Encoding.Unicode.GetBytes(value));
    }

    void WriteUInt16(long value) => output.Write(BitConverter.GetBytes((ushort)value));

    void WriteUInt16BigEndian(int value)
    {
        output.WriteByte((byte)(value >> 8));
        output.WriteByte((byte)value);
    }
}
