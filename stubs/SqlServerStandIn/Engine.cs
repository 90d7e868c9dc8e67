// Stand-in for Microsoft SQL Server used for this project's runs and tests: a small TDS server, not the real thing.
// This file: the tables kept in memory, running a batch, and value conversion.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

enum SqlType
{
    Int, BigInt, Float, Bit, DateTime, NVarChar, Guid
}

class Column
{
    public string Name;
    public SqlType Type;
    public int Length = -1;   // nvarchar(n); -1 is MAX
    public bool Nullable = true, Identity, Key;
    public long Seed = 1, Step = 1, Next;

    public Column As(string name)
    {
        var c = (Column)MemberwiseClone();
        c.Name = name;
        return c;
    }
}

class Table
{
    public int Id;
    public string Name;
    public List<Column> Columns = new List<Column>();
    public List<object[]> Rows = new List<object[]>();
}

class SqlError : Exception
{
    public int Number;

    public SqlError(int number, string msg) : base(msg)
    {
        Number = number;
    }
}

class Session
{
    public bool FmtOnly;
    public string BulkTable;   // set by "insert bulk", used by the BulkLoad message after it
}

static class Engine
{
    public const string Version = "SqlServerStandIn 14.0 - an in-memory stand-in for Microsoft SQL Server (TDS 7.4) used for this project's runs and tests; not the real thing";
    public static readonly Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
    public static int NextId = 1000;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Runs a SQL batch (or the statement of sp_executesql when rpc), writing result tokens to t.
    public static void Run(Tds t, Session s, string sql, bool rpc)
    {
        t.InProc = rpc;
        try
        {
            var list = new Parser(sql, s).Batch();
            for (int i = 0; i < list.Count; i++)
            {
                t.More = rpc || i < list.Count - 1;
                lock (Tables)
                {
                    list[i](t);
                }
            }
            if (rpc || list.Count == 0)
            {
                t.Token(rpc ? 0xFE : 0xFD, 0, 0, 0);
            }
        }
        catch (SqlError e)
        {
            t.Error(e.Number, e.Message);
            t.Token(rpc ? 0xFE : 0xFD, 2, 0, 0);
        }
    }

    // The BulkLoad message that SqlBulkCopy sends after "insert bulk": COLMETADATA, ROW tokens, DONE.
    public static void BulkLoad(Tds t, Session s, byte[] p)
    {
        t.InProc = t.More = false;
        string name = s.BulkTable;
        s.BulkTable = null;
        var r = new Buf(p);
        if (name == null || r.Byte() != 0x81)
        {
            throw new SqlError(4804, "Bulk load data came without an INSERT BULK statement before it.");
        }
        int n = r.U16();
        var wires = new Wire[n];
        var names = new string[n];
        for (int i = 0; i < n; i++)
        {
            r.P += 6;
            wires[i] = Tds.ReadType(r);
            names[i] = r.BVar();
        }
        lock (Tables)
        {
            var tb = Find(name);
            int[] map = names.Select(x => Index(tb, x)).ToArray();
            var rows = new List<object[]>();
            while (r.More && r.Byte() == 0xD1)
            {
                var row = new object[tb.Columns.Count];
                for (int i = 0; i < n; i++)
                {
                    row[map[i]] = Conv(Tds.ReadValue(r, wires[i]), tb.Columns[map[i]]);
                }
                rows.Add(row);
            }
            Add(tb, rows);
            t.Done(rows.Count, 0xC3);
        }
    }

    public static Table Find(string n) => Tables.TryGetValue(n, out var t) ? t : throw new SqlError(208, $"Invalid object name '{n}'.");

    public static int Index(Table tb, string c)
    {
        int i = tb.Columns.FindIndex(x => x.Name.Equals(c, StringComparison.OrdinalIgnoreCase));
        return i >= 0 ? i : throw new SqlError(207, $"Invalid column name '{c}'.");
    }

    // Appends rows, all or none: fills identity columns, checks NOT NULL and the primary key.
    public static void Add(Table tb, List<object[]> rows)
    {
        var cols = tb.Columns;
        var next = cols.Select(c => c.Next).ToArray();
        bool keyed = cols.Any(c => c.Key);
        var keys = new HashSet<string>(keyed ? tb.Rows.Select(Key(tb)) : new string[0]);
        foreach (var row in rows)
        {
            for (int i = 0; i < cols.Count; i++)
            {
                var c = cols[i];
                if (c.Identity && row[i] == null)
                {
                    row[i] = Conv(next[i], c);
                    next[i] += c.Step;
                }
                if (row[i] == null && !c.Nullable)
                {
                    throw new SqlError(515, $"Cannot insert the value NULL into column '{c.Name}', table '{tb.Name}'; column does not allow nulls. INSERT fails.");
                }
            }
            if (keyed && !keys.Add(Key(tb)(row)))
            {
                throw new SqlError(2627, $"Violation of PRIMARY KEY constraint 'PK_{tb.Name}'. Cannot insert duplicate key in object 'dbo.{tb.Name}'. The duplicate key value is ({Key(tb)(row)}).");
            }
        }
        for (int i = 0; i < cols.Count; i++)
        {
            cols[i].Next = next[i];
        }
        tb.Rows.AddRange(rows);
    }

