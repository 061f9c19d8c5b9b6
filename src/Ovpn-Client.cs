using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using Microsoft.Win32;
using MSO = System.Windows.Forms.ToolStripMenuItem;
using MSS = System.Windows.Forms.ToolStripSeparator;
namespace OvpnKlient
{
    /// <summary>
    /// Static helper that ends VPN sessions not owned by this client; every step swallows its own
    /// errors so a failed stop never blocks connecting.
    /// </summary>
    static class OtherVpn
    {
        // Kill other (non-OVPN) VPNs ONLY — never me. Best-effort, silent.
        public static bool Enabled { get { return Settings.GetBool("stop_other_vpn", true); } }

        /// Stops other VPNs on Windows and returns what was stopped; on Linux
        /// nothing is done and the list stays empty.
        public static List<string> StopWindows(Action<string> log, int ownPid)
        {
            // Collects one human-readable entry per stopped VPN; it is both logged and returned to
            // the caller.
            var done = new List<string>();
            if (Platform.Linux) return done;
            try
            {
                // Any process named openvpn counts as foreign except the one whose id was passed
                // in, so the caller must pass the pid of its own tunnel or it gets killed too.
                foreach (var pr in Process.GetProcessesByName("openvpn"))
                {
                    try
                    {
                        if (pr.Id == ownPid) continue;          // never our own managed tunnel
                        // The wait is capped at 3 s so a process that will not die cannot stall
                        // the connect; the entry is added even if the wait timed out.
                        pr.Kill(); pr.WaitForExit(3000);
                        done.Add("OpenVPN (pid " + pr.Id + ")");
                    }
                    catch { }
                    finally { pr.Dispose(); }
                }
            }
            catch { }

            // All three PowerShell checks run in one process so the stop costs a single PowerShell
            // start-up; each check prints one line per stopped VPN, and those lines become the
            // result entries.
            try
            {
                string pscmd =
                    "$ErrorActionPreference='SilentlyContinue';" +
                    // Windows VPN (PPTP/IKEv2/L2TP) connected
                    "Get-VpnConnection | Where-Object { $_.ConnectionStatus -eq 'Connected' } | ForEach-Object { rasdial $_.Name /disconnect | Out-Null; 'Windows VPN: ' + $_.Name };" +
                    // WireGuard tunnel services
                    "Get-Service -Name 'WireGuardTunnel$*' | Where-Object { $_.Status -eq 'Running' } | ForEach-Object { Stop-Service -InputObject $_ -Force; 'WireGuard: ' + $_.Name };" +
                    // Cloudflare WARP (warp-cli)
                    "$w=Join-Path $env:ProgramFiles 'Cloudflare\\Cloudflare WARP\\warp-cli.exe';" +
                    "if(Test-Path $w){ $s=(& $w status 2>&1 | Out-String); if($s -cmatch 'Status update: Connected'){ & $w disconnect | Out-Null; 'Cloudflare WARP' } }";
                // EncodedCommand expects base64 of UTF-16LE text, which is what Encoding.Unicode
                // produces; this also avoids quoting the script's quotes and dollar signs on the
                // command line.
                string enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(pscmd));
                var psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + enc)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                using (var pr = Process.Start(psi))
                {
                    // Stderr is read asynchronously and discarded so a full stderr buffer cannot
                    // block the script while stdout is read to the end below.
                    pr.ErrorDataReceived += (s, e) => { };   // drain, ignore errors
                    pr.BeginErrorReadLine();
                    string outp = pr.StandardOutput.ReadToEnd();
                    // ReadToEnd already returned when stdout closed; the 25 s wait only bounds a
                    // process that keeps running after that.
                    if (!pr.WaitForExit(25000)) { try { pr.Kill(); } catch { } }
                    foreach (string line in outp.Replace("\r", "").Split('\n'))
                        if (line.Trim().Length > 0) done.Add(line.Trim());
                }
            }
            catch { }
            // Logging happens after both phases so killed openvpn processes and script results are
            // reported together, in that order.
            foreach (string d in done) if (log != null) log("🔌 " + Lang.T("Başga VPN öçürildi: ", "Выключен другой VPN: ") + d);
            return done;
        }
    }
    /// <summary>
    /// Entry point plus single-instance handling: a Windows named pipe or a Linux loopback socket
    /// carries a second launch's arguments to the running window.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Every hard-coded pixel size is multiplied by S, so S must be set before any form or tile
        /// is built.
        /// </summary>
        public static float S = 1f;   // UI scale from DPI (1 = 96 DPI, 1.25 at 120, 1.5 at 144)
        private const string PipeName = "OVPNKlient_ipc";
        private static MainForm main;

        // Linux: single instance is a loopback TCP listener; a second launch
        // connects and hands over its arguments like the Windows named pipe.
        const int LinuxPort = 47391;
        static System.Net.Sockets.TcpListener linuxListener;

        [STAThread]
        static void Main(string[] args)
        {
            // If the runtime rejects the combined flags, TLS 1.2 alone is tried; failing both, the
            // default protocols remain.
            try { ServicePointManager.SecurityProtocol |= (SecurityProtocolType)(3072 | 12288); }
            catch { try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { } }
            bool createdNew;
            // The mutex is created as initially owned; createdNew is false when another instance
            // already holds the name.
            var mutex = new Mutex(true, "Global\\OVPNKlient_single", out createdNew);
            if (Platform.Linux)
            {
                // bind the loopback listener ourselves — no pipe server exists
                // under Mono until the pipe loop starts after the form is up
                if (LinuxSend(args)) { return; }
                // On Linux the TCP port, not the mutex, decides; reaching here means this process
                // bound the port, so it proceeds as the first instance.
                createdNew = true;
            }
            if (!createdNew)
            {
                SendToRunning(args);
                return;
            }
            // Unhandled UI-thread and background exceptions are written to crash.log through Crash
            // rather than ending in the default dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Crash(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash(e.ExceptionObject as Exception);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A null window handle gives a screen Graphics, so S reflects the primary display's
            // DPI, e.g. 120 DPI gives 1.25.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) S = g.DpiX / 96f;
            Lang.Apply();
            main = new MainForm(args);
            // The listener thread starts only after main exists, because it calls
            // main.BeginInvoke; being a background thread it does not keep the process alive after
            // the form closes.
            new Thread(Platform.Linux ? (ThreadStart)LinuxLoop : PipeLoop) { IsBackground = true, Name = "ipc" }.Start();
            Application.Run(main);
            // Keeps the mutex reachable until Run returns; otherwise the GC could collect it early
            // and release the single-instance claim.
            GC.KeepAlive(mutex);
        }

        static void Crash(Exception e)
        {
            try { File.AppendAllText(Path.Combine(Paths.Data, "crash.log"), DateTime.Now + " " + e + "\r\n\r\n"); }
            catch { }
        }

        /// <summary>
        /// "--show" is always sent first so the running instance raises its window even with no
        /// other arguments; lines are joined with '\n' and split the same way by the receiver.
        /// </summary>
        static void SendToRunning(string[] args)
        {
            try
            {
                using (var client = new System.IO.Pipes.NamedPipeClientStream(".", PipeName, System.IO.Pipes.PipeDirection.Out))
                {
                    // Waits at most 3 s for the pipe; on timeout or any error this launch just
                    // exits without passing its arguments.
                    client.Connect(3000);
                    string[] all = new string[args.Length + 1];
                    all[0] = "--show"; Array.Copy(args, 0, all, 1, args.Length);
                    byte[] data = Encoding.UTF8.GetBytes(string.Join("\n", all));
                    client.Write(data, 0, data.Length);
                }
            }
            catch { }
        }

        /// <summary>Try binding the loopback listener — if another instance holds
        /// the port, forward our arguments to it instead and report true.</summary>
        static bool LinuxSend(string[] args)
        {
            // Binding succeeding means no other instance holds the port; the listener is kept for
            // LinuxLoop and false tells Main to start normally.
            try { linuxListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, LinuxPort); linuxListener.Start(); return false; }
            catch { linuxListener = null; }
            try
            {
                using (var c = new System.Net.Sockets.TcpClient())
                {
                    c.Connect(System.Net.IPAddress.Loopback, LinuxPort);
                    string[] all = new string[args.Length + 1];
                    all[0] = "--show"; Array.Copy(args, 0, all, 1, args.Length);
                    // The "OVPNC1\n" prefix lets the listener drop connections that did not come
                    // from this client.
                    byte[] data = Encoding.UTF8.GetBytes("OVPNC1\n" + string.Join("\n", all));
                    c.GetStream().Write(data, 0, data.Length);
                }
                return true;
            }
            catch { return false; }
        }

        static void LinuxLoop()
        {
            // Null when the port could not be bound, in which case this instance never receives
            // arguments.
            if (linuxListener == null) return;
            while (true)
            {
                try
                {
                    using (var c = linuxListener.AcceptTcpClient())
                    {
                        // ReadToEnd returns only when the sender closes the connection, so each
                        // connection carries exactly one message.
                        string msg = new StreamReader(c.GetStream(), Encoding.UTF8).ReadToEnd();
                        if (!msg.StartsWith("OVPNC1\n")) continue;
                        // 7 is the length of "OVPNC1\n".
                        string[] lines = msg.Substring(7).Split('\n');
                        // HandleArgs runs on the UI thread; this thread only queues the call.
                        main.BeginInvoke(new Action(() => main.HandleArgs(lines)));
                    }
                }
                catch { Thread.Sleep(500); }
            }
        }

        static void PipeLoop()
        {
            while (true)
            {
                try
                {
                    // A new server instance per message: one connection, read to the end, then
                    // disposed before the next wait.
                    using (var server = new System.IO.Pipes.NamedPipeServerStream(PipeName, System.IO.Pipes.PipeDirection.In))
                    {
                        server.WaitForConnection();
                        string msg = new StreamReader(server, Encoding.UTF8).ReadToEnd();
                        string[] lines = msg.Split('\n');
                        main.BeginInvoke(new Action(() => main.HandleArgs(lines)));
                    }
                }
                catch { Thread.Sleep(500); }
            }
        }
    }

    /// <summary>Gradient panel — DoubleBuffered so it doesn't flicker.</summary>
    class GradientPanel : Panel
    {
        public GradientPanel() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        protected override void OnPaint(PaintEventArgs e)
        {
            // A zero-size rectangle would make the gradient brush throw, e.g. while minimised.
            if (Width <= 0 || Height <= 0) return;
            using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle, Theme.Accent, Theme.AccentHover, 0f))
                e.Graphics.FillRectangle(br, ClientRectangle);
        }
    }

    class Tile : Panel
    {
        readonly Label t = new Label(), v = new Label();
        public Tile() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            // Dock instead of a fixed width so a column can never be squeezed off
            // screen; Dock:Fill keeps tiles of a row exactly equal width.
            Dock = DockStyle.Fill;
            // Sizes are given at 96 DPI and scaled, e.g. height 58 becomes 72 at S = 1.25.
            Height = (int)(58 * Program.S); Margin = new Padding((int)(4 * Program.S)); Padding = new Padding((int)(10 * Program.S), (int)(7 * Program.S), (int)(8 * Program.S), (int)(4 * Program.S));
            t.Dock = DockStyle.Top; t.AutoSize = false; t.Height = (int)(20 * Program.S); t.ForeColor = Theme.Sub; t.Font = Theme.F(8.75f); t.BackColor = Color.Transparent;
            v.Dock = DockStyle.Fill; v.ForeColor = Theme.Text; v.Font = Theme.F(10.5f, FontStyle.Bold); v.BackColor = Color.Transparent;
            v.AutoEllipsis = true;
            // v is added before t so the Top-docked title is laid out first and the Fill-docked
            // value takes the remaining space below it.
            Controls.Add(v); Controls.Add(t);
        }
        public string Title { set { t.Text = value; } }
        /// <summary>
        /// Setting only on change avoids relayout and repaint when the same value is pushed
        /// repeatedly.
        /// </summary>
        public string Value { set { if (v.Text != value) v.Text = value; } }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The corners outside the rounded path are painted in Card so they blend with the
            // parent.
            using (var bg = new SolidBrush(Theme.Card)) e.Graphics.FillRectangle(bg, ClientRectangle);
            // The half-pixel inset and 1.5 reduction keep the 1-pixel border inside the client
            // area; the corner radius scales with DPI.
            using (var p = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 11 * Program.S))
            using (var b = new SolidBrush(Theme.Card2)) using (var pen = new Pen(Theme.Border))
            {
                e.Graphics.FillPath(b, p); e.Graphics.DrawPath(pen, p);
            }
        }
    }
}
