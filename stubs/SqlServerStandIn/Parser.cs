// Stand-in for Microsoft SQL Server used for this project's runs and tests: a small TDS server, not the real thing.
// This file: the few statements understood, each parsed into an action run later against the tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

class Tok
{
    public char K;   // w word, q [quoted] name, s string, n number, v @variable, p punctuation, e end
    public string S = "";
    public int Pos, End;
}

class Parser
{
    static readonly string[] Starts = { "SELECT", "INSERT", "CREATE", "DROP", "ALTER", "DELETE", "SET", "EXEC", "EXECUTE" };
    readonly List<Tok> toks;
    readonly string sql;
    readonly Session s;
    int pos;

    public Parser(string sql, Session s)
    {
        this.sql = sql;
        this.s = s;
        toks = Lex(sql);
    }

    Tok P => toks[pos];
    bool Is(string x) => P.K != 'q' && P.K != 's' && string.Equals(P.S, x, StringComparison.OrdinalIgnoreCase);
    static void Fail() => throw new SqlError(102, "syntax");

    bool Accept(string x)
    {
        if (!Is(x))
        {
            return false;
        }
        pos++;
        return true;
    }

    void Expect(string x)
    {
        if (!Accept(x))
        {
            Fail();
        }
    }

    Tok Take(char k)
    {
        if (P.K != k)
        {
            Fail();
        }
        return toks[pos++];
    }

    string Ident() => P.K == 'w' || P.K == 'q' ? toks[pos++].S : throw new SqlError(102, "syntax");

    // A name that may be dbo.-qualified or [bracketed]: its last part.
    string Name()
    {
        string n = Ident();
        while (Accept("."))
        {
            while (Accept("."))
            {
            }
            n = Ident();
        }
        return n;
    }

    long Long()
    {
        bool neg = Accept("-");
        long v = long.Parse(Take('n').S, CultureInfo.InvariantCulture);
        return neg ? -v : v;
    }

    public List<Action<Tds>> Batch()
    {
        var list = new List<Action<Tds>>();
        while (P.K != 'e')
        {
            if (Accept(";"))
            {
                continue;
            }
            int st = pos;
            try
            {
                list.Add(Statement());
                if (P.K != 'e' && !Is(";") && !Starts.Any(Is))
                {
                    Fail();
                }
            }
            catch (SqlError e) when (e.Number == 102)
            {
                int end = toks.FindIndex(st, x => x.K == 'e' || x.K == 'p' && x.S == ";");
                string text = sql.Substring(toks[st].Pos, toks[end].Pos - toks[st].Pos).Trim();
                throw new SqlError(102, "The SQL Server stand-in does not support this statement: " + text);
            }
        }
        return list;
    }

    Action<Tds> Statement()
    {
        if (Accept("SELECT"))
        {
            return Select();
        }
        if (Accept("CREATE"))
        {
            Expect("TABLE");
            return Create();
        }
        if (Accept("DROP"))
        {
            Expect("TABLE");
            string n = Name();
            return t =>
            {
                Engine.Tables.Remove(Engine.Find(n).Name);
                t.Done(-1, 0);
            };
        }
        if (Accept("ALTER"))
        {
            return Alter();
        }
        if (Accept("INSERT"))
        {
            return Accept("BULK") ? Bulk() : Insert();
        }
        if (Accept("DELETE"))
        {
            Accept("FROM");
            string n = Name();
            return t =>
            {
                var tb = Engine.Find(n);
                int c = tb.Rows.Count;
                tb.Rows.Clear();
                t.Done(c, 0xC4);
            };
        }
        if (Accept("SET"))
        {
            bool fmt = Accept("FMTONLY");
            if (!fmt)
            {
                Expect("NO_BROWSETABLE");
            }
            bool on = Accept("ON");
            if (!on)
            {
                Expect("OFF");
            }
            return t =>
            {
                s.FmtOnly = fmt ? on : s.FmtOnly;
                t.Done(-1, 0);
            };
        }
        if (Accept("EXEC") || Accept("EXECUTE"))
        {
            return Exec();
        }
        Fail();
        return null;
    }

