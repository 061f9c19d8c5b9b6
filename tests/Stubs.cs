using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace OvpnKlient.Tests
{
    /// <summary>A loopback HTTP server for one test: answers every request with handle(path).</summary>
    sealed class LoopSite : IDisposable
    {
        readonly HttpListener http = new HttpListener();
        public readonly string Url = "http://127.0.0.1:" + FreePort();

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return p;
        }

        public LoopSite(Func<string, HttpListenerResponse, string> handle)
        {
            http.Prefixes.Add(Url + "/");
            http.Start();
            new Thread(() =>
            {
                while (http.IsListening)
                {
                    try
                    {
                        var c = http.GetContext();
                        byte[] b = Encoding.UTF8.GetBytes(handle(c.Request.Url.AbsolutePath, c.Response));
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { http.Close(); }
    }

    /// <summary>stubs/site.py on a free loopback port over a copy of stubs/data.</summary>
    sealed class StubSite : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Url, Data = Path.Combine(Path.GetTempPath(), "site-" + Guid.NewGuid().ToString("N"));
        readonly Process proc;

        static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "stubs", "site.py"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        /// <summary>A fresh copy of stubs/data in a new temporary folder.</summary>
        public static string CopyData(string to)
        {
            string src = Path.Combine(Root, "stubs", "data");
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(to + f.Substring(src.Length)));
                File.Copy(f, to + f.Substring(src.Length));
            }
            return to;
        }

        public StubSite()
        {
            CopyData(Data);
            int port = LoopSite.FreePort();
            Url = "http://127.0.0.1:" + port;
            proc = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "site.py") + "\" " + port + " \"" + Data + "\"") { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch { Thread.Sleep(100); }
            }
        }

        public void Edit(string file, Func<string, string> change)
        {
            string f = Path.Combine(Data, file);
            File.WriteAllText(f, change(File.ReadAllText(f)));
        }

        public void Dispose()
        {
            try { proc.Kill(); proc.WaitForExit(); } catch { }
            Directory.Delete(Data, true);
        }
    }

    /// <summary>stubs/vpn-server (OpenVPN on UDP and TCP, the scramble front) on free ports.</summary>
    public sealed class VpnServer : IDisposable
    {
        readonly string work = Path.Combine(Path.GetTempPath(), "vpn-" + Guid.NewGuid().ToString("N"));
        readonly string data = StubSite.CopyData(Path.Combine(Path.GetTempPath(), "vpn-data-" + Guid.NewGuid().ToString("N")));
        readonly StringBuilder log = new StringBuilder();
        readonly Process proc;

        public VpnServer()
        {
            var si = new ProcessStartInfo("bash", "\"" + Path.Combine(StubSite.Root, "stubs", "vpn-server") + "\" \"" + work + "\" \"" + data + "\" " + LoopSite.FreePort())
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            proc = new Process { StartInfo = si };
            proc.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            proc.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            proc.Start(); proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
            // Both servers are up when each has said so.
            for (int i = 0; i < 300 && Log.Split(new[] { "Initialization Sequence Completed" }, StringSplitOptions.None).Length < 3; i++) Thread.Sleep(100);
        }

        public string Log { get { lock (log) return log.ToString(); } }

        /// <summary>The profile that the server wrote for the demo subscription NAME.</summary>
        public string Profile(string name) { return File.ReadAllText(Path.Combine(data, "subs", name + ".ovpn")); }

        public void Dispose()
        {
            using (Process k = Process.Start("kill", proc.Id.ToString())) k.WaitForExit();
            proc.WaitForExit(10000);
            Directory.Delete(work, true); Directory.Delete(data, true);
        }
    }
}
