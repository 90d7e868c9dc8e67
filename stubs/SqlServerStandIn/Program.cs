// Stand-in for Microsoft SQL Server used for this project's runs and tests: a small TDS server, not the real thing.
// Listens on 127.0.0.1, port = first argument (1433 by default), a thread per connection.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// Accepts loopback TCP connections, each served on its own background thread, and passes each TDS
/// message read to prelogin, login, batch, RPC, attention or bulk-load handling, turning any
/// exception into an error token.
/// </summary>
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
            var t = new Tds(c.GetStream());
            try
            {
                for (int type; (type = t.Read(out byte[] p, out int status)) >= 0; t.Send())
                {
                    if ((status & 0x18) != 0)   // a pooled connection being reset
                        (t.FmtOnly, t.BulkTable) = (false, null);
                    try
                    {
                        Handle(t, type, p);
                    }
                    catch (Exception e)
                    {
                        t.Out.SetLength(0);
                        t.Error((e as SqlError)?.Number ?? 50000, e.Message);
                        t.Token(0xFD, 2, 0, 0);
                    }
                }
            }
            catch (System.IO.IOException)
            {
            }
        }
    }

    static void Handle(Tds t, int type, byte[] p)
    {
        var r = new Buf(p);
        if (type == 0x12)        // PRELOGIN: version 14.0.1000, encryption not supported, no MARS
            t.W.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 14, 0, 3, 0xE8, 0, 0, 2, 0, 0 });
        else if (type == 0x10)   // LOGIN7: anyone may log in
        {
            t.PacketSize = Math.Clamp(BitConverter.ToInt32(p, 8), 512, 32767);
            string db = Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, 68), BitConverter.ToUInt16(p, 70) * 2);
            t.Login(db.Length > 0 ? db : "master");
        }
        else if (type == 1)      // SQL batch, after its ALL_HEADERS
        {
            r.P = r.I32();
            Parser.Run(t, r.Str((p.Length - r.P) / 2), false);
        }
        else if (type == 3)      // RPC
            Rpc(t, r);
        else if (type == 6)      // ATTENTION
            t.Token(0xFD, 0x20, 0, 0);
        else if (type == 7)      // BulkLoad, after "insert bulk"
            Engine.BulkLoad(t, r);
        else
            throw new SqlError(50000, $"The SQL Server stand-in does not take TDS messages of type {type}.");
    }

    // Only sp_executesql (ProcID 10 or by name): statement, parameter list, parameters.
    static void Rpc(Tds t, Buf r)
    {
        r.P = r.I32();
        int n = r.U16();
        // Any ProcID but 10 becomes the name "?", which fails below, though SQL Server also has
        // other numbered procedures such as sp_prepexec.
        string name = n == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Str(n), sql = null;
        var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        for (r.P += 2; r.More;)
        {
            string pn = r.BVar();
            r.Byte();
            object v = Tds.ReadValue(r, Tds.ReadType(r));
            if (pn.Length > 0)
                args[pn] = v;
            else
                sql ??= (string)v;
        }
        if (!name.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || sql == null)
            throw new SqlError(2812, $"Could not find stored procedure '{name}': the stand-in runs only sp_executesql.");
        Parser.Run(t, Engine.Bind(sql, args), true);
    }
}