    static Func<object[], string> Key(Table tb) => row => string.Join(", ", tb.Columns.Select((c, i) => c.Key ? Str(row[i]).ToUpperInvariant() : null).Where(x => x != null));

    // @name -> a quoted literal of the parameter's value.
    public static string Bind(string sql, Dictionary<string, object> args)
    {
        var sb = new StringBuilder();
        int last = 0;
        foreach (var k in Parser.Lex(sql))
        {
            if (k.K == 'v' && args.TryGetValue(k.S, out object v))
            {
                sb.Append(sql, last, k.Pos - last).Append(Literal(v));
                last = k.End;
            }
        }
        return sb.Append(sql, last, sql.Length - last).ToString();
    }

    static string Literal(object v) => v switch
    {
        null => "NULL",
        string x => "N'" + x.Replace("'", "''") + "'",
        bool x => x ? "1" : "0",
        DateTime x => "'" + x.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", Inv) + "'",
        Guid x => "'" + x + "'",
        double x => x.ToString("R", Inv),
        float x => x.ToString("R", Inv),
        _ => Convert.ToString(v, Inv),
    };

    public static string Str(object v) => v switch
    {
        null => "NULL",
        string x => x,
        bool x => x ? "1" : "0",
        DateTime x => x.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
        Guid x => x.ToString().ToUpperInvariant(),
        double x => x.ToString("R", Inv),
        _ => Convert.ToString(v, Inv),
    };

    static string TypeName(SqlType t) => t == SqlType.Guid ? "uniqueidentifier" : t.ToString().ToLowerInvariant();

    // A value converted to a column's type; strings are read with the invariant culture, then the current one.
    public static object Conv(object v, Column c)
    {
        if (v == null)
        {
            return null;
        }
        try
        {
            switch (c.Type)
            {
                case SqlType.NVarChar:
                    string s = Str(v);
                    if (c.Length >= 0 && s.Length > c.Length)
                    {
                        throw new SqlError(8152, $"String or binary data would be truncated in column '{c.Name}'.");
                    }
                    return s;
                case SqlType.Int:
                    return checked((int)Whole(v));
                case SqlType.BigInt:
                    return Whole(v);
                case SqlType.Float:
                    return v is string f ? Parse(f, (a, p) => double.Parse(a, NumberStyles.Float, p)) : Convert.ToDouble(v, Inv);
                case SqlType.Bit:
                    if (v is string b)
                    {
                        b = b.Trim();
                        return b == "1" || b.Equals("true", StringComparison.OrdinalIgnoreCase) ? true
                            : b == "0" || b.Equals("false", StringComparison.OrdinalIgnoreCase) ? false : throw new FormatException();
                    }
                    return Convert.ToDouble(v, Inv) != 0;
                case SqlType.DateTime:
                    return v is string d ? Parse(d, (a, p) => DateTime.Parse(a, p)) : (DateTime)v;
                default:
                    return v is string g ? Guid.Parse(g.Trim()) : (Guid)v;
            }
        }
        catch (OverflowException)
        {
            throw new SqlError(8115, $"Arithmetic overflow error converting '{Str(v)}' to data type {TypeName(c.Type)}.");
        }
        catch (Exception e) when (!(e is SqlError))
        {
            throw new SqlError(245, $"Conversion failed when converting the value '{Str(v)}' to data type {TypeName(c.Type)}.");
        }
    }

    static long Whole(object v) => v switch
    {
        string x => Parse(x, (a, p) => long.Parse(a, NumberStyles.Integer, p)),
        double x => checked((long)x),
        float x => checked((long)x),
        decimal x => (long)x,
        bool x => x ? 1 : 0,
        _ => Convert.ToInt64(v, Inv),
    };

    static T Parse<T>(string s, Func<string, IFormatProvider, T> f)
    {
        try
        {
            return f(s.Trim(), Inv);
        }
        catch (FormatException)
        {
            return f(s.Trim(), CultureInfo.CurrentCulture);
        }
    }
}