    Action<Tds> Select()
    {
        long top = -1;
        if (Accept("TOP"))
        {
            bool par = Accept("(");
            top = Long();
            if (par)
            {
                Expect(")");
            }
        }
        var metas = new List<Column>();
        var vals = new List<Func<object>>();
        var cols = new List<(string Name, string As)>();
        bool star = Accept("*");
        while (!star)
        {
            var f = Expr(out var m, out var c);
            string alias = Accept("AS") ? Ident() : null;
            if (f == null)
            {
                cols.Add((c, alias ?? c));
            }
            else
            {
                metas.Add(m.As(alias ?? ""));
                vals.Add(f);
            }
            if (!Accept(","))
            {
                break;
            }
        }
        if (Accept("FROM"))
        {
            if (vals.Count > 0)
            {
                Fail();
            }
            string n = Name();
            return t =>
            {
                var tb = Engine.Find(n);
                var idx = star ? Enumerable.Range(0, tb.Columns.Count).ToArray() : cols.Select(c => Engine.Index(tb, c.Name)).ToArray();
                var outc = star ? tb.Columns : cols.Select((c, i) => tb.Columns[idx[i]].As(c.As)).ToList();
                t.ColMeta(outc);
                int k = 0;
                for (; !s.FmtOnly && k < tb.Rows.Count && (top < 0 || k < top); k++)
                {
                    t.Row(outc, idx.Select(i => tb.Rows[k][i]).ToArray());
                }
                t.Done(s.FmtOnly ? -1 : k, 0xC1);
            };
        }
        if (star || cols.Count > 0)
        {
            Fail();
        }
        return t =>
        {
            t.ColMeta(metas);
            if (!s.FmtOnly)
            {
                t.Row(metas, vals.Select(f => f()).ToArray());
            }
            t.Done(s.FmtOnly ? -1 : 1, 0xC1);
        };
    }

    // A value: literal, NULL, @@VERSION, @@TRANCOUNT, GETDATE(), NEWID(), OBJECT_ID('name'); or else a column name (returns null).
    Func<object> Expr(out Column meta, out string col)
    {
        meta = new Column();
        col = null;
        if (P.K == 's')
        {
            string v = toks[pos++].S;
            meta.Length = v.Length > 4000 ? -1 : Math.Max(1, v.Length);
            meta.Type = SqlType.NVarChar;
            return () => v;
        }
        bool neg = Accept("-");
        if (P.K == 'n')
        {
            string x = (neg ? "-" : "") + toks[pos++].S;
            object v = x.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 ? double.Parse(x, CultureInfo.InvariantCulture) : long.Parse(x, CultureInfo.InvariantCulture);
            v = v is long l && l == (int)l ? (int)l : v;
            meta.Type = v is int ? SqlType.Int : v is long ? SqlType.BigInt : SqlType.Float;
            return () => v;
        }
        if (neg)
        {
            Fail();
        }
        if (Accept("NULL") || Accept("@@TRANCOUNT"))
        {
            bool nul = toks[pos - 1].S.Length == 4;
            return () => nul ? null : 0;
        }
        if (Accept("@@VERSION"))
        {
            meta.Type = SqlType.NVarChar;
            meta.Length = Engine.Version.Length;
            return () => Engine.Version;
        }
        if (Call("GETDATE"))
        {
            meta.Type = SqlType.DateTime;
            return () => DateTime.Now;
        }
        if (Call("NEWID"))
        {
            meta.Type = SqlType.Guid;
            return () => Guid.NewGuid();
        }
        if (Accept("OBJECT_ID"))
        {
            Expect("(");
            string n = LastPart(Take('s').S);
            if (Accept(","))
            {
                Take('s');
            }
            Expect(")");
            return () => Engine.Tables.TryGetValue(n, out var tb) ? tb.Id : null;
        }
        col = Name();
        return null;
    }

    bool Call(string f)
    {
        if (!Is(f) || toks[pos + 1].S != "(")
        {
            return false;
        }
        pos += 2;
        Expect(")");
        return true;
    }

    public static string LastPart(string s) => Lex(s).LastOrDefault(x => x.K == 'w' || x.K == 'q')?.S ?? "";

