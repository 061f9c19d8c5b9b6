/*
 * Starts the Windows Forms client as a single instance, builds its main window, and provides a
 * helper that shuts down other VPN tunnels. Main holds a named mutex on Windows or binds a
 * loopback TCP port on Linux. A second launch forwards its arguments, prefixed by "--show", over a
 * named pipe or that socket, and then exits. In the first instance a background "ipc" thread
 * passes those lines to MainForm.HandleArgs on the UI thread. MainForm lists profiles from Store,
 * imports .ovpn files or links through Sub, starts and stops the Engine, and redraws its labels
 * and tiles from Engine events and a one-second timer.
 */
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
    /// Enabled reads the stop_other_vpn setting, which defaults to true. StopWindows does not read
    /// Enabled itself, so it acts whenever it is called.
    /// </summary>
    static class OtherVpn
    {
        // Kill other (non-OVPN) VPNs ONLY — never me. Best-effort, silent.
        public static bool Enabled { get { return Settings.GetBool("stop_other_vpn", true); } }

        /// Stops other VPNs on Windows and returns what was stopped; on Linux
        /// nothing is done and the list stays empty.
        public static List<string> StopWindows(Action<string> log, int ownPid)
        {
            // Collects a readable label for each tunnel stopped: first the OpenVPN processes, then
            // each line printed by the PowerShell script. The same list is logged and returned.
            var done = new List<string>();
            // On Linux the empty list is returned before any process is touched.
            if (Platform.Linux) return done;
            try
            {
                // Each process named openvpn is handled on its own. A failure on one, such as a
                // process that has already exited or access being denied, is swallowed, so the
                // remaining processes are still tried.
                foreach (var pr in Process.GetProcessesByName("openvpn"))
                {
                    try
                    {
                        if (pr.Id == ownPid) continue;          // never our own managed tunnel
                        // WaitForExit(3000) gives up after three seconds whether or not the
                        // process has ended. The label is added once Kill has not thrown.
                        pr.Kill(); pr.WaitForExit(3000);
                        // pr.Id is read here, before the finally block disposes pr.
                        done.Add("OpenVPN (pid " + pr.Id + ")");
                    }
                    catch { }
                    finally { pr.Dispose(); }
                }
            }
            catch { }

            try
            {
                // The script handles three kinds of tunnel and writes one stdout line per tunnel
                // it stops; those lines become entries of done. SilentlyContinue keeps a missing
                // cmdlet, service or file from aborting the later parts.
                string pscmd =
                    "$ErrorActionPreference='SilentlyContinue';" +
                    // Windows VPN (PPTP/IKEv2/L2TP) connected
                    "Get-VpnConnection | Where-Object { $_.ConnectionStatus -eq 'Connected' } | ForEach-Object { rasdial $_.Name /disconnect | Out-Null; 'Windows VPN: ' + $_.Name };" +
                    // WireGuard tunnel services
                    "Get-Service -Name 'WireGuardTunnel$*' | Where-Object { $_.Status -eq 'Running' } | ForEach-Object { Stop-Service -InputObject $_ -Force; 'WireGuard: ' + $_.Name };" +
                    // Cloudflare WARP (warp-cli)
                    "$w=Join-Path $env:ProgramFiles 'Cloudflare\\Cloudflare WARP\\warp-cli.exe';" +
                    "if(Test-Path $w){ $s=(& $w status 2>&1 | Out-String); if($s -cmatch 'Status update: Connected'){ & $w disconnect | Out-Null; 'Cloudflare WARP' } }";
                // -EncodedCommand takes base64 of UTF-16LE text, which Encoding.Unicode produces.
                // This avoids quoting the script's $ signs and quotes on the command line.
                string enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(pscmd));
                var psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + enc)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                // Stdout is read synchronously. Stderr is drained asynchronously by the empty
                // handler so that a full error pipe cannot stall the script while stdout is being
                // read.
                using (var pr = Process.Start(psi))
                {
                    pr.ErrorDataReceived += (s, e) => { };   // drain, ignore errors
                    pr.BeginErrorReadLine();
                    string outp = pr.StandardOutput.ReadToEnd();
                    // ReadToEnd returns only once stdout closes. The 25-second wait therefore
                    // covers a process that has closed its output but is still running; such a
                    // process is then killed.
                    if (!pr.WaitForExit(25000)) { try { pr.Kill(); } catch { } }
                    // CR characters are removed and blank lines skipped. For example, "WireGuard:
                    // WireGuardTunnel$home\r\n\r\n" adds exactly one entry.
                    foreach (string line in outp.Replace("\r", "").Split('\n'))
                        if (line.Trim().Length > 0) done.Add(line.Trim());
                }
            }
            catch { }
            // Logging runs after both stages, one line per entry, and only when a log callback was
            // given.
            foreach (string d in done) if (log != null) log("🔌 " + Lang.T("Başga VPN öçürildi: ", "Выключен другой VPN: ") + d);
            return done;
        }
    }
    internal static class Program
    {
        /// <summary>
        /// Set once in Main before MainForm is built. Controls read it in their constructors, so it
        /// must be set before any window is created.
        /// </summary>
        public static float S = 1f;   // UI scale from DPI (1 = 96 DPI, 1.25 at 120, 1.5 at 144)
        /// <summary>
        /// Shared by SendToRunning, the client side, and PipeLoop, the server side.
        /// </summary>
        private const string PipeName = "OVPNKlient_ipc";
        private static MainForm main;

        // Linux: single instance is a loopback TCP listener; a second launch
        // connects and hands over its arguments like the Windows named pipe.
        const int LinuxPort = 47391;
        /// <summary>
        /// Bound in LinuxSend and served by LinuxLoop. It stays null when binding failed, and
        /// LinuxLoop then returns at once.
        /// </summary>
        static System.Net.Sockets.TcpListener linuxListener;

        [STAThread]
        static void Main(string[] args)
        {
            // ORs extra protocol flags, given by numeric value, into the set allowed for HTTPS
            // calls, keeping the existing flags. If the runtime rejects that value, the fallback
            // adds only Tls12.
            try { ServicePointManager.SecurityProtocol |= (SecurityProtocolType)(3072 | 12288); }
            catch { try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { } }
            bool createdNew;
            // createdNew is false when another process already owns the mutex. GC.KeepAlive at the
            // end of Main holds the mutex until Application.Run returns.
            var mutex = new Mutex(true, "Global\\OVPNKlient_single", out createdNew);
            // On Linux the port, not the mutex, decides. A successful bind makes this the first
            // instance; a failed bind followed by a successful forward ends this launch.
            if (Platform.Linux)
            {
                // bind the loopback listener ourselves — no pipe server exists
                // under Mono until the pipe loop starts after the form is up
                if (LinuxSend(args)) { return; }
                // Forced to true. If both binding and forwarding failed, this instance still runs,
                // but it has no listener.
                createdNew = true;
            }
            if (!createdNew)
            {
                // The second instance hands over its arguments and exits without opening a window.
                SendToRunning(args);
                return;
            }
            // With CatchException, UI-thread exceptions go to ThreadException instead of the
            // default error dialog. Both handlers only append to crash.log.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Crash(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash(e.ExceptionObject as Exception);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Scale from the desktop's horizontal DPI: 96 gives 1 and 144 gives 1.5.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) S = g.DpiX / 96f;
            Lang.Apply();
            main = new MainForm(args);
            // Started after main exists, because both loops call main.BeginInvoke. IsBackground
            // stops the thread from keeping the process alive after Run returns.
            new Thread(Platform.Linux ? (ThreadStart)LinuxLoop : PipeLoop) { IsBackground = true, Name = "ipc" }.Start();
            Application.Run(main);
            // Keeps the mutex reachable until Run returns, so it cannot be collected and released
            // while the window is open.
            GC.KeepAlive(mutex);
        }

        static void Crash(Exception e)
        {
            // Any failure while writing the log is ignored.
            try { File.AppendAllText(Path.Combine(Paths.Data, "crash.log"), DateTime.Now + " " + e + "\r\n\r\n"); }
            catch { }
        }

        static void SendToRunning(string[] args)
        {
            try
            {
                // Connect waits at most 3 seconds. Any failure is swallowed, and the second launch
                // simply exits.
                using (var client = new System.IO.Pipes.NamedPipeClientStream(".", PipeName, System.IO.Pipes.PipeDirection.Out))
                {
                    client.Connect(3000);
                    string[] all = new string[args.Length + 1];
                    // "--show" is prepended so the running window is raised even when no arguments
                    // were given. Lines are joined by \n to match PipeLoop's split; for example,
                    // {"a.ovpn"} is sent as "--show\na.ovpn".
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
            // Only the first instance can bind the port. Returning false here means this launch
            // continues as the main instance.
            try { linuxListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, LinuxPort); linuxListener.Start(); return false; }
            catch { linuxListener = null; }
            try
            {
                using (var c = new System.Net.Sockets.TcpClient())
                {
                    c.Connect(System.Net.IPAddress.Loopback, LinuxPort);
                    string[] all = new string[args.Length + 1];
                    all[0] = "--show"; Array.Copy(args, 0, all, 1, args.Length);
                    // The OVPNC1\n prefix marks a message from this program; LinuxLoop drops any
                    // connection without it.
                    byte[] data = Encoding.UTF8.GetBytes("OVPNC1\n" + string.Join("\n", all));
                    c.GetStream().Write(data, 0, data.Length);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Serves one connection at a time. Any error, including BeginInvoke after the window has
        /// gone, pauses 500 ms and the loop goes on.
        /// </summary>
        static void LinuxLoop()
        {
            if (linuxListener == null) return;
            while (true)
            {
                try
                {
                    using (var c = linuxListener.AcceptTcpClient())
                    {
                        // ReadToEnd waits until the sender closes its socket, which LinuxSend does
                        // when its using block ends.
                        string msg = new StreamReader(c.GetStream(), Encoding.UTF8).ReadToEnd();
                        // continue still disposes the client, because it leaves the using block.
                        if (!msg.StartsWith("OVPNC1\n")) continue;
                        // Substring(7) drops the seven characters of "OVPNC1\n".
                        string[] lines = msg.Substring(7).Split('\n');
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
                    // A new pipe server is created for each message and disposed after reading it,
                    // so one client is served at a time. Errors pause for 500 ms before the next
                    // attempt.
                    using (var server = new System.IO.Pipes.NamedPipeServerStream(PipeName, System.IO.Pipes.PipeDirection.In))
                    {
                        server.WaitForConnection();
                        string msg = new StreamReader(server, Encoding.UTF8).ReadToEnd();
                        // Splits on \n only. HandleArgs trims each line, which removes any stray
                        // \r.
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
        /// <summary>
        /// With these style flags the panel paints its whole area itself, redraws on resize and is
        /// double-buffered.
        /// </summary>
        public GradientPanel() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Skips painting when the panel has no area, because the gradient brush needs a
            // non-empty rectangle.
            if (Width <= 0 || Height <= 0) return;
            // An angle of 0 runs the gradient left to right, from Accent to AccentHover.
            using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle, Theme.Accent, Theme.AccentHover, 0f))
                e.Graphics.FillRectangle(br, ClientRectangle);
        }
    }

    class Tile : Panel
    {
        /// <summary>
        /// t is the small title strip and v the bold value that fills the rest of the tile.
        /// </summary>
        readonly Label t = new Label(), v = new Label();
        public Tile() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            // Dock instead of a fixed width so a column can never be squeezed off
            // screen; Dock:Fill keeps tiles of a row exactly equal width.
            Dock = DockStyle.Fill;
            // Sizes are scaled by Program.S; for example, at 1.25 the height is (int)(58*1.25) =
            // 72.
            Height = (int)(58 * Program.S); Margin = new Padding((int)(4 * Program.S)); Padding = new Padding((int)(10 * Program.S), (int)(7 * Program.S), (int)(8 * Program.S), (int)(4 * Program.S));
            t.Dock = DockStyle.Top; t.AutoSize = false; t.Height = (int)(20 * Program.S); t.ForeColor = Theme.Sub; t.Font = Theme.F(8.75f); t.BackColor = Color.Transparent;
            v.Dock = DockStyle.Fill; v.ForeColor = Theme.Text; v.Font = Theme.F(10.5f, FontStyle.Bold); v.BackColor = Color.Transparent;
            v.AutoEllipsis = true;
            // v is added before t. Docking is laid out from the last-added control, so t takes the
            // top strip and v fills what remains.
            Controls.Add(v); Controls.Add(t);
        }
        public string Title { set { t.Text = value; } }
        /// <summary>
        /// Assigns only when the text changes, so the once-a-second Render does not repaint
        /// unchanged values.
        /// </summary>
        public string Value { set { if (v.Text != value) v.Text = value; } }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The Card fill covers the corners outside the rounded shape. The path is inset by
            // half a pixel so the outline stays inside the bounds, and the corner radius of 11 is
            // scaled.
            using (var bg = new SolidBrush(Theme.Card)) e.Graphics.FillRectangle(bg, ClientRectangle);
            using (var p = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 11 * Program.S))
            using (var b = new SolidBrush(Theme.Card2)) using (var pen = new Pen(Theme.Border))
            {
                e.Graphics.FillPath(b, p); e.Graphics.DrawPath(pen, p);
            }
        }
    }

    /// <summary>
    /// The main window: the profiles, import by link or file, connect, the live tiles and the log.
    /// Engine reports from its own threads, so every handler marshals to the UI thread.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// Its Changed and LogLine events are wired up in the constructor and can fire from
        /// Engine's own threads.
        /// </summary>
        readonly Engine engine = new Engine();
        readonly Label state = new Label(), error = new Label();
        readonly ListBox list = new ListBox();
        readonly TextBox link = new TextBox(), log = new TextBox();
        readonly FlatBtn connect = new FlatBtn("", true);
        readonly Tile tDur = new Tile(), tDown = new Tile(), tUp = new Tile(), tIp = new Tile(), tServer = new Tile(), tSub = new Tile();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        readonly NotifyIcon tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "OVPN Client" };
        /// <summary>
        /// Hidden until ShowUpdate finds a pending update.
        /// </summary>
        readonly TableLayoutPanel banner = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, AutoSize = true, Visible = false, BackColor = Theme.Card2 };
        readonly Label updText = new Label();
        readonly FlatBtn updClose = new FlatBtn("✕", false);
        /// <summary>
        /// The latest result of Updater.Pending, read by the banner's Download and close buttons.
        /// </summary>
        Updater.Info upd;
        /// <summary>
        /// startHidden comes from --tray and is used up by SetVisibleCore. exiting is set by the
        /// tray's Exit so that closing is not turned into hiding.
        /// </summary>
        bool startHidden, exiting;

        public MainForm(string[] args)
        {
            Text = "OVPN Client";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(S(720), S(720)); MinimumSize = new Size(S(560), S(600));
            BackColor = Theme.Card; ForeColor = Theme.Text; Font = Theme.F(10);

            var head = new GradientPanel { Dock = DockStyle.Top, Height = S(70), Padding = new Padding(S(16), S(10), S(16), S(6)) };
            state.Dock = DockStyle.Fill; state.ForeColor = Color.White; state.BackColor = Color.Transparent; state.AutoEllipsis = true;
            // state is added before the Top-docked title, so the title sits above it and state
            // fills the space below.
            head.Controls.Add(state);
            head.Controls.Add(new Label { Text = "OVPN Client", Dock = DockStyle.Top, Height = S(28), ForeColor = Color.White, BackColor = Color.Transparent, Font = Theme.F(14, FontStyle.Bold) });

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(S(12)), BackColor = Theme.Card };
            // Five auto-sized rows hold the list, link row, buttons, tiles and error label; the
            // sixth row takes the remaining height for the log.
            for (int i = 0; i < 5; i++) root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            list.Anchor = AnchorStyles.Left | AnchorStyles.Right; list.Height = S(96); list.DisplayMember = "Name";
            list.BackColor = Theme.Card2; list.ForeColor = Theme.Text; list.BorderStyle = BorderStyle.FixedSingle;
            // Saves the selected id as "last" so Fill can reselect it on the next start. It also
            // redraws, because the subscription tile depends on Chosen.
            list.SelectedIndexChanged += (s, e) => { Profile p = Chosen; if (p != null) Settings.Set("last", p.Id); Render(); };
            root.Controls.Add(list);

            // The link field and its button; Enter in the field imports too.
            var linkRow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Right, BackColor = Theme.Card };
            linkRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); linkRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            link.Anchor = AnchorStyles.Left | AnchorStyles.Right; link.BackColor = Theme.Card2; link.ForeColor = Theme.Text;
            var imp = new FlatBtn(Lang.T("Import", "Импорт"), false);
            // ImportLink only starts a thread, so the field is cleared straight away, before the
            // fetch finishes.
            imp.Click += (s, e) => { if (link.Text.Trim().Length > 0) { ImportLink(link.Text.Trim()); link.Text = ""; } };
            link.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) imp.PerformClick(); };
            linkRow.Controls.Add(link); linkRow.Controls.Add(imp);
            root.Controls.Add(linkRow);

            var btns = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Left, BackColor = Theme.Card };
            connect.Click += (s, e) => Toggle();
            var file = new FlatBtn(Lang.T(".ovpn faýl", "Файл .ovpn"), false);
            file.Click += (s, e) => {
                using (var d = new OpenFileDialog { Filter = "OpenVPN (*.ovpn)|*.ovpn" })
                    if (d.ShowDialog(this) == DialogResult.OK) ImportFile(d.FileName);
            };
            var set = new FlatBtn(Lang.T("Sazlamalar", "Настройки"), false);
            set.Click += (s, e) => { using (var f = new SettingsForm(Engine.OpenVpnVersion())) f.ShowDialog(this); };
            btns.Controls.Add(connect); btns.Controls.Add(file); btns.Controls.Add(set);
            root.Controls.Add(btns);

            // Server and subscription texts are long, so they span more columns.
            var tiles = new TableLayoutPanel { ColumnCount = 3, RowCount = 3, Height = S(198), Anchor = AnchorStyles.Left | AnchorStyles.Right, BackColor = Theme.Card };
            // Fills left to right with spans: tDur, tDown and tUp make row one, tIp plus tServer
            // (span 2) make row two, and tSub (span 3) makes row three.
            for (int i = 0; i < 3; i++) tiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            for (int i = 0; i < 3; i++) tiles.RowStyles.Add(new RowStyle(SizeType.Percent, 33.3f));
            tiles.SetColumnSpan(tServer, 2); tiles.SetColumnSpan(tSub, 3);
            tDur.Title = Lang.T("Wagt", "Время"); tDown.Title = Lang.T("Ýüklenen", "Получено"); tUp.Title = Lang.T("Iberilen", "Отправлено");
            tIp.Title = Lang.T("Ýerli IP", "Локальный IP"); tServer.Title = Lang.T("Serwer", "Сервер"); tSub.Title = Lang.T("Abunalyk", "Подписка");
            tiles.Controls.AddRange(new Control[] { tDur, tDown, tUp, tIp, tServer, tSub });
            root.Controls.Add(tiles);

            // Auto-sizes, but wraps at 680 scaled pixels.
            error.AutoSize = true; error.ForeColor = Theme.Red; error.MaximumSize = new Size(S(680), 0);
            root.Controls.Add(error);

            log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; log.Dock = DockStyle.Fill;
            log.BackColor = Theme.Card2; log.ForeColor = Theme.Text2; log.Font = Theme.F(8.75f);
            root.Controls.Add(log);

            // Update banner: the version and its notes, Download, and close unless it is forced.
            banner.Padding = new Padding(S(12), S(6), S(12), S(6));
            banner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            updText.AutoSize = true; updText.Anchor = AnchorStyles.Left; updText.ForeColor = Theme.Text; updText.MaximumSize = new Size(S(520), 0);
            var updGet = new FlatBtn(Lang.T("Ýükle", "Скачать"), true);
            updGet.Click += (s, e) => Platform.OpenUrl(upd.Url);
            // Dismiss, then ShowUpdate reads Pending again; the banner hides when nothing is
            // pending.
            updClose.Click += (s, e) => { Updater.Dismiss(upd); ShowUpdate(); };
            banner.Controls.Add(updText); banner.Controls.Add(updGet); banner.Controls.Add(updClose);

            // The last-added control docks first, so head sits at the top, the banner goes below
            // it, and root fills the rest.
            Controls.Add(root); Controls.Add(banner); Controls.Add(head);

            var mConn = new MSO("", null, (s, e) => Toggle());
            var menu = new ContextMenuStrip();
            menu.Items.AddRange(new ToolStripItem[] {
                new MSO(Lang.T("Aç", "Открыть"), null, (s, e) => HandleArgs(new[] { "--show" })), mConn, new MSS(),
                new MSO(Lang.T("Çykyş", "Выход"), null, (s, e) => { exiting = true; Close(); }) });
            // The Connect/Disconnect label is worked out each time the menu opens, from the
            // engine's state at that moment.
            menu.Opening += (s, e) => mConn.Text = engine.State == VpnState.Off ? Lang.T("Birik", "Подключить") : Lang.T("Öçür", "Отключить");
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => HandleArgs(new[] { "--show" });
            tray.Visible = true;
            // --tray makes the first Show leave the window hidden.
            startHidden = Array.IndexOf(args, "--tray") >= 0;

            // Ui marshals these cross-thread reports onto the UI thread.
            engine.Changed += () => Ui(Render);
            engine.LogLine += l => Ui(() => log.AppendText(l + Environment.NewLine));
            // Each tick also calls Updater.Check, with a callback that refreshes the banner on the
            // UI thread.
            timer.Tick += (s, e) => { Render(); Updater.Check(false, () => Ui(ShowUpdate)); };
            timer.Start();
            Disposed += (s, e) => timer.Dispose();
            // With null, the profile saved as "last" is selected, or else the first one.
            Fill(null);
            // The handle exists before any import thread reports back through BeginInvoke.
            CreateHandle();
            // Start arguments are handled exactly like those from a second launch.
            HandleArgs(args);
            ShowUpdate();
            Updater.Check(false, () => Ui(ShowUpdate));
            Sub.PingSite();
            Profile c = Chosen;
            // When the subscription info is older than 30 minutes (1,800,000 ms), it is fetched on
            // a pool thread and the window is then redrawn.
            if (c != null && c.SubUrl != null && Sub.InfoAgeMs(c) > 30 * 60 * 1000)
                ThreadPool.QueueUserWorkItem(_ => { Sub.FetchInfo(c); Ui(Render); });
            // Runs once the message loop starts, so a login prompt has its window.
            if (Settings.GetBool("autoconnect", false)) Ui(() => { if (Chosen != null) Connect(Chosen); });
        }

        /// <summary>
        /// Uses Math.Round's default banker's rounding: at scale 1.25, S(10) = 12.5 becomes 12,
        /// while S(70) = 87.5 becomes 88.
        /// </summary>
        static int S(int v) { return (int)Math.Round(v * Program.S); }

        /// <summary>--tray: the first Show (Application.Run's) leaves the window hidden.</summary>
        protected override void SetVisibleCore(bool value)
        {
            // Application.Run's first Show is turned into hide. Later calls, such as from --show,
            // pass through unchanged.
            if (startHidden) { startHidden = false; value = false; }
            base.SetVisibleCore(value);
        }

        void ShowUpdate()
        {
            // A null Pending hides the banner. Force hides the close button, so a forced update
            // cannot be dismissed.
            upd = Updater.Pending();
            banner.Visible = upd != null;
            if (upd == null) return;
            updText.Text = Lang.T("Täze wersiýa ", "Новая версия ") + upd.Version + (upd.Notes.Length > 0 ? ": " + upd.Notes : "");
            updClose.Visible = !upd.Force;
        }

        /// <summary>
        /// Null when nothing is selected.
        /// </summary>
        Profile Chosen { get { return list.SelectedItem as Profile; } }

        void Ui(Action a)
        {
            // BeginInvoke throws once the window is gone; a late report is then dropped.
            try { BeginInvoke(a); } catch { }
        }

        /// <summary>Lists Store.All and selects p, else the profile remembered as "last".</summary>
        void Fill(Profile p)
        {
            // An explicit p wins over the saved id. If the id matches no profile, the first
            // profile is used; an empty store selects nothing.
            string id = p != null ? p.Id : Settings.Get("last", null);
            list.Items.Clear();
            foreach (Profile x in Store.All) list.Items.Add(x);
            Profile sel = Store.All.FirstOrDefault(x => x.Id == id) ?? Store.All.FirstOrDefault();
            // Setting SelectedItem fires SelectedIndexChanged, which saves "last" and calls
            // Render.
            if (sel != null) list.SelectedItem = sel;
        }

        /// <summary>
        /// Handles start and second-launch arguments: --show raises the window, --tray is for
        /// Program, every other line is a .ovpn file or a link.
        /// </summary>
        public void HandleArgs(string[] lines)
        {
            foreach (string raw in lines)
            {
                // Null entries count as empty. Trimming also removes \r left over from pipe
                // messages.
                string a = (raw ?? string.Empty).Trim();
                if (a.Length == 0 || a == "--tray") continue;
                if (a == "--show")
                {
                    Show();
                    // Show alone does not restore a minimized window.
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    Activate();
                }
                else if (File.Exists(a)) ImportFile(a);
                else ImportLink(a);
            }
        }

        /// <summary>A profile with the same sub link is updated; any other is added.</summary>
        Profile Save(string name, string cfg, string sub)
        {
            // With no sub link a new profile is added every time, so importing the same file twice
            // gives two profiles.
            Profile p = sub == null ? null : Store.All.FirstOrDefault(x => x.SubUrl == sub);
            if (p == null) { p = new Profile { SubUrl = sub }; Store.All.Add(p); }
            p.Name = name; p.Config = cfg;
            // The store is saved first, then the list is refilled with p selected.
            Store.Save();
            Fill(p);
            return p;
        }

        void ImportFile(string path)
        {
            try
            {
                // Reads and normalizes on the UI thread. Sub.DefaultName receives the config and
                // the file name without its extension. Errors are shown in a dialog.
                string cfg = Sub.Normalize(File.ReadAllText(path));
                Save(Sub.DefaultName(cfg, Path.GetFileNameWithoutExtension(path)), cfg, Sub.SubFromConfig(cfg));
            }
            catch (Exception e) { Dlg.Info(this, e.Message, true); }
        }

        /// <summary>Fetches off the UI thread; the app link's name wins over the server's.</summary>
        void ImportLink(string raw)
        {
            string url, name;
            // name becomes null unless the input parses as an app link; Save then uses the
            // server's name.
            if (!Sub.ParseAppLink(raw, out url, out name)) name = null;
            // Computed on the UI thread before the fetch, and used by Save as the key for matching
            // existing profiles.
            string sub = Sub.NormalizeLink(raw);
            new Thread(() =>
            {
                try
                {
                    Sub.Result r = Sub.Fetch(raw);
                    // Save touches the list, so it runs on the UI thread. Invoke blocks this
                    // thread until Save returns the profile.
                    Profile p = (Profile)Invoke(new Func<Profile>(() => Save(string.IsNullOrEmpty(name) ? r.Name : name, r.Config, sub)));
                    Sub.FetchInfo(p);
                    Ui(Render);
                }
                catch (Exception e) { Ui(() => Dlg.Info(this, e.Message, true)); }
            }) { IsBackground = true, Name = "import" }.Start();
        }

        void Toggle()
        {
            // Any state other than Off, including connecting or reconnecting, stops the engine.
            if (engine.State != VpnState.Off) { engine.Stop(); return; }
            Profile p = Chosen;
            if (p != null) Connect(p);
        }

        /// <summary>
        /// Asks the login when the profile needs one; a profile with a sub link is first refreshed
        /// from it (refresh_on_connect), off the UI thread. When that fails, its message goes to the
        /// log and the stored config is used.
        /// </summary>
        void Connect(Profile p)
        {
            string user = null, pass = null;
            // The login is asked on the UI thread before any thread starts; Cancel aborts the
            // whole connect.
            if (p.Info.NeedsAuth && !AskLogin(out user, out pass)) return;
            // Without a sub link, or with refresh_on_connect off, the engine starts at once with
            // the stored config.
            if (p.SubUrl == null || !Settings.GetBool("refresh_on_connect", true)) { engine.Start(p, user, pass); return; }
            new Thread(() =>
            {
                try
                {
                    Sub.Result r = Sub.Fetch(p.SubUrl);
                    // The new config is stored and saved on the UI thread.
                    Invoke(new Action(() => { p.Config = r.Config; Store.Save(); }));
                    Sub.FetchInfo(p);
                }
                catch (Exception e) { Ui(() => log.AppendText("✖ " + e.Message + Environment.NewLine)); }
                // Runs whether or not the refresh succeeded, using whatever config p holds by
                // then.
                engine.Start(p, user, pass);
            }) { IsBackground = true, Name = "refresh" }.Start();
        }

        /// <summary>Asks the login and password; false on Cancel. An empty login does not close it.</summary>
        bool AskLogin(out string user, out string pass)
        {
            using (var f = new Form { Text = Lang.T("Giriş", "Вход"), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.F(10), Padding = new Padding(S(14)) })
            {
                var u = new TextBox { Width = S(260) };
                var pw = new TextBox { Width = S(260), UseSystemPasswordChar = true };
                var ok = new FlatBtn(Lang.T("Birik", "Подключить"), true);
                // Its DialogResult closes the dialog with Cancel without any handler.
                var no = new FlatBtn(Lang.T("Ýatyr", "Отмена"), false) { DialogResult = DialogResult.Cancel };
                // Sets OK only when the trimmed login is non-empty; otherwise the dialog stays
                // open. Enter triggers this through AcceptButton.
                ok.Click += (s, e) => { if (u.Text.Trim().Length > 0) f.DialogResult = DialogResult.OK; };
                var row = new FlowLayoutPanel { AutoSize = true };
                row.Controls.Add(ok); row.Controls.Add(no);
                var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill };
                flow.Controls.AddRange(new Control[] { new Label { Text = Lang.T("Login", "Логин"), AutoSize = true }, u,
                    new Label { Text = Lang.T("Parol", "Пароль"), AutoSize = true }, pw, row });
                f.Controls.Add(flow);
                f.AcceptButton = ok; f.CancelButton = no;
                bool r = f.ShowDialog(this) == DialogResult.OK;
                // Both outputs are set even after Cancel.
                user = u.Text.Trim(); pass = pw.Text;
                return r;
            }
        }

        void Render()
        {
            VpnState s = engine.State;
            // Indexed by (int)s, so this order must match VpnState's numeric values 0 to 4.
            string[] words = { Lang.T("Öçük", "Отключено"), Lang.T("Birikýär...", "Подключение..."), Lang.T("Birikdi", "Подключено"),
                               Lang.T("Täzeden birikýär...", "Переподключение..."), Lang.T("Öçürilýär...", "Отключение...") };
            state.Text = words[(int)s] + (string.IsNullOrEmpty(engine.Detail) ? "" : " · " + engine.Detail);
            connect.Text = s == VpnState.Off ? Lang.T("Birik", "Подключить") : Lang.T("Öçür", "Отключить");
            // The duration is shown only while Connected.
            tDur.Value = s == VpnState.Connected ? Util.Dur(DateTime.Now - engine.ConnectedAt) : "—";
            tDown.Value = Util.Bytes(engine.BytesIn) + " · " + Util.Bytes((long)engine.SpeedIn) + "/s";
            tUp.Value = Util.Bytes(engine.BytesOut) + " · " + Util.Bytes((long)engine.SpeedOut) + "/s";
            // Engine keeps the last addresses after it stops; they are shown only while it runs.
            bool live = s != VpnState.Off;
            tIp.Value = live ? engine.LocalIp ?? "—" : "—";
            // The geo label is preferred over the bare remote IP.
            tServer.Value = !live ? "—" : (engine.GeoNow != null ? engine.GeoNow.LabelWithCity : engine.RemoteIp ?? "—") + (engine.UsesXor ? " · XOR-mask" : "");
            Dictionary<string, object> d = Sub.CachedInfo(Chosen);
            // A limit of zero or less is shown as ∞.
            long lim = Sub.Num(d, "limit");
            // With no cached info the whole tile shows a dash.
            tSub.Value = d == null ? "—" : Util.Date(Sub.Num(d, "expire")) + " · " + Util.Bytes(Sub.Num(d, "used")) + " / " + (lim > 0 ? Util.Bytes(lim) : "∞");
            error.Text = engine.LastError ?? "";
        }

        /// <summary>
        /// With tray_close the window only hides; otherwise, and on the tray's Exit, a running VPN is
        /// stopped and the program ends.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // tray_close defaults to true on Windows and false on Linux. It applies only to user
            // closes; the tray's Exit sets exiting to skip it.
            if (!exiting && e.CloseReason == CloseReason.UserClosing && Settings.GetBool("tray_close", !Platform.Linux))
            {
                e.Cancel = true; Hide();
                return;
            }
            // Waits up to 5 seconds for the engine to stop, then removes the tray icon.
            engine.StopAndWait(5000);
            tray.Dispose();
        }
    }
}
