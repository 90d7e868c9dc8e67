// Stand-in for Microsoft SQL Server used for this project's runs and tests: a small TDS server, not the real thing.
// TDS messages in and out, tokens sent back, values on the wire; a Tds per connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// A minimal TDS endpoint. Buf reads little-endian integers and UTF-16 strings from a payload,
/// moving its position as it goes. A Tds on one stream gathers each message from its packets and
/// writes login, done, error, column and row tokens into Out, and Send splits Out into packets and
/// clears it. ReadType and ReadValue parse the values of parameters and bulk loads.
/// </summary>
class Buf
{
    public byte[] B;
    public int P;

    public Buf(byte[] b) => B = b;
    public bool More => P < B.Length;
    public int Byte() => B[P++];
    public int U16() => Byte() | Byte() << 8;
    public int I32() => U16() | U16() << 16;
    public long I64() => (uint)I32() | (long)I32() << 32;
    public string Str(int chars) => Encoding.Unicode.GetString(Take(chars * 2));
    public string BVar() => Str(Byte());

    public byte[] Take(int n)
    {
        P += n;
        return B[(P - n)..P];
    }
}

class Tds
{
    // Per SqlType: nullable TDS type, fixed-length type (which the client takes NOT NULL columns to be), size.
    static readonly int[,] Types = { { 0x26, 0x38, 4 }, { 0x26, 0x7F, 8 }, { 0x6D, 0x3E, 8 }, { 0x68, 0x32, 1 }, { 0x6F, 0x3D, 8 }, { 0xE7, 0xE7, 0 }, { 0x24, 0x24, 16 }, { 0xA5, 0xA5, 0 } };
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
    static readonly DateTime Base = new DateTime(1900, 1, 1);
    readonly Stream net;
    public MemoryStream Out = new MemoryStream();
    public BinaryWriter W;
    public int PacketSize = 4096;
    public bool More, InProc, FmtOnly;
    public string BulkTable;   // set by "insert bulk", for the BulkLoad message after it

    public Tds(Stream s)
    {
        net = s;
        W = new BinaryWriter(Out);
    }

    // One message, from its packets up to the one marked end-of-message.
    public int Read(out byte[] payload, out int status)
    {
        var ms = new MemoryStream();
        var h = new byte[8];
        status = 0;
        do
        {
            net.ReadExactly(h);
            var b = new byte[(h[2] << 8 | h[3]) - 8];
            net.ReadExactly(b);
            ms.Write(b);
            status |= h[1];
        }
        while ((h[1] & 1) == 0);
        payload = ms.ToArray();
        return h[0];
    }

