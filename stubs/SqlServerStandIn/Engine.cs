// Stand-in for Microsoft SQL Server used for this project's runs and tests: a small TDS server, not the real thing.
// The tables, kept in memory while it runs, and the conversion of values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// Keeps every table in one static dictionary that callers lock, turns incoming values into column
/// types and appends rows, both for INSERT and for a bulk load message whose column metadata is
/// matched to the named table by column name.
/// </summary>
enum SqlType
{
    Int, BigInt, Float, Bit, DateTime, NVarChar, Guid, VarBinary
}

class Column
{
    public string Name = "";
    public SqlType Type;
    public int Length = -1;   // of nvarchar(n); -1 for MAX
    public bool Nullable = true, Identity, Key;
    public long Seed = 1, Step = 1, Next;
}

class Table
{
    public int Id;
    public string Name;
    public List<Column> Columns;
    public List<object[]> Rows = new List<object[]>();
}

class SqlError : Exception
{
    public int Number;

    public SqlError(int number, string msg) : base(msg) => Number = number;
}

static class Engine
{
    public const string Version = "SqlServerStandIn 14.0: a small in-memory stand-in for Microsoft SQL Server, not the real thing";
    public static readonly Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
    public static int NextId = 1000;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public static Table Find(string n) => Tables.TryGetValue(n, out var t) ? t : throw new SqlError(208, $"Invalid object name '{n}'.");

    public static int Index(Table tb, string c)
    {
        int i = tb.Columns.FindIndex(x => Eq(x.Name, c));
        return i >= 0 ? i : throw new SqlError(207, $"Invalid column name '{c}'.");
    }

    // The BulkLoad message sent after "insert bulk": COLMETADATA, ROWs, DONE.
    public static void BulkLoad(Tds t, Buf r)
    {
        string name = t.BulkTable;
        t.BulkTable = null;
        if (name == null || r.Byte() != 0x81)
            throw new SqlError(4804, "Bulk load data without INSERT BULK before it.");
        var types = new Column[r.U16()];
        for (int i = 0; i < types.Length; i++)
        {
            r.P += 6;
            types[i] = Tds.ReadType(r);
            types[i].Name = r.BVar();
        }
        lock (Tables)
        {
            var tb = Find(name);
            int[] map = types.Select(x => Index(tb, x.Name)).ToArray();
            var rows = new List<object[]>();
            while (r.More && r.Byte() == 0xD1)
            {
                rows.Add(new object[tb.Columns.Count]);
                for (int i = 0; i < map.Length; i++)
                    rows[^1][map[i]] = Conv(Tds.ReadValue(r, types[i]), tb.Columns[map[i]]);
            }
            Add(tb, rows);
            t.InProc = t.More = false;
            t.Done(rows.Count, 0xC3);
        }
    }

    // Appends rows, all or none: fills identity columns, checks NOT NULL and the primary key.
    public static void Add(Table tb, List<object[]> rows)
    {
        var cols = tb.Columns;
        var next = cols.Select(c => c.Next).ToArray();
        Func<object[], string> key = r => string.Join(", ", cols.Select((c, i) => c.Key ? Str(r[i]).ToUpperInvariant() : null).Where(x => x != null));
        var keys = new HashSet<string>(tb.Rows.Select(key));
        foreach (var row in rows)
        {
            for (int i = 0; i < cols.Count; i++)
            {
                if (cols[i].Identity && row[i] == null)
                {
                    row[i] = Conv(next[i], cols[i]);
                    next[i] += cols[i].Step;
                }
                if (row[i] == null && !cols[i].Nullable)
                    throw new SqlError(515, $"Cannot insert the value NULL into column '{cols[i].Name}', table '{tb.Name}'.");
            }
            if (cols.Any(c => c.Key) && !keys.Add(key(row)))
                throw new SqlError(2627, $"Violation of PRIMARY KEY constraint of '{tb.Name}': duplicate key ({key(row)}).");
        }
        // The identity counters advance only once every row is accepted, so a failed insert uses
        // up no values, whereas SQL Server does not give back identity values taken by a failed
        // insert.
        for (int i = 0; i < cols.Count; i++)
            cols[i].Next = next[i];
        tb.Rows.AddRange(rows);
    }

    // Each @name of the statement becomes a quoted literal of its parameter's value.
    public static string Bind(string sql, Dictionary<string, object> args)
    {
        // Unlike SQL Server, which keeps sp_executesql parameters as typed values apart from the
        // statement, each @name here is spliced into the text as a literal, so its value is then
        // read back like any other literal.
        var sb = new StringBuilder();
        int last = 0;
        foreach (var k in Parser.Lex(sql).Where(k => k.K == 'v' && args.ContainsKey(k.S)))
        {
            object v = args[k.S];
            sb.Append(sql, last, k.Pos - last).Append(v == null ? "NULL" : v is string || v is DateTime || v is Guid ? "N'" + Str(v).Replace("'", "''") + "'" : Str(v));
            last = k.End;
        }
        return sb.Append(sql, last, sql.Length - last).ToString();
    }

    public static string Str(object v) => v switch
    {
        bool x => x ? "1" : "0",
        DateTime x => x.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
        Guid x => x.ToString().ToUpperInvariant(),
        double x => x.ToString("R", Inv),
        _ => Convert.ToString(v, Inv),
    };

    // A value in a column's type; strings are read in the invariant culture, else the current one.
    public static object Conv(object v, Column c)
    {
        try
        {
            if (c.Type == SqlType.VarBinary)
                return v == null || v is byte[] ? v : throw new FormatException();
            if (v == null || c.Type == SqlType.NVarChar)
                return v == null ? null : c.Length >= 0 && Str(v).Length > c.Length ? throw new SqlError(8152, $"String data would be truncated in column '{c.Name}'.") : Str(v);
            if (v is string s)
            {
                s = s.Trim();
                v = c.Type == SqlType.DateTime ? Parse(p => DateTime.Parse(s, p)) : c.Type == SqlType.Guid ? Guid.Parse(s)
                    : c.Type == SqlType.Bit ? (s == "1" || Eq(s, "true") ? true : s == "0" || Eq(s, "false") ? false : throw new FormatException())
                    : c.Type == SqlType.Float ? Parse(p => double.Parse(s, NumberStyles.Float, p)) : Parse(p => long.Parse(s, NumberStyles.Integer, p));
            }
            long whole = c.Type > SqlType.BigInt ? 0 : v is double || v is float || v is decimal ? checked((long)Convert.ToDouble(v)) : Convert.ToInt64(v);
            return c.Type switch
            {
                SqlType.Int => checked((int)whole),
                SqlType.BigInt => whole,
                SqlType.Float => Convert.ToDouble(v),
                SqlType.Bit => Convert.ToDouble(v) != 0,
                SqlType.DateTime => (DateTime)v >= new DateTime(1753, 1, 1) ? v : throw new SqlError(242, $"The conversion of the value '{Str(v)}' to data type datetime resulted in an out-of-range value."),
                _ => (Guid)v,
            };
        }
        catch (Exception e) when (!(e is SqlError))
        {
            throw new SqlError(e is OverflowException ? 8115 : 245, $"Conversion failed when converting the value '{Str(v)}' to data type {c.Type.ToString().ToLowerInvariant()}.");
        }
    }

    static object Parse(Func<IFormatProvider, object> f)
    {
        try
        {
            return f(Inv);
        }
        catch (FormatException)
        {
            return f(CultureInfo.CurrentCulture);
        }
    }
}