    Action<Tds> Create()
    {
        string n = Name();
        var cols = new List<Column>();
        var keys = new List<string>();
        Expect("(");
        do
        {
            if (Accept("CONSTRAINT"))
            {
                Ident();
            }
            if (Accept("PRIMARY"))
            {
                Expect("KEY");
                if (!Accept("CLUSTERED"))
                {
                    Accept("NONCLUSTERED");
                }
                Expect("(");
                do
                {
                    keys.Add(Ident());
                    if (!Accept("ASC"))
                    {
                        Accept("DESC");
                    }
                }
                while (Accept(","));
                Expect(")");
                continue;
            }
            var c = new Column { Name = Ident() };
            TypeOf(c);
            while (true)
            {
                if (Accept("NOT"))
                {
                    Expect("NULL");
                    c.Nullable = false;
                }
                else if (Accept("IDENTITY"))
                {
                    c.Identity = true;
                    c.Nullable = false;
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
                    Expect("KEY");
                    if (!Accept("CLUSTERED"))
                    {
                        Accept("NONCLUSTERED");
                    }
                    c.Key = true;
                    c.Nullable = false;
                }
                else if (Accept("CONSTRAINT"))
                {
                    Ident();
                }
                else if (!Accept("NULL"))
                {
                    break;
                }
            }
            cols.Add(c);
        }
        while (Accept(","));
        Expect(")");
        return t =>
        {
            if (Engine.Tables.ContainsKey(n))
            {
                throw new SqlError(2714, $"There is already an object named '{n}' in the database.");
            }
            var tb = new Table { Name = n, Columns = cols };
            foreach (var c in cols)
            {
                c.Next = c.Seed;
                if (cols.Count(x => x.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase)) > 1)
                {
                    throw new SqlError(2705, $"Column names in each table must be unique. Column name '{c.Name}' in table '{n}' is specified more than once.");
                }
            }
            foreach (var k in keys)
            {
                var c = tb.Columns[Engine.Index(tb, k)];
                c.Key = true;
                c.Nullable = false;
            }
            tb.Id = Engine.NextId++;
            Engine.Tables[n] = tb;
            t.Done(-1, 0);
        };
    }

    void TypeOf(Column c)
    {
        string ty = Ident().ToUpperInvariant();
        int len = 1;
        if (Accept("("))
        {
            len = Accept("MAX") ? -1 : (int)Long();
            if (Accept(","))
            {
                Long();
            }
            Expect(")");
        }
        c.Type = ty switch
        {
            "INT" or "SMALLINT" or "TINYINT" => SqlType.Int,
            "BIGINT" => SqlType.BigInt,
            "FLOAT" or "REAL" or "DECIMAL" or "NUMERIC" or "MONEY" or "SMALLMONEY" => SqlType.Float,
            "BIT" => SqlType.Bit,
            "DATETIME" or "DATE" or "DATETIME2" or "SMALLDATETIME" => SqlType.DateTime,
            "NVARCHAR" or "VARCHAR" or "NCHAR" or "CHAR" or "TEXT" or "NTEXT" => SqlType.NVarChar,
            "UNIQUEIDENTIFIER" => SqlType.Guid,
            _ => throw new SqlError(2715, $"Column '{c.Name}': cannot find data type {ty} (the SQL Server stand-in knows only a few types)."),
        };
        c.Length = c.Type != SqlType.NVarChar || ty.EndsWith("TEXT") || len > 4000 ? -1 : len;
    }

    Action<Tds> Alter()
    {
        Expect("TABLE");
        string n = Name();
        Expect("ALTER");
        Expect("COLUMN");
        var nc = new Column { Name = Ident() };
        TypeOf(nc);
        if (Accept("NOT"))
        {
            Expect("NULL");
            nc.Nullable = false;
        }
        else
        {
            Accept("NULL");
        }
        return t =>
        {
            var tb = Engine.Find(n);
            int i = Engine.Index(tb, nc.Name);
            var vals = tb.Rows.Select(r => Engine.Conv(r[i], nc)).ToList();
            if (!nc.Nullable && vals.Contains(null))
            {
                throw new SqlError(515, $"Cannot insert the value NULL into column '{nc.Name}', table '{tb.Name}'; column does not allow nulls. UPDATE fails.");
            }
            var c = tb.Columns[i];
            c.Type = nc.Type;
            c.Length = nc.Length;
            c.Nullable = nc.Nullable;
            for (int k = 0; k < vals.Count; k++)
            {
                tb.Rows[k][i] = vals[k];
            }
            t.Done(-1, 0);
        };
    }

    Action<Tds> Insert()
    {
        Accept("INTO");
        string n = Name();
        List<string> names = null;
        if (Accept("("))
        {
            names = new List<string>();
            do
            {
                names.Add(Ident());
            }
            while (Accept(","));
            Expect(")");
        }
        Expect("VALUES");
        var rows = new List<List<Func<object>>>();
        do
        {
            Expect("(");
            var row = new List<Func<object>>();
            do
            {
                row.Add(Expr(out _, out _) ?? throw new SqlError(102, "syntax"));
            }
            while (Accept(","));
            Expect(")");
            rows.Add(row);
        }
        while (Accept(","));
        return t =>
        {
            var tb = Engine.Find(n);
            var cols = tb.Columns;
            var map = names == null ? Enumerable.Range(0, cols.Count).Where(i => !cols[i].Identity).ToArray() : names.Select(x => Engine.Index(tb, x)).ToArray();
            if (map.Any(i => cols[i].Identity))
            {
                throw new SqlError(544, $"Cannot insert explicit value for identity column in table '{tb.Name}' when IDENTITY_INSERT is set to OFF.");
            }
            var add = new List<object[]>();
            foreach (var vals in rows)
            {
                if (vals.Count != map.Length)
                {
                    throw new SqlError(110, "The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
                }
                var r = new object[cols.Count];
                for (int i = 0; i < map.Length; i++)
                {
                    r[map[i]] = Engine.Conv(vals[i](), cols[map[i]]);
                }
                add.Add(r);
            }
            Engine.Add(tb, add);
            t.Done(add.Count, 0xC3);
        };
    }

    // "insert bulk t (...) with (...)" from SqlBulkCopy: the rows follow in a BulkLoad message.
    Action<Tds> Bulk()
    {
        string n = Name();
        Skip();
        if (Accept("WITH"))
        {
            Skip();
        }
        return t =>
        {
            Engine.Find(n);
            s.BulkTable = n;
            t.Done(-1, 0);
        };
    }

    void Skip()
    {
        Expect("(");
        for (int d = 1; d > 0; pos++)
        {
            if (P.K == 'e')
            {
                Fail();
            }
            d += Is("(") ? 1 : Is(")") ? -1 : 0;
        }
    }

    // Only "exec ..sp_tablecollations_100 N'table'", which SqlBulkCopy sends: one row per column, collation_name 4th.
    Action<Tds> Exec()
    {
        string proc = "";
        while (P.K != 's' && P.K != 'e')
        {
            proc = toks[pos++].S;
        }
        if (!proc.StartsWith("sp_tablecollations", StringComparison.OrdinalIgnoreCase))
        {
            Fail();
        }
        string n = LastPart(Take('s').S);
        return t =>
        {
            var tb = Engine.Find(n);
            var cols = new List<Column>
            {
                new Column { Name = "colid", Type = SqlType.Int },
                new Column { Name = "name", Type = SqlType.NVarChar, Length = 128 },
                new Column { Name = "tds_collation", Type = SqlType.NVarChar, Length = 5 },
                new Column { Name = "collation_name", Type = SqlType.NVarChar, Length = 128 },
            };
            t.ColMeta(cols);
            for (int i = 0; i < tb.Columns.Count; i++)
            {
                var c = tb.Columns[i];
                t.Row(cols, new object[] { i + 1, c.Name, null, c.Type == SqlType.NVarChar ? "SQL_Latin1_General_CP1_CI_AS" : null });
            }
            t.Done(tb.Columns.Count, 0xC1);
        };
    }

    public static List<Tok> Lex(string s)
    {
        var l = new List<Tok>();
        for (int i = 0; ;)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i]))
            {
                i++;
            }
            if (i + 1 < s.Length && (s[i] == '-' && s[i + 1] == '-' || s[i] == '/' && s[i + 1] == '*'))
            {
                int e = s[i] == '-' ? s.IndexOf('\n', i) : s.IndexOf("*/", i + 2) + 1;
                i = e <= 0 ? s.Length : e + 1;
                continue;
            }
            var k = new Tok { Pos = i, K = 'p' };
            l.Add(k);
            if (i >= s.Length)
            {
                k.K = 'e';
                k.End = i;
                return l;
            }
            char c = s[i];
            if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'')
            {
                c = s[++i];
            }
            int st = i;
            if (c == '\'' || c == '[' || c == '"')
            {
                k.K = c == '\'' ? 's' : 'q';
                char close = c == '[' ? ']' : c;
                var sb = new StringBuilder();
                for (i++; ; i++)
                {
                    if (i >= s.Length)
                    {
                        throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.");
                    }
                    if (s[i] == close && !(i + 1 < s.Length && s[i + 1] == close && ++i > 0))
                    {
                        break;
                    }
                    sb.Append(s[i]);
                }
                i++;
                k.S = sb.ToString();
            }
            else if (char.IsDigit(c) || c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1]))
            {
                k.K = 'n';
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'))
                {
                    i++;
                }
                if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
                {
                    i += i + 1 < s.Length && (s[i + 1] == '+' || s[i + 1] == '-') ? 2 : 1;
                    while (i < s.Length && char.IsDigit(s[i]))
                    {
                        i++;
                    }
                }
                k.S = s.Substring(st, i - st);
            }
            else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
            {
                k.K = c == '@' ? 'v' : 'w';
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || "_@#$".IndexOf(s[i]) >= 0))
                {
                    i++;
                }
                k.S = s.Substring(st, i - st);
            }
            else
            {
                k.S = c.ToString();
                i++;
            }
            k.End = i;
        }
    }
}
