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

        public StubSite()
        {
            string src = Path.Combine(Root, "stubs", "data");
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string to = Data + f.Substring(src.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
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
}
