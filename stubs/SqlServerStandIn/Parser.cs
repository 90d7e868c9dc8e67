// Stand-in for Microsoft SQL Server used for this project's runs and tests: a small TDS server, not the real thing.
// The few statements understood, each run on the tables as soon as it is parsed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using static Engine;

/// <summary>
/// Cuts a batch into tokens with one regular expression and runs its statements one after another
/// on Engine's tables, sending each result through Tds as soon as that statement ends.
/// </summary>
class Tok
{
    public char K;   // kind, as in Rx; e for the end
    public string S = "";
    public int Pos, End;
}

class Parser
{
    // Tokens by kind (s string, q [name], n number, v @variable, w word, p punctuation); blanks and comments have none.
    static readonly Regex Rx = new Regex(@"\s+|--[^\n]*|/\*.*?\*/|N?'(?<s>(?:[^']|'')*)'|\[(?<q>(?:[^\]]|\]\])*)\]|(?<n>(?:\d+\.?\d*|\.\d+)(?:e[-+]?\d+)?)|(?<v>@[\w@#$]*)|(?<w>[\w#$]+)|(?<p>.)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    static readonly string[] Starts = { "SELECT", "INSERT", "CREATE", "DROP", "ALTER", "DELETE", "SET", "EXEC", "EXECUTE" };
    readonly List<Tok> toks;
    readonly Tds t;
    readonly string sql;
    readonly bool rpc;
    int pos, st;
    bool done;

    Parser(Tds t, string sql, bool rpc)
    {
        (this.t, this.sql, this.rpc) = (t, sql, rpc);
        toks = Lex(sql);
    }

    public static List<Tok> Lex(string sql)
    {
        var l = new List<Tok>();
        foreach (Match m in Rx.Matches(sql))
        {
            char k = "sqnvwp".FirstOrDefault(g => m.Groups[g.ToString()].Success);
            if (k != 0)
                l.Add(new Tok { K = k, Pos = m.Index, End = m.Index + m.Length, S = m.Groups[k.ToString()].Value.Replace(k == 's' ? "''" : "]]", k == 's' ? "'" : "]") });
        }
        l.Add(new Tok { K = 'e', Pos = sql.Length });
        return l;
    }

    // A batch, or the statement of sp_executesql; statements before an error stay done.
    public static void Run(Tds t, string sql, bool rpc)
    {
        t.InProc = rpc;
        var p = new Parser(t, sql, rpc);
        try
        {
            lock (Tables)
            {
                // Each statement runs as soon as it is parsed, so one that is not understood fails
                // only after those before it are done, whereas SQL Server rejects a batch with a
                // syntax error before running any of it.
                while (p.P.K != 'e')
                    p.Statement();
            }
            if (rpc || !p.done)
                t.Token(rpc ? 0xFE : 0xFD, 0, 0, 0);
        }
        catch (SqlError e)
        {
            t.Error(e.Number, e.Message);
            t.Token(rpc ? 0xFE : 0xFD, 2, 0, 0);
        }
    }

    Tok P => toks[pos];
    bool Is(string x) => P.K != 'q' && P.K != 's' && Eq(P.S, x);
    string Ident() => P.K == 'w' || P.K == 'q' ? toks[pos++].S : throw Bad();
    Tok Take(char k) => P.K == k ? toks[pos++] : throw Bad();
    long Long() => (Accept("-") ? -1 : 1) * long.Parse(Take('n').S, CultureInfo.InvariantCulture);

    // Not understood: the statement (from st to the next ";") is named.
    Exception Bad() => new SqlError(102, "The SQL Server stand-in does not support this statement: " + sql[toks[st].Pos..toks.Skip(st + 1).First(x => x.K == 'e' || x.S == ";" && x.K == 'p').Pos].Trim());

    bool Accept(string x)
    {
        bool b = Is(x);
        pos += b ? 1 : 0;
        return b;
    }

    void Expect(string x)
    {
        if (!Accept(x))
            throw Bad();
    }

    // A name, maybe dbo.-qualified or [bracketed]: its last part.
    string Name()
    {
        string n = Ident();
        while (Accept("."))
        {
            Accept(".");
            n = Ident();
        }
        return n;
    }

    // After a statement: the end, ";" or another statement.
    void End()
    {
        if (P.K != 'e' && !Is(";") && !Starts.Any(Is))
            throw Bad();
    }

    void Done(long count, int cmd)
    {
        while (Accept(";"))
        {
        }
        t.More = rpc || P.K != 'e';
        t.Done(count, cmd);
        done = true;
    }

    void Statement()
    {
        st = pos;
        if (Accept(";"))
            return;
        if (Accept("SELECT"))
            Select();
        else if (Accept("INSERT"))
            Insert();
        else if (Accept("ALTER"))
            Alter();
        else if (Accept("EXEC") || Accept("EXECUTE"))
            Exec();
        else if (Accept("CREATE"))
            Create();
        else if (Accept("DROP") && Accept("TABLE") || Accept("DELETE") && (Accept("FROM") || true))
        {
            var tb = Find(Name());
            End();
            bool drop = Eq(toks[st].S, "DROP");
            Done(drop ? -1 : tb.Rows.Count, drop ? 0 : 0xC4);
            if (drop)
                Tables.Remove(tb.Name);
            tb.Rows.Clear();
        }
        else
        {
            // Only FMTONLY and NO_BROWSETABLE are taken here, and any other SET option, such as
            // IDENTITY_INSERT, is an error, though SQL Server accepts them.
            Expect("SET");
            bool fmt = Accept("FMTONLY") ? true : Accept("NO_BROWSETABLE") ? false : throw Bad();
            bool on = Accept("ON") ? true : Accept("OFF") ? false : throw Bad();
            End();
            t.FmtOnly = fmt ? on : t.FmtOnly;
            Done(-1, 0);
        }
    }

    // SELECT [TOP n] * | columns FROM t, or SELECT of values only.
    void Select()
    {
        long top = -1;
        if (Accept("TOP"))
        {
            bool par = Accept("(");
            top = Long();
            if (par)
                Expect(")");
        }
        var vals = new List<object>();
        var names = new List<string>();
        bool star = Accept("*");
        while (!star)
        {
            vals.Add(Expr(out var c));
            names.Add(c);
            if (!Accept(","))
                break;
        }
        bool values = names.Count > 0 && names.All(c => c == null);
        if (!values && (names.Contains(null) || !Accept("FROM")))
            throw Bad();
        if (!values)
        {
            var tb = Find(Name());
            End();
            var idx = star ? Enumerable.Range(0, tb.Columns.Count).ToArray() : names.Select(c => Index(tb, c)).ToArray();
            var cols = idx.Select(i => tb.Columns[i]).ToList();
            t.ColMeta(cols);
            int k = 0;
            for (; !t.FmtOnly && k < tb.Rows.Count && (top < 0 || k < top); k++)
                t.Row(cols, idx.Select(i => tb.Rows[k][i]).ToArray());
            Done(t.FmtOnly ? -1 : k, 0xC1);
            return;
        }
        End();
        var metas = vals.Select(v => new Column
        {
            Type = v switch { long => SqlType.BigInt, double => SqlType.Float, DateTime => SqlType.DateTime, string => SqlType.NVarChar, _ => SqlType.Int },
            Length = v is string x && x.Length <= 4000 ? Math.Max(1, x.Length) : -1,
        }).ToList();
        t.ColMeta(metas);
        if (!t.FmtOnly)
            t.Row(metas, vals.ToArray());
        Done(t.FmtOnly ? -1 : 1, 0xC1);
    }

    // A value (literal, NULL, @@VERSION, @@TRANCOUNT, GETDATE(), OBJECT_ID('t')), or else a column name.
    object Expr(out string col)
    {
        col = null;
        bool neg = Accept("-");
        if (P.K == 'n')
        {
            string x = (neg ? "-" : "") + toks[pos++].S;
            // An integer beyond int becomes bigint and 1.5 becomes float here, where SQL Server
            // would type both as decimal.
            return long.TryParse(x, out long l) ? (l == (int)l ? (object)(int)l : l) : double.Parse(x, CultureInfo.InvariantCulture);
        }
        if (neg)
            throw Bad();
        if (P.K == 's')
            return toks[pos++].S;
        if (Accept("NULL"))
            return null;
        if (Accept("@@VERSION"))
            return Engine.Version;
        // Fixed at 0 because no transaction is ever open here, while SQL Server counts the open
        // ones.
        if (Accept("@@TRANCOUNT"))
            return 0;
        if (Is("GETDATE") && toks[pos + 1].S == "(")
        {
            pos += 2;
            Expect(")");
            return DateTime.Now;
        }
        if (Accept("OBJECT_ID"))
        {
            Expect("(");
            string n = LastPart(Take('s').S);
            Expect(")");
            return Tables.TryGetValue(n, out var tb) ? tb.Id : null;
        }
        col = Name();
        return null;
    }

    public static string LastPart(string s) => Lex(s).LastOrDefault(x => x.K == 'w' || x.K == 'q')?.S ?? "";

    // CREATE TABLE t (c type [NOT NULL] [IDENTITY[(seed, step)]] [PRIMARY KEY], ... [, PRIMARY KEY (c, ...)])
    void Create()
    {
        Expect("TABLE");
        string n = Name();
        var cols = new List<Column>();
        var keys = new List<string>();
        Expect("(");
        do
        {
            if (Accept("CONSTRAINT"))
                Ident();
            if (Accept("PRIMARY"))
            {
                Key();
                Expect("(");
                do
                    keys.Add(Ident());
                while (Accept(","));
                Expect(")");
                continue;
            }
            var c = new Column { Name = Ident() };
            TypeOf(c);
            for (bool more = true; more;)
            {
                if (Accept("IDENTITY"))
                {
                    (c.Identity, c.Nullable) = (true, false);
                    if (Accept("("))
                    {
                        c.Seed = Long();
                        Expect(",");
                        c.Step = Long();
                        Expect(")");
                    }
                }
                else if (Accept("PRIMARY"))
                {
                    Key();
                    keys.Add(c.Name);
                }
                else if (Accept("NOT"))
                {
                    Expect("NULL");
                    c.Nullable = false;
                }
                else
                    more = Accept("NULL");
            }
            cols.Add(c);
        }
        while (Accept(","));
        Expect(")");
        End();
        if (Tables.ContainsKey(n))
            throw new SqlError(2714, $"There is already an object named '{n}' in the database.");
        var tb = new Table { Name = n, Columns = cols, Id = NextId++ };
        foreach (var c in keys.Select(k => cols[Index(tb, k)]))
            (c.Key, c.Nullable) = (true, false);
        cols.ForEach(c => c.Next = c.Seed);
        Tables[n] = tb;
        Done(-1, 0);
    }

    void Key()
    {
        Expect("KEY");
        if (!Accept("CLUSTERED"))
            Accept("NONCLUSTERED");
    }

    void TypeOf(Column c)
    {
        string ty = Ident().ToUpperInvariant();
        int len = 1;
        if (Accept("("))
        {
            len = Accept("MAX") ? -1 : (int)Long();
            if (Accept(","))
                Long();
            Expect(")");
        }
        // DECIMAL, NUMERIC and MONEY are kept as float with precision and scale ignored, SMALLINT
        // and TINYINT get the full int range and DATE keeps a time, unlike their exact types in
        // SQL Server.
        c.Type = ty switch
        {
            "INT" or "SMALLINT" or "TINYINT" => SqlType.Int,
            "BIGINT" => SqlType.BigInt,
            "FLOAT" or "REAL" or "DECIMAL" or "NUMERIC" or "MONEY" => SqlType.Float,
            "BIT" => SqlType.Bit,
            "DATETIME" or "DATE" or "DATETIME2" or "SMALLDATETIME" => SqlType.DateTime,
            "NVARCHAR" or "VARCHAR" or "NCHAR" or "CHAR" or "TEXT" or "NTEXT" => SqlType.NVarChar,
            "UNIQUEIDENTIFIER" => SqlType.Guid,
            "VARBINARY" => SqlType.VarBinary,
            _ => throw new SqlError(2715, $"Column '{c.Name}': the stand-in does not know the data type {ty}."),
        };
        // An nvarchar longer than 4000 becomes MAX here, whereas SQL Server refuses nvarchar(n)
        // with n above 4000.
        c.Length = c.Type != SqlType.NVarChar || ty.EndsWith("TEXT") || len > 4000 ? -1 : len;
    }

    // ALTER TABLE t ALTER COLUMN c type [NOT NULL]: all stored values are converted, or none.
    void Alter()
    {
        Expect("TABLE");
        var tb = Find(Name());
        Expect("ALTER");
        Expect("COLUMN");
        var nc = new Column { Name = Ident() };
        TypeOf(nc);
        nc.Nullable = !Accept("NOT");
        if (!Accept("NULL") && !nc.Nullable)
            throw Bad();
        End();
        int i = Index(tb, nc.Name);
        var vals = tb.Rows.Select(r => Conv(r[i], nc)).ToList();
        if (!nc.Nullable && vals.Contains(null))
            throw new SqlError(515, $"Cannot insert the value NULL into column '{nc.Name}', table '{tb.Name}'.");
        var c = tb.Columns[i];
        (c.Type, c.Length, c.Nullable) = (nc.Type, nc.Length, nc.Nullable);
        for (int k = 0; k < vals.Count; k++)
            tb.Rows[k][i] = vals[k];
        Done(-1, 0);
    }

    // INSERT [INTO] t [(columns)] VALUES (...)[, (...)], or "insert bulk t (...) with (...)".
    void Insert()
    {
        bool bulk = Accept("BULK");
        if (!bulk)
            Accept("INTO");
        var tb = Find(Name());
        var cols = tb.Columns;
        var map = Enumerable.Range(0, cols.Count).Where(i => !cols[i].Identity).ToArray();
        if (bulk)
        {
            Skip();
            if (Accept("WITH"))
                Skip();
            End();
            t.BulkTable = tb.Name;
            Done(-1, 0);
            return;
        }
        if (Accept("("))
        {
            var names = new List<string>();
            do
                names.Add(Ident());
            while (Accept(","));
            Expect(")");
            map = names.Select(x => Index(tb, x)).ToArray();
        }
        Expect("VALUES");
        var rows = new List<object[]>();
        do
        {
            Expect("(");
            var vals = new List<object>();
            do
            {
                vals.Add(Expr(out string c));
                if (c != null)
                    throw Bad();
            }
            while (Accept(","));
            Expect(")");
            if (vals.Count != map.Length)
                throw new SqlError(110, "The numbers of values and of columns in the INSERT differ.");
            rows.Add(new object[cols.Count]);
            for (int j = 0; j < map.Length; j++)
                rows[^1][map[j]] = Conv(vals[j], cols[map[j]]);
        }
        while (Accept(","));
        End();
        // With no SET IDENTITY_INSERT, an identity column can never be given a value here, which
        // SQL Server allows once that option is on.
        if (map.Any(i => cols[i].Identity))
            throw new SqlError(544, $"Cannot insert explicit value for identity column in table '{tb.Name}'.");
        Add(tb, rows);
        Done(rows.Count, 0xC3);
    }

    void Skip()
    {
        Expect("(");
        for (int d = 1; d > 0; pos++)
            d += P.K == 'e' ? throw Bad() : Is("(") ? 1 : Is(")") ? -1 : 0;
    }

    // Only "exec ..sp_tablecollations_100 N't'" of SqlBulkCopy, which reads the 4th column.
    void Exec()
    {
        string proc = "";
        while (P.K != 's' && P.K != 'e')
            proc = toks[pos++].S;
        var tb = Eq(proc, "sp_tablecollations_100") ? Find(LastPart(Take('s').S)) : throw Bad();
        End();
        // tds_collation is always null and collation_name is fixed for every nvarchar column,
        // where SQL Server reports each column's own collation.
        var cols = new[] { "colid", "name", "tds_collation", "collation_name" }.Select(x => new Column { Name = x, Type = x == "colid" ? SqlType.Int : SqlType.NVarChar, Length = 128 }).ToList();
        t.ColMeta(cols);
        for (int i = 0; i < tb.Columns.Count; i++)
            t.Row(cols, new object[] { i + 1, tb.Columns[i].Name, null, tb.Columns[i].Type == SqlType.NVarChar ? "SQL_Latin1_General_CP1_CI_AS" : null });
        Done(tb.Columns.Count, 0xC1);
    }
}
