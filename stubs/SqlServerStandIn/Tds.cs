// Stand-in for Microsoft SQL Server used for this project's runs and tests: a small TDS server, not the real thing.
// This file: TDS packets in and out, the tokens written back, and the wire form of values.
using System;
using System.IO;
using System.Text;

class Buf
{
    public byte[] B;
    public int P;

    public Buf(byte[] b)
    {
        B = b;
    }

    public bool More => P < B.Length;
    public int Byte() => B[P++];
    public int U16() => Byte() | Byte() << 8;
    public int I32() => U16() | U16() << 16;
    public long I64() => (uint)I32() | (long)I32() << 32;
    public string Str(int chars) => Encoding.Unicode.GetString(Take(chars * 2));
    public string BVar() => Str(Byte());

    public byte[] Take(int n)
    {
        var r = new byte[n];
        Array.Copy(B, P, r, 0, n);
        P += n;
        return r;
    }
}

// The type of a column or parameter as it travels: TDS type byte, maximum length, scale.
class Wire
{
    public int T, Len, Scale;
    public bool Fixed;
}

class Tds
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };  // SQL_Latin1_General_CP1_CI_AS
    static readonly DateTime Base = new DateTime(1900, 1, 1);
    readonly Stream net;
    public MemoryStream Out = new MemoryStream();
    public BinaryWriter W;
    public int PacketSize = 4096;
    public bool More, InProc;

    public Tds(Stream s)
    {
        net = s;
        W = new BinaryWriter(Out);
    }

    // One message, reassembled from its packets; returns the type, or -1 when the client has gone.
    public int Read(out byte[] payload, out int status)
    {
        var ms = new MemoryStream();
        var h = new byte[8];
        payload = null;
        status = 0;
        while (true)
        {
            if (!Fill(h, 8))
            {
                return -1;
            }
            var b = new byte[(h[2] << 8 | h[3]) - 8];
            if (!Fill(b, b.Length))
            {
                return -1;
            }
            ms.Write(b);
            status |= h[1];
            if ((h[1] & 1) != 0)
            {
                if (Environment.GetEnvironmentVariable("TDSDEBUG") != null) Console.WriteLine("IN " + h[0] + " " + Convert.ToHexString(ms.ToArray()));
                payload = ms.ToArray();
                return h[0];
            }
        }
    }

    bool Fill(byte[] b, int n)
    {
        for (int o = 0; o < n;)
        {
            int k = net.Read(b, o, n - o);
            if (k <= 0)
            {
                return false;
            }
            o += k;
        }
        return true;
    }

    public void Send(int type = 4)
    {
        byte[] d = Out.ToArray();
        Out.SetLength(0);
        if (Environment.GetEnvironmentVariable("TDSDEBUG") != null) Console.WriteLine("OUT " + Convert.ToHexString(d));
        int off = 0, id = 1;
        do
        {
            int n = Math.Min(PacketSize - 8, d.Length - off);
            net.Write(new byte[] { (byte)type, (byte)(off + n >= d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 });
            net.Write(d, off, n);
            off += n;
        }
        while (off < d.Length);
        net.Flush();
    }

    public void Str(string s) => W.Write(Encoding.Unicode.GetBytes(s));

    public void BVar(string s)
    {
        W.Write((byte)s.Length);
        Str(s);
    }

    public void Env(int type, string nv, string ov)
    {
        W.Write((byte)0xE3);
        W.Write((short)(3 + 2 * (nv.Length + ov.Length)));
        W.Write((byte)type);
        BVar(nv);
        BVar(ov);
    }

    public void Login(string db)
    {
        Env(1, db, "master");
        W.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
        W.Write(Collation);
        W.Write((byte)0);
        Env(4, PacketSize.ToString(), "4096");
        string prog = "SqlServerStandIn";
        W.Write((byte)0xAD);
        W.Write((short)(10 + prog.Length * 2));
        W.Write(new byte[] { 1, 0x74, 0, 0, 4 });
        BVar(prog);
        W.Write(new byte[] { 14, 0, 0x03, 0xE8 });
        Token(0xFD, 0, 0, 0);
    }

    public void Token(int token, int status, int cmd, long count)
    {
        W.Write((byte)token);
        W.Write((short)status);
        W.Write((short)cmd);
        W.Write(count);
    }

    // DONE (or DONEINPROC inside sp_executesql) closing one statement; count < 0 means no row count.
    public void Done(long count, int cmd)
    {
        Token(InProc ? 0xFF : 0xFD, (More ? 1 : 0) | (count >= 0 ? 0x10 : 0), cmd, Math.Max(count, 0));
    }

    public void Error(int number, string msg)
    {
        string srv = "SqlServerStandIn";
        if (msg.Length > 2000)
        {
            msg = msg.Substring(0, 2000);
        }
        W.Write((byte)0xAA);
        W.Write((short)(14 + 2 * (msg.Length + srv.Length)));
        W.Write(number);
        W.Write((byte)1);
        W.Write((byte)16);
        W.Write((short)msg.Length);
        Str(msg);
        BVar(srv);
        W.Write((byte)0);
        W.Write(1);
    }

    public void ColMeta(System.Collections.Generic.List<Column> cols)
    {
        W.Write((byte)0x81);
        W.Write((short)cols.Count);
        foreach (var c in cols)
        {
            W.Write(0);
            W.Write((short)((c.Nullable ? 1 : 0) | (c.Identity ? 0x10 : 0x04)));
            switch (c.Type)
            {
                case SqlType.NVarChar:
                    W.Write((byte)0xE7);
                    W.Write((ushort)(c.Length < 0 ? 0xFFFF : c.Length * 2));
                    W.Write(Collation);
                    break;
                case SqlType.Guid:
                    W.Write(new byte[] { 0x24, 16 });
                    break;
                default:   // the client takes NOT NULL columns to be of the fixed-length types, with no length before each value
                    if (c.Nullable)
                    {
                        W.Write(new byte[] { (byte)(c.Type == SqlType.Float ? 0x6D : c.Type == SqlType.Bit ? 0x68 : c.Type == SqlType.DateTime ? 0x6F : 0x26), (byte)Size(c.Type) });
                    }
                    else
                    {
                        W.Write((byte)(c.Type == SqlType.Int ? 0x38 : c.Type == SqlType.BigInt ? 0x7F : c.Type == SqlType.Float ? 0x3E : c.Type == SqlType.Bit ? 0x32 : 0x3D));
                    }
                    break;
            }
            BVar(c.Name);
        }
    }

    static int Size(SqlType t) => t == SqlType.Int ? 4 : t == SqlType.Bit ? 1 : 8;

    public void Row(System.Collections.Generic.List<Column> cols, object[] vals)
    {
        W.Write((byte)0xD1);
        for (int i = 0; i < cols.Count; i++)
        {
            object v = vals[i];
            var c = cols[i];
            if (c.Type == SqlType.NVarChar)
            {
                byte[] d = v == null ? null : Encoding.Unicode.GetBytes((string)v);
                if (c.Length < 0)
                {
                    W.Write(d == null ? -1L : d.Length);
                    if (d != null && d.Length > 0)
                    {
                        W.Write(d.Length);
                        W.Write(d);
                    }
                    if (d != null)
                    {
                        W.Write(0);
                    }
                }
                else
                {
                    W.Write((ushort)(d == null ? 0xFFFF : d.Length));
                    W.Write(d ?? new byte[0]);
                }
                continue;
            }
            if (v == null)
            {
                W.Write((byte)0);
                continue;
            }
            if (c.Nullable || c.Type == SqlType.Guid)
            {
                W.Write((byte)(c.Type == SqlType.Guid ? 16 : Size(c.Type)));
            }
            switch (v)
            {
                case int x: W.Write(x); break;
                case long x: W.Write(x); break;
                case double x: W.Write(x); break;
                case bool x: W.Write(x); break;
                case Guid x: W.Write(x.ToByteArray()); break;
                case DateTime x:
                    int days = (x.Date - Base).Days;
                    long ticks = (long)Math.Round(x.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks >= 25920000)
                    {
                        days++;
                        ticks = 0;
                    }
                    W.Write(days);
                    W.Write((int)ticks);
                    break;
            }
        }
    }

    public static Wire ReadType(Buf r)
    {
        var t = new Wire { T = r.Byte() };
        switch (t.T)
        {
            case 0x26: case 0x6D: case 0x68: case 0x6F: case 0x24:
                t.Len = r.Byte();
                break;
            case 0x6A: case 0x6C:
                t.Len = r.Byte();
                r.Byte();
                t.Scale = r.Byte();
                break;
            case 0x2A:
                t.Scale = r.Byte();
                break;
            case 0x28:
                break;
            case 0x38: case 0x7F: case 0x3E: case 0x32: case 0x3D:   // NOT NULL int, bigint, float, bit, datetime
                t.Fixed = true;
                t.Len = t.T == 0x38 ? 4 : t.T == 0x32 ? 1 : 8;
                t.T = t.T == 0x3E ? 0x6D : t.T == 0x32 ? 0x68 : t.T == 0x3D ? 0x6F : 0x26;
                break;
            case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                t.Len = r.U16();
                r.P += 5;
                break;
            case 0x63: case 0x23:
                t.Len = r.I32();
                r.P += 5;
                break;
            default:
                throw new SqlError(2715, "The SQL Server stand-in does not support the TDS data type 0x" + t.T.ToString("X2") + ".");
        }
        return t;
    }

    public static object ReadValue(Buf r, Wire t)
    {
        int n;
        byte[] d;
        switch (t.T)
        {
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0x63: case 0x23:
                bool text = t.T == 0x63 || t.T == 0x23;
                if (!text && t.Len == 0xFFFF)
                {
                    if (r.I64() == -1)
                    {
                        return null;
                    }
                    var ms = new MemoryStream();
                    while ((n = r.I32()) != 0)
                    {
                        ms.Write(r.Take(n));
                    }
                    d = ms.ToArray();
                }
                else
                {
                    n = text ? r.I32() : r.U16();
                    if (n == 0xFFFF || n == -1)
                    {
                        return null;
                    }
                    d = r.Take(n);
                }
                return (t.T & 0x40) != 0 ? Encoding.Unicode.GetString(d) : Encoding.Latin1.GetString(d);
            case 0x28:
                return r.Byte() == 0 ? null : Day(r);
            case 0x2A:
                n = r.Byte();
                if (n == 0)
                {
                    return null;
                }
                long time = 0;
                for (int i = 0; i < n - 3; i++)
                {
                    time |= (long)r.Byte() << (8 * i);
                }
                return Day(r).AddTicks(time * (long)Math.Pow(10, 7 - t.Scale));
        }
        n = t.Fixed ? t.Len : r.Byte();
        if (n == 0)
        {
            return null;
        }
        switch (t.T)
        {
            case 0x26: return n == 1 ? r.Byte() : n == 2 ? (short)r.U16() : n == 4 ? r.I32() : r.I64();
            case 0x6D: return n == 4 ? BitConverter.ToSingle(r.Take(4)) : BitConverter.ToDouble(r.Take(8));
            case 0x68: return r.Byte() != 0;
            case 0x24: return new Guid(r.Take(16));
            case 0x6F:
                if (n == 4)
                {
                    return Base.AddDays(r.U16()).AddMinutes(r.U16());
                }
                int days = r.I32();
                return Base.AddDays(days).AddTicks((long)((uint)r.I32() / 0.3 + 0.5) * TimeSpan.TicksPerMillisecond);
            default:
                bool pos = r.Byte() == 1;
                var m = new byte[16];
                Array.Copy(r.Take(n - 1), m, n - 1);
                return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), !pos, (byte)t.Scale);
        }
    }

    static DateTime Day(Buf r) => new DateTime(0).AddDays(r.U16() | r.Byte() << 16);
}