    public void Send()
    {
        byte[] d = Out.ToArray();
        var o = new MemoryStream();
        for (int off = 0, id = 1; off < d.Length || id == 1; id++)
        {
            int n = Math.Min(PacketSize - 8, d.Length - off);
            // Every packet carries session id 0, unlike SQL Server, which puts the session's own
            // id in the header.
            o.Write(new byte[] { 4, (byte)(off + n >= d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
            o.Write(d, off, n);
            off += n;
        }
        net.Write(o.ToArray());
        Out.SetLength(0);
    }

    void BVar(string s)
    {
        W.Write((byte)s.Length);
        W.Write(Encoding.Unicode.GetBytes(s));
    }

    void Env(int type, string nv, string ov)
    {
        W.Write((byte)0xE3);
        W.Write((short)(3 + 2 * (nv.Length + ov.Length)));
        W.Write((byte)type);
        BVar(nv);
        BVar(ov);
    }

    // ENVCHANGEs (database, collation, packet size), LOGINACK (TDS 7.4, version 14.0.1000), DONE.
    public void Login(string db)
    {
        Env(1, db, "master");
        W.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
        W.Write(Collation);
        W.Write((byte)0);
        Env(4, PacketSize.ToString(), "4096");
        W.Write(new byte[] { 0xAD, 42, 0, 1, 0x74, 0, 0, 4 });
        BVar("SqlServerStandIn");
        W.Write(new byte[] { 14, 0, 3, 0xE8 });
        Token(0xFD, 0, 0, 0);
    }

    public void Token(int token, int status, int cmd, long count)
    {
        W.Write((byte)token);
        W.Write((short)status);
        W.Write((short)cmd);
        W.Write(count);
    }

    // DONE (DONEINPROC in sp_executesql) after a statement; no row count if count < 0.
    public void Done(long count, int cmd) => Token(InProc ? 0xFF : 0xFD, (More ? 1 : 0) | (count >= 0 ? 0x10 : 0), cmd, Math.Max(count, 0));

    /// <summary>
    /// Every error goes out as state 1, class 16, whatever its number, unlike SQL Server, which
    /// sends each error's own severity and state.
    /// </summary>
    public void Error(int number, string msg)
    {
        msg = msg.Length > 2000 ? msg[..2000] : msg;
        W.Write((byte)0xAA);
        W.Write((short)(46 + 2 * msg.Length));
        W.Write(number);
        W.Write((short)0x1001);   // state 1, class 16
        W.Write((short)msg.Length);
        W.Write(Encoding.Unicode.GetBytes(msg));
        BVar("SqlServerStandIn");
        W.Write((byte)0);
        W.Write(1);
    }

    static bool Fixed(Column c) => !c.Nullable && Types[(int)c.Type, 0] != Types[(int)c.Type, 1];

    public void ColMeta(List<Column> cols)
    {
        W.Write((byte)0x81);
        W.Write((short)cols.Count);
        foreach (var c in cols)
        {
            W.Write(0);
            W.Write((short)((c.Nullable ? 1 : 0) | (c.Identity ? 0x10 : 0x04)));
            if (c.Type == SqlType.NVarChar)
            {
                W.Write((byte)0xE7);
                W.Write((ushort)(c.Length < 0 ? 0xFFFF : c.Length * 2));
                W.Write(Collation);
            }
            else if (c.Type == SqlType.VarBinary)
                W.Write(new byte[] { 0xA5, 0xFF, 0xFF });
            else if (Fixed(c))
                W.Write((byte)Types[(int)c.Type, 1]);
            else
                W.Write(new[] { (byte)Types[(int)c.Type, 0], (byte)Types[(int)c.Type, 2] });
            BVar(c.Name);
        }
    }

    public void Row(List<Column> cols, object[] vals)
    {
        W.Write((byte)0xD1);
        for (int i = 0; i < cols.Count; i++)
        {
            var c = cols[i];
            if (c.Type == SqlType.NVarChar || c.Type == SqlType.VarBinary)
            {
                byte[] d = vals[i] as byte[] ?? (vals[i] == null ? null : Encoding.Unicode.GetBytes((string)vals[i]));
                if (c.Length >= 0)
                    W.Write((ushort)(d?.Length ?? 0xFFFF));
                else
                    W.Write(d?.Length ?? -1L);   // PLP: total length, one chunk, terminator
                if (c.Length < 0 && d?.Length > 0)
                    W.Write(d.Length);
                W.Write(d ?? new byte[0]);
                if (c.Length < 0 && d != null)
                    W.Write(0);
            }
            else if (!Fixed(c))
                W.Write((byte)(vals[i] == null ? 0 : Types[(int)c.Type, 2]));
            switch (vals[i])
            {
                case int x: W.Write(x); break;
                case long x: W.Write(x); break;
                case double x: W.Write(x); break;
                case bool x: W.Write(x); break;
                case Guid x: W.Write(x.ToByteArray()); break;
                case DateTime x:
                    long ticks = (long)Math.Round(x.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    W.Write((x.Date - Base).Days + (ticks >= 25920000 ? 1 : 0));
                    W.Write((int)(ticks % 25920000));
                    break;
            }
        }
    }

    // The type of a parameter or bulk-loaded column: not Nullable if fixed-length; Length -1 for PLP, -2 for ntext.
    public static Column ReadType(Buf r)
    {
        // Any type code outside Types, 0xEF and 0x63, such as decimal or datetime2, throws error
        // 2715, unlike SQL Server, which takes those types.
        int t = r.Byte(), i = 0;
        while (i < 8 && Types[i, 0] != t && Types[i, 1] != t)
            i++;
        var c = new Column { Type = (SqlType)i, Nullable = i < 8 && Types[i, 0] == t };
        if (t == 0xE7 || t == 0xEF || t == 0x63)
        {
            c.Type = SqlType.NVarChar;
            c.Length = t == 0x63 ? -2 : r.U16() == 0xFFFF ? -1 : 0;
            r.P += t == 0x63 ? 9 : 5;
        }
        else if (t == 0xA5)
            c.Length = r.U16() == 0xFFFF ? -1 : 0;
        else if (i == 8)
            throw new SqlError(2715, $"The stand-in does not take the TDS data type 0x{t:X2}.");
        else if (c.Nullable)
            r.Byte();
        return c;
    }

    static object Text(Column c, byte[] d) => c.Type == SqlType.VarBinary ? d : Encoding.Unicode.GetString(d);

    public static object ReadValue(Buf r, Column c)
    {
        int n;
        if ((c.Type == SqlType.NVarChar || c.Type == SqlType.VarBinary) && c.Length != -1)
        {
            n = c.Length == -2 ? r.I32() : r.U16();
            return n == 0xFFFF || n == -1 ? null : Text(c, r.Take(n));
        }
        if (c.Type == SqlType.NVarChar || c.Type == SqlType.VarBinary)
        {
            if (r.I64() == -1)   // PLP: total length, chunks, terminator
                return null;
            var ms = new MemoryStream();
            while ((n = r.I32()) != 0)
                ms.Write(r.Take(n));
            return Text(c, ms.ToArray());
        }
        n = c.Nullable ? r.Byte() : Types[(int)c.Type, 2];
        return n == 0 ? null : c.Type switch
        {
            SqlType.Int or SqlType.BigInt => n == 1 ? r.Byte() : n == 2 ? (short)r.U16() : n == 4 ? r.I32() : r.I64(),
            SqlType.Float => n == 4 ? BitConverter.ToSingle(r.Take(4)) : BitConverter.ToDouble(r.Take(8)),
            SqlType.Bit => r.Byte() != 0,
            SqlType.Guid => new Guid(r.Take(16)),
            _ => Base.AddDays(r.I32()).AddTicks((long)((uint)r.I32() / 0.3 + 0.5) * TimeSpan.TicksPerMillisecond),
        };
    }
}
