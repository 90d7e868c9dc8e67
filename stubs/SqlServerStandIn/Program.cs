// Stand-in for Microsoft SQL Server used for this project's runs and tests: a small TDS server, not the real thing.
// This file: listening on 127.0.0.1 (port = first argument, 1433 by default), one thread per connection.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class Program
{
    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SqlServerStandIn (a stand-in for Microsoft SQL Server, not the real thing) listening on 127.0.0.1:{port}");
        while (true)
        {
            var c = listener.AcceptTcpClient();
            new Thread(() => Serve(c)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient c)
    {
        using (c)
        {
            c.NoDelay = true;
            var t = new Tds(c.GetStream());
            var s = new Session();
            try
            {
                while (t.Read(out byte[] p, out int status) is int type && type >= 0)
                {
                    if ((status & 0x18) != 0)
                    {
                        s.FmtOnly = false;   // a pooled connection being reset
                        s.BulkTable = null;
                    }
                    try
                    {
                        Handle(t, s, type, p);
                    }
                    catch (Exception e)
                    {
                        t.Out.SetLength(0);
                        t.Error(e is SqlError q ? q.Number : 50000, e is SqlError ? e.Message : "SqlServerStandIn failed: " + e.Message);
                        t.Token(0xFD, 2, 0, 0);
                    }
                    t.Send();
                }
            }
            catch (Exception e) when (e is System.IO.IOException || e is SocketException || e is ObjectDisposedException)
            {
            }
        }
    }

    static void Handle(Tds t, Session s, int type, byte[] p)
    {
        var r = new Buf(p);
        switch (type)
        {
            case 0x12:   // PRELOGIN: version 14.0.1000, encryption not supported, no instance, no MARS
                t.W.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 14, 0, 0x03, 0xE8, 0, 0, 2, 0, 0 });
                break;
            case 0x10:   // LOGIN7: anyone may log in
                string db = Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, 68), BitConverter.ToUInt16(p, 70) * 2);
                t.PacketSize = Math.Clamp(BitConverter.ToInt32(p, 8), 512, 32767);
                t.Login(db.Length > 0 ? db : "master");
                break;
            case 1:      // SQL batch, after its ALL_HEADERS
                r.P = r.I32();
                Engine.Run(t, s, r.Str((p.Length - r.P) / 2), false);
                break;
            case 3:      // RPC: sp_executesql only
                Rpc(t, s, r);
                break;
            case 6:      // ATTENTION
                t.Token(0xFD, 0x20, 0, 0);
                break;
            case 7:      // BulkLoad after "insert bulk"
                Engine.BulkLoad(t, s, p);
                break;
            default:
                throw new SqlError(50000, $"The SQL Server stand-in does not handle TDS message type {type}.");
        }
    }

    static void Rpc(Tds t, Session s, Buf r)
    {
        r.P = r.I32();
        int n = r.U16();
        string name = n == 0xFFFF ? "" : r.Str(n);
        int id = n == 0xFFFF ? r.U16() : 0;
        r.P += 2;
        var plain = new List<object>();
        var named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        while (r.More)
        {
            string pn = r.BVar();
            r.Byte();
            object v = Tds.ReadValue(r, Tds.ReadType(r));
            if (pn.Length == 0)
            {
                plain.Add(v);
            }
            else
            {
                named[pn] = v;
            }
        }
        if (id != 10 && !name.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || plain.Count == 0 || !(plain[0] is string sql))
        {
            t.Error(2812, $"Could not find stored procedure '{(id > 0 ? id.ToString() : name)}': the SQL Server stand-in runs only sp_executesql.");
            t.Token(0xFE, 2, 0, 0);
            return;
        }
        Engine.Run(t, s, Engine.Bind(sql, named), true);
    }
}
