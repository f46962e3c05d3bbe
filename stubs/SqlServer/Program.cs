// Stand-in for SQL Server, for running and testing the document register where no SQL Server can be had.
// It speaks the part of TDS 7.4 that Mono's System.Data.SqlClient uses for this program (PRELOGIN without
// encryption, LOGIN7, SQL batches, RPC sp_executesql) on 127.0.0.1 and hands every statement to SQLite.
// What SQLite lacks of the dialect the program's queries use (ISNUMERIC, CONVERT, LIKE with character
// classes) is given to SQLite as functions.
// Usage: dotnet SqlServer.dll PORT [file.sql ...]   (the files run first: the schema, then data)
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
using Microsoft.Data.Sqlite;

static class Program
{
    class Result
    {
        public string[] Names, Types;
        public int[] Scales;
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>
    /// Every connection shares this one in-memory SQLite database, and Execute runs statements one
    /// at a time under its lock. SQL Server, by contrast, gives each connection its own session and
    /// runs sessions side by side.
    /// </summary>
    static readonly SqliteConnection Db = new SqliteConnection("Data Source=:memory:");
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly byte[] Collation = { 0x19, 0x04, 0xD0, 0x00, 0x00 }; // Cyrillic_General_CI_AS

    static int Main(string[] args)
    {
        Db.Open();
        Db.CreateFunction("ISNUMERIC", (object v) => IsNumeric(v) ? 1 : 0);
        Db.CreateFunction("CONVERT", (string type, object v) => ConvertTo(type, v, null));
        Db.CreateFunction("CONVERT", (string type, object v, object style) => ConvertTo(type, v, style));
        Db.CreateFunction("like", (object pattern, object v) => Like(pattern, v));
        foreach (var file in args.Skip(1))
        {
            try { Execute(File.ReadAllText(file), new List<KeyValuePair<string, object>>(), out _); }
            catch (Exception e) { Console.Error.WriteLine(file + ": " + e.Message); return 1; }
        }
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            try
            {
                byte type;
                // PRELOGIN gets one fixed reply whatever the client sends. An attention is
                // acknowledged without cancelling anything, since each batch has already been
                // answered in full before the next message is read.
                for (byte[] m; (m = Read(stream, out type)) != null;)
                    Send(stream, type switch
                    {
                        0x12 => new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 },
                        0x10 => Login(m),
                        0x01 => Answer(m, false),
                        0x03 => Answer(m, true),
                        0x06 => Done(0xFD, 0x20, 0),
                        _ => Error("TDS message type " + type + " is not supported by the stand-in."),
                    });
            }
            catch (IOException) { }
        }
    }

    static byte[] Read(Stream s, out byte type)
    {
        var body = new MemoryStream();
        var head = new byte[8];
        type = 0;
        while (true)
        {
            if (s.ReadAtLeast(head, 8, false) < 8) return null;
            type = head[0];
            var part = new byte[(head[2] << 8 | head[3]) - 8];
            s.ReadExactly(part);
            body.Write(part);
            if ((head[1] & 1) != 0) return body.ToArray();
        }
    }

    static void Send(Stream s, byte[] data)
    {
        const int size = 4096 - 8;
        byte id = 1;
        for (int at = 0; ; at += size)
        {
            int n = Math.Min(size, data.Length - at);
            bool last = at + n >= data.Length;
            s.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
            s.Write(data, at, n);
            if (last) return;
        }
    }

    static byte[] BVar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

    static void EnvChange(BinaryWriter w, byte type, byte[] now, byte[] old)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + now.Length + old.Length));
        w.Write(type);
        w.Write(now);
        w.Write(old);
    }

    static byte[] Login(byte[] m)
    {
        // Only the database name is read from LOGIN7; user name and password are never checked,
        // unlike SQL Server, which refuses a login it cannot authenticate.
        var database = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        EnvChange(w, 1, BVar(database), BVar("master"));
        EnvChange(w, 7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
        var name = BVar("SQL Server stand-in");
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + name.Length + 4));
        w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
        w.Write(name);
        w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        EnvChange(w, 4, BVar("4096"), BVar("4096"));
        w.Write(Done(0xFD, 0, 0));
        return ms.ToArray();
    }

    static byte[] Done(byte token, int status, long count)
    {
        var b = new byte[13];
        b[0] = token;
        BitConverter.TryWriteBytes(b.AsSpan(1), (ushort)status);
        BitConverter.TryWriteBytes(b.AsSpan(5), count);
        return b;
    }

    /// <summary>
    /// Every failure is sent with one fixed error number, state and severity, carrying only the
    /// exception's message, whereas SQL Server sends the number and state of the actual error.
    /// </summary>
    static byte[] Error(string message)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        var text = Encoding.Unicode.GetBytes(message);
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
        w.Write(50000);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)message.Length);
        w.Write(text);
        w.Write((byte)0);
        w.Write((byte)0);
        w.Write(1);
        w.Write(Done(0xFD, 0x02, 0));
        return ms.ToArray();
    }

    // A SQL batch is the statement's text; an RPC is sp_executesql with the statement, the parameters'
    // declarations and their values. Both start with ALL_HEADERS, whose first four bytes give its length.
    static byte[] Answer(byte[] m, bool rpc)
    {
        try
        {
            int at = BitConverter.ToInt32(m, 0);
            string sql;
            var parameters = new List<KeyValuePair<string, object>>();
            if (!rpc)
                sql = Encoding.Unicode.GetString(m, at, m.Length - at);
            else
            {
                int nameLength = BitConverter.ToUInt16(m, at);
                at += 2;
                var name = nameLength == 0xFFFF ? "sp_" + BitConverter.ToUInt16(m, at) : Encoding.Unicode.GetString(m, at, nameLength * 2);
                // Only sp_executesql is served, while SQL Server would run any procedure that
                // exists.
                if (name != "sp_10" && !name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException("Could not find stored procedure '" + name + "'.");
                at += (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
                while (at < m.Length)
                {
                    var parameter = Encoding.Unicode.GetString(m, at + 1, m[at] * 2);
                    at += 1 + m[at] * 2 + 1;
                    parameters.Add(new KeyValuePair<string, object>(parameter, ReadValue(m, ref at)));
                }
                sql = (string)parameters[0].Value;
                parameters.RemoveRange(0, Math.Min(2, parameters.Count));
            }
            var results = Execute(sql, parameters, out int affected);
            return Encode(results, affected, rpc);
        }
        catch (Exception e)
        {
            return Error(e.Message);
        }
    }

    static object ReadValue(byte[] m, ref int at)
    {
        byte type = m[at++];
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6D: // FLTN
            {
                int length = m[at + 1];
                at += 2 + length;
                if (length == 0) return null;
                if (type == 0x6D) return length == 4 ? BitConverter.ToSingle(m, at - 4) : BitConverter.ToDouble(m, at - 8);
                return length switch
                {
                    1 => (long)m[at - 1],
                    2 => (long)BitConverter.ToInt16(m, at - 2),
                    4 => (long)BitConverter.ToInt32(m, at - 4),
                    _ => BitConverter.ToInt64(m, at - 8),
                };
            }
            case 0x6A: // DECIMALN
            case 0x6C: // NUMERICN
            {
                byte scale = m[at + 2], length = m[at + 3];
                at += 4 + length;
                if (length == 0) return null;
                var magnitude = new byte[16];
                Array.Copy(m, at - length + 1, magnitude, 0, length - 1);
                var d = new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4),
                    BitConverter.ToInt32(magnitude, 8), m[at - length] == 0, scale);
                return d == decimal.Truncate(d) ? (long)d : (double)d;
            }
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
            {
                int max = BitConverter.ToUInt16(m, at);
                at += 2 + 5;
                if (max != 0xFFFF)
                {
                    int length = BitConverter.ToUInt16(m, at);
                    at += 2;
                    if (length == 0xFFFF) return null;
                    at += length;
                    return Encoding.Unicode.GetString(m, at - length, length);
                }
                ulong total = BitConverter.ToUInt64(m, at);
                at += 8;
                if (total == ulong.MaxValue) return null;
                var text = new MemoryStream();
                for (int chunk; (chunk = BitConverter.ToInt32(m, at)) != 0; at += chunk)
                    text.Write(m, at += 4, chunk);
                at += 4;
                return Encoding.Unicode.GetString(text.ToArray());
            }
            default:
                // Only integer, bit, float, decimal and Unicode string parameters are read; SQL
                // Server also accepts dates, binary and other types.
                throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in.");
        }
    }

    static List<Result> Execute(string sql, List<KeyValuePair<string, object>> parameters, out int affected)
    {
        var results = new List<Result>();
        lock (Db)
        {
            using var command = Db.CreateCommand();
            // CONVERT's first argument is a type name, which SQLite would read as a column: pass it as text.
            command.CommandText = Regex.Replace(sql, @"\bCONVERT\s*\(\s*(\w+(\s*\(\s*\w+\s*\))?)\s*,", "CONVERT('$1',", RegexOptions.IgnoreCase);
            foreach (var p in parameters)
                command.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0) continue;
                int n = reader.FieldCount;
                var result = new Result { Names = new string[n], Types = new string[n], Scales = new int[n] };
                var declared = new string[n];
                for (int i = 0; i < n; i++)
                {
                    result.Names[i] = reader.GetName(i);
                    declared[i] = reader.GetDataTypeName(i);
                }
                while (reader.Read())
                {
                    var row = new object[n];
                    for (int i = 0; i < n; i++)
                    {
                        row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        // Where SQLite declares no type, a column's type comes from its first
                        // non-null value, whereas SQL Server gives every result column one
                        // declared type.
                        if (result.Types[i] == null && row[i] != null) result.Types[i] = TypeOf(declared[i], row[i]);
                    }
                    result.Rows.Add(row);
                }
                for (int i = 0; i < n; i++)
                {
                    result.Types[i] ??= TypeOf(declared[i], null);
                    if (result.Types[i] == "decimal")
                        result.Scales[i] = result.Rows.Where(r => r[i] != null).Select(r => (decimal.GetBits(ToDecimal(r[i]))[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max();
                }
                results.Add(result);
            } while (reader.NextResult());
            affected = reader.RecordsAffected;
        }
        return results;
    }

    // Where a column has no declared type, SQLite names the storage class of its value instead.
    static string TypeOf(string declared, object sample)
    {
        var t = declared.ToLowerInvariant();
        if (t == "integer" || t == "real" || t == "text" || t == "blob")
            return sample switch { long _ => "bigint", double _ => "float", byte[] _ => "varbinary", _ => "nvarchar" };
        if (t.StartsWith("bit")) return "bit";
        if (t.StartsWith("bigint")) return "bigint";
        if (t.Contains("int")) return "int";
        if (t.StartsWith("decimal") || t.StartsWith("numeric")) return "decimal";
        if (t.Contains("date")) return "datetime";
        if (t.StartsWith("float") || t.StartsWith("real")) return "float";
        if (t.Contains("binary") || t.StartsWith("image")) return "varbinary";
        return "nvarchar";
    }

    static decimal ToDecimal(object v) => v is string s ? decimal.Parse(s, NumberStyles.Float, Inv) : Convert.ToDecimal(v, Inv);

    /// <summary>
    /// Every column is sent as nullable, text as nvarchar(max) and decimals with precision 38,
    /// whatever size was declared, so the result metadata differs from what SQL Server would send.
    /// </summary>
    static byte[] Encode(List<Result> results, int affected, bool rpc)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        foreach (var result in results)
        {
            w.Write((byte)0x81);
            w.Write((ushort)result.Names.Length);
            for (int i = 0; i < result.Names.Length; i++)
            {
                w.Write(0u);
                w.Write((ushort)1); // nullable
                switch (result.Types[i])
                {
                    case "bit": w.Write(new byte[] { 0x68, 1 }); break;
                    case "int": w.Write(new byte[] { 0x26, 4 }); break;
                    case "bigint": w.Write(new byte[] { 0x26, 8 }); break;
                    case "decimal": w.Write(new byte[] { 0x6A, 17, 38, (byte)result.Scales[i] }); break;
                    case "datetime": w.Write(new byte[] { 0x6F, 8 }); break;
                    case "float": w.Write(new byte[] { 0x6D, 8 }); break;
                    case "varbinary": w.Write(new byte[] { 0xA5, 0xFF, 0xFF }); break;
                    default: w.Write(new byte[] { 0xE7, 0xFF, 0xFF }); w.Write(Collation); break;
                }
                w.Write(BVar(result.Names[i]));
            }
            foreach (var row in result.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                    WriteValue(w, result.Types[i], result.Scales[i], row[i]);
            }
            w.Write(Done(rpc ? (byte)0xFF : (byte)0xFD, 0x11, result.Rows.Count));
        }
        if (rpc)
        {
            w.Write((byte)0x79);
            w.Write(0);
        }
        w.Write(Done(rpc ? (byte)0xFE : (byte)0xFD, affected >= 0 ? 0x10 : 0, Math.Max(affected, 0)));
        return ms.ToArray();
    }

    static void WriteValue(BinaryWriter w, string type, int scale, object v)
    {
        if (v == null)
        {
            if (type == "nvarchar" || type == "varbinary") w.Write(ulong.MaxValue);
            else w.Write((byte)0);
            return;
        }
        switch (type)
        {
            case "bit": w.Write((byte)1); w.Write((byte)(Convert.ToInt64(v, Inv) != 0 ? 1 : 0)); break;
            case "int": w.Write((byte)4); w.Write(Convert.ToInt32(v, Inv)); break;
            case "bigint": w.Write((byte)8); w.Write(Convert.ToInt64(v, Inv)); break;
            case "float": w.Write((byte)8); w.Write(Convert.ToDouble(v, Inv)); break;
            case "decimal":
                var scaled = decimal.Truncate(Math.Round(ToDecimal(v), scale) * (decimal)Math.Pow(10, scale));
                var bits = decimal.GetBits(Math.Abs(scaled));
                w.Write((byte)17);
                w.Write((byte)(scaled < 0 ? 0 : 1));
                w.Write(bits[0]); w.Write(bits[1]); w.Write(bits[2]); w.Write(0);
                break;
            case "datetime":
                var date = DateTime.Parse(Convert.ToString(v, Inv), Inv);
                w.Write((byte)8);
                w.Write((date.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            default: // nvarchar(max) and varbinary(max) go as one PLP chunk
                var bytes = v as byte[] ?? (type == "varbinary" ? Encoding.UTF8 : Encoding.Unicode).GetBytes(Convert.ToString(v, Inv));
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                w.Write(0);
                break;
        }
    }

    static bool IsNumeric(object v)
    {
        if (v is long || v is double) return true;
        var s = (v as string)?.Trim();
        // Only a leading dollar sign is allowed for, while SQL Server's ISNUMERIC also accepts
        // other currency symbols.
        return s != null && double.TryParse(s.StartsWith("$") ? s.Substring(1) : s, NumberStyles.Float | NumberStyles.AllowThousands, Inv, out _);
    }

    // CONVERT(int, x) and CONVERT(VarChar(n), x[, 104]), where style 104 writes a date as dd.mm.yyyy.
    static object ConvertTo(string type, object v, object style)
    {
        if (v == null || v is DBNull) return null;
        var t = type.ToLowerInvariant();
        if (t.Contains("int"))
        {
            if (v is long || v is double) return (long)Math.Truncate(Convert.ToDouble(v, Inv));
            var s = Convert.ToString(v, Inv).Trim();
            if (s == "") return 0L;
            if (long.TryParse(s, NumberStyles.Integer, Inv, out var n)) return n;
            throw new InvalidCastException("Conversion failed when converting the varchar value '" + v + "' to data type int.");
        }
        if (t.Contains("char"))
        {
            var text = Convert.ToString(v, Inv);
            if (style != null && !(style is DBNull) && Convert.ToInt64(style, Inv) == 104 && DateTime.TryParse(text, Inv, DateTimeStyles.None, out var date))
                text = date.ToString("dd.MM.yyyy", Inv);
            var size = Regex.Match(t, @"\d+");
            return size.Success && text.Length > int.Parse(size.Value) ? text.Substring(0, int.Parse(size.Value)) : text;
        }
        // Only integer and character targets and only style 104 are handled here, while SQL
        // Server's CONVERT supports many more.
        throw new NotSupportedException("CONVERT to " + type + " is not supported by the stand-in.");
    }

    // SQL Server's LIKE: % and _ as in SQLite, and [set], [^set] and [a-z] character classes, ignoring case.
    static object Like(object pattern, object v)
    {
        if (!(pattern is string p) || v == null || v is DBNull) return null;
        var re = new StringBuilder("^");
        for (int i = 0; i < p.Length; i++)
        {
            int close;
            if (p[i] == '%') re.Append(".*");
            else if (p[i] == '_') re.Append('.');
            else if (p[i] == '[' && (close = p.IndexOf(']', i + 1)) > i + 1)
            {
                var set = p.Substring(i + 1, close - i - 1);
                bool not = set.StartsWith("^") && set.Length > 1;
                if (not) set = set.Substring(1);
                re.Append(not ? "[^" : "[").Append(Regex.Replace(set, @"[\\\[\]^]|^-|-$", c => "\\" + c.Value)).Append(']');
                i = close;
            }
            else re.Append(Regex.Escape(p[i].ToString()));
        }
        re.Append('$');
        return Regex.IsMatch(Convert.ToString(v, Inv), re.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline) ? 1 : 0;
    }
}
