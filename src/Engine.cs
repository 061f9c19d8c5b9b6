/*
 * Finds an OpenVPN executable, writes a filtered copy of the current profile and any credentials
 * into the run directory, and starts OpenVPN with a loopback management port. On Windows OpenVPN
 * is started directly; on Linux a helper is started directly as root or through pkexec. The launch
 * thread polls that port, and a reader thread turns the management notifications into state and
 * traffic fields. Output lines are matched against known error texts to fill LastError. On exit,
 * the temporary files are removed and the state returns to Off. If OpenVPN reported that no
 * adapter was free, one adapter creation and relaunch is tried first. Stop and StopAndWait set the
 * user-stop flag before signalling, so exit handling can tell a requested stop from a failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace OvpnKlient
{
    /// <summary>
    /// Drives one OpenVPN process at a time through its management socket and reports state,
    /// traffic and errors through the LogLine and Changed events. State is written from launch,
    /// management, output and exit threads without a lock; lk guards the log tail, and the stop
    /// flag against the start of the process.
    /// </summary>
    internal class Engine
    {
        /// <summary>
        /// Raised on whichever thread produced the line: the launch, output, management, geo or
        /// exit thread.
        /// </summary>
        public event Action<string> LogLine;
        public event Action Changed;

        /// <summary>
        /// Only SetState raises Changed after a write. OnExit sets this directly to Off just before
        /// an adapter relaunch.
        /// </summary>
        public VpnState State { get; private set; }
        public string Detail;
        public string LocalIp, RemoteIp;
        public DateTime ConnectedAt;
        public long BytesIn, BytesOut;
        public double SpeedIn, SpeedOut;
        public string LastError;
        public Profile Current;
        public GeoInfo GeoNow; // paýlanan serweriň ýurdy (adress-atlas.md 12)

        /// <summary>
        /// Rolling buffer of at most 60 recent log lines, read by LastLines and guarded by lk.
        /// </summary>
        private readonly List<string> tail = new List<string>();
        private readonly object lk = new object();
        /// <summary>
        /// Non-null only while the current profile needs the relay. PrepareConfig creates it and
        /// StopRelay disposes it.
        /// </summary>
        private XorRelay relay; // XOR-mask: ýerli relay + wintun otag (v1.3.3)

        public bool UsesXor { get { return relay != null; } }

        public Engine() { }

        /// <summary>
        /// Search order: PATH on Linux. On Windows: exe_path in the 64-bit registry view, then the
        /// key's default value plus bin\openvpn.exe, then exe_path in the 32-bit view, then fixed
        /// folders. Returns null when no candidate exists, and any registry error only skips that
        /// step.
        /// </summary>
        public static string OpenVpnExe()
        {
            if (Platform.Linux) return Platform.Which("openvpn");
            try
            {
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\OpenVPN"))
                {
                    string p = k == null ? null : k.GetValue("exe_path") as string;
                    if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
                    string d = k == null ? null : k.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(d))
                    {
                        string c = Path.Combine(d, "bin", "openvpn.exe");
                        if (File.Exists(c)) return c;
                    }
                }
            }
            catch { }
            try
            {
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\OpenVPN"))
                {
                    string p = k == null ? null : k.GetValue("exe_path") as string;
                    if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
                }
            }
            catch { }
            // ProgramW6432 names the 64-bit Program Files folder even in a 32-bit process. Without
            // it, the process's own Program Files folder is used.
            string pf = Environment.GetEnvironmentVariable("ProgramW6432")
                        ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string[] cand = {
                Path.Combine(pf, "OpenVPN", "bin", "openvpn.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "OpenVPN", "bin", "openvpn.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OpenVPN", "bin", "openvpn.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "openvpn", "bin", "openvpn.exe"),
            };
            foreach (string c in cand) if (File.Exists(c)) return c;
            return null;
        }

        /// <summary>
        /// Runs "openvpn --version" and returns the second space-separated word of the first output
        /// line, so "OpenVPN X.Y rest" gives "X.Y". Returns null when no executable is found, the
        /// whole line when it has one word, and "?" when starting or reading fails.
        /// </summary>
        public static string OpenVpnVersion()
        {
            string exe = OpenVpnExe();
            if (exe == null) return null;
            try
            {
                var si = new ProcessStartInfo(exe, "--version")
                { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (Process p = Process.Start(si))
                {
                    string head = p.StandardOutput.ReadLine() ?? "";
                    p.WaitForExit(3000);
                    string[] w = head.Split(' ');
                    return w.Length > 1 ? w[1] : head;
                }
            }
            catch { return "?"; }
        }

        /// <summary>
        /// The line is stored under lk, and the oldest line is dropped once there are more than 60.
        /// The event is raised after the lock is released.
        /// </summary>
        private void Log(string s)
        {
            lock (lk) { tail.Add(s); if (tail.Count > 60) tail.RemoveAt(0); }
            // Copying the delegate to a local keeps a handler removed between the null check and
            // the call from causing a null invocation.
            var h = LogLine; if (h != null) h(s);
        }
        private void Fire() { var h = Changed; if (h != null) h(); }
        private void SetState(VpnState s, string detail)
        {
            State = s; Detail = detail; Fire();
        }

        /// <summary>
        /// The credentials are stored before the state check. A call made while not Off therefore
        /// launches nothing but still replaces the credentials that a later Launch writes. For a
        /// new start, the counters and the error are reset, and geoGen is bumped so a geo thread
        /// from an earlier session drops its result.
        /// </summary>
        public void Start(Profile p, string user, string pass)
        {
            authUser = user; authPass = pass;
            if (State != VpnState.Off) return;
            Current = p; LastError = null; userStop = false; adapterRetry = false;
            BytesIn = BytesOut = 0; SpeedIn = SpeedOut = 0;
            LocalIp = RemoteIp = null;
            GeoNow = null; geoGen++;
            lock (lk) tail.Clear();
            SetState(VpnState.Connecting, "START");
            // Launch runs on a background thread, so Start returns at once while the state is
            // already Connecting.
            new Thread(() => Launch()) { IsBackground = true, Name = "ovpn-launch" }.Start();
        }

        /// <summary>
        /// These directives are commented out of the profile. Some would run scripts or plugins, or
        /// change user, directory, logging or pid files. Others would clash with the management,
        /// auth, service and driver options that Launch passes on the command line.
        /// </summary>
        private static readonly HashSet<string> Drop = new HashSet<string> {
            "user", "group", "daemon", "log", "log-append", "management", "management-hold",
            "management-query-passwords", "management-client", "up", "down", "route-up",
            "route-pre-down", "script-security", "chroot", "plugin", "service",
            "auth-user-pass", "writepid", "cd", "syslog", "iproute", "ipchange",
            "tls-verify", "learn-address", "dev-node", "client-connect", "client-disconnect",
            "auth-user-pass-verify", "windows-driver", "status", "askpass"
        };

        /// <summary>
        /// Line endings are normalised to LF, then each line is checked. Everything from a line
        /// starting with "&lt;" (not "&lt;/") through the next line starting with "&lt;/" is copied
        /// unchanged, so inline blocks such as certificates are never filtered. For other lines,
        /// the first token, with any leading "--" removed, is looked up in Drop. For example "
        /// --up /x.sh" gives key "up" and becomes "# [OVPN Client] --up /x.sh".
        /// </summary>
        internal static string Sanitize(string cfg)
        {
            var sb = new StringBuilder();
            bool inBlob = false;
            foreach (string raw in cfg.Replace("\r\n", "\n").Split('\n'))
            {
                string t = raw.Trim();
                if (inBlob) { sb.Append(raw).Append('\n'); if (t.StartsWith("</")) inBlob = false; continue; }
                if (t.StartsWith("<") && !t.StartsWith("</")) { inBlob = true; sb.Append(raw).Append('\n'); continue; }
                string key = (t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                              .FirstOrDefault() ?? "");
                if (key.StartsWith("--")) key = key.Substring(2);
                // Dropped lines are kept as comments, using the trimmed text.
                if (Drop.Contains(key)) { sb.Append("# [OVPN Client] ").Append(t).Append('\n'); continue; }
                sb.Append(raw).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Binding loopback port 0 makes the OS pick an unused port, which is read and then
        /// released for OpenVPN's --management option.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return p;
        }

        /// <summary>
        /// Wraps a value in double quotes so paths with spaces stay one command-line argument.
        /// </summary>
        private static string Q(string s) { return "\"" + s + "\""; }

        // XOR-mask: obfuscate direktiwasynyň orny bar bolsa, relay işledilýär,
        // serwer adyna TÄZE transporty tabşyrylan nusga ýanýar (v1.3.3)
        private string PrepareConfig(string cfg)
        {
            // A relay from an earlier launch is always disposed first. So a profile without the
            // directive leaves relay null, UsesXor false and the config unchanged.
            StopRelay();
            if (!XorRelay.HasScramble(cfg)) return cfg;
            relay = XorRelay.Create(cfg, Log);
            return relay.Config;
        }

        private void StopRelay()
        {
            // The field is cleared before disposing, so UsesXor turns false at once and a second
            // call finds nothing to dispose.
            var r = relay; relay = null;
            if (r != null) { try { r.Dispose(); } catch { } }
        }

        /// <summary>
        /// Generation counter: Start, OnExit and each StartGeo increment it, and a geo thread quits
        /// once its captured value no longer matches.
        /// </summary>
        private int geoGen;
        private void StartGeo()
        {
            // Makes up to three attempts, at about 1.5 s, 4.5 s and 7.5 s after connecting. It
            // stops early when the generation changes or the state leaves Connected, and keeps the
            // first non-null result of Geo.Lookup(null).
            if (!Settings.GetBool("show_country", true)) return;
            int gen = ++geoGen; GeoNow = null;
            new Thread(() =>
            {
                for (int i = 0; i < 3 && gen == geoGen; i++)
                {
                    Thread.Sleep(i == 0 ? 1500 : 3000);
                    if (gen != geoGen || State != VpnState.Connected) return;
                    GeoInfo g = Geo.Lookup(null);
                    if (g != null && gen == geoGen)
                    {
                        GeoNow = g; Log("🌍 " + Lang.T("Serweriň ýurdy: ", "Страна сервера: ")
                                        + g.LabelWithCity + " (" + g.Ip + ")"); Fire();
                        return;
                    }
                }
            }) { IsBackground = true, Name = "ovpn-geo" }.Start();
        }

        Process proc;
        EventWaitHandle exitEvt;
        TcpClient mgmt;
        StreamWriter mgmtW;
        string cfgPath, authPath;
        /// <summary>
        /// userStop is set by Stop or StopAndWait and checked by the launch and exit paths.
        /// adapterRetry limits adapter creation to one attempt per Start.
        /// </summary>
        bool userStop, adapterRetry;
        /// <summary>
        /// Hardware id set by OnOut when OpenVPN reports no usable adapter; OnExit passes it to
        /// tapctl.
        /// </summary>
        string busyHwid;

        private void Launch()
        {
            try
            {
                string bin = OpenVpnExe();
                if (bin == null)
                {
                    Fail(Platform.Linux
                         ? Lang.T("OpenVPN tapylmady. Terminalda: sudo apt install openvpn", "OpenVPN не найден. В терминале: sudo apt install openvpn")
                         : Lang.T("OpenVPN tapylmady. Sazlamalar → «OpenVPN gurna» düwmesine basyň (ýa-da diagnostika görüň).", "OpenVPN не найден. Настройки → кнопка «Установить OpenVPN» (или смотрите диагностику)."));
                    return;
                }
                if (Platform.Linux) { LaunchLinux(); return; }

                // beýleki VPN proseslerini aýyr (meniň proses — Dispose tapawudy däl)
                if (OtherVpn.Enabled)
                {
                    SetState(VpnState.Connecting, "STOP_OTHER");
                    // The id of this engine's current process, or -1 when there is none, is passed
                    // along with the log callback.
                    OtherVpn.StopWindows(Log, proc != null ? proc.Id : -1);
                    // A Stop during that step ends the launch here, returning to Off without
                    // writing any files.
                    if (userStop) { SetState(VpnState.Off, null); return; }
                    SetState(VpnState.Connecting, "START");
                }

                string run = Paths.Run;
                Profile p = Current;
                OvpnInfo info = p.Info;
                cfgPath = Path.Combine(run, "profile.ovpn");
                File.WriteAllText(cfgPath, Sanitize(PrepareConfig(p.Config)), new UTF8Encoding(false));
                authPath = null;
                if (info.NeedsAuth)
                {
                    authPath = Path.Combine(run, "auth.txt");
                    // The user name is on the first line and the password on the second, the
                    // layout --auth-user-pass reads from a file.
                    File.WriteAllText(authPath, (authUser ?? "") + "\n" + (authPass ?? "") + "\n",
                                      new UTF8Encoding(false));
                }

                int port = FreePort();
                // The process id plus the tick count gives a name unique to this launch. It names
                // the manual-reset event that --service watches; setting the event in Stop asks
                // OpenVPN to exit.
                string svcName = "OVPNKlient_exit_" + Process.GetCurrentProcess().Id + "_" + Environment.TickCount;
                exitEvt = new EventWaitHandle(false, EventResetMode.ManualReset, svcName);

                var sb = new StringBuilder();
                sb.Append("--service ").Append(svcName).Append(" 0");
                sb.Append(" --config ").Append(Q(cfgPath));
                sb.Append(" --management 127.0.0.1 ").Append(port);
                // --management-hold keeps OpenVPN waiting until "hold release" is sent over the
                // socket, so the state notifications enabled first are not missed.
                sb.Append(" --management-hold");
                sb.Append(" --setenv IV_GUI_VER ").Append(Q("OVPN-Client-Windows 1.3.7"));
                sb.Append(" --verb 3");
                if (authPath != null) sb.Append(" --auth-user-pass ").Append(Q(authPath)).Append(" --auth-nocache");
                if (Settings.GetBool("block_dns", true)) sb.Append(" --block-outside-dns");
                string drv = Settings.Get("driver", "auto");
                // With the relay active, "auto" and "dco" are turned into wintun; an explicit
                // "tap" choice is kept. For "auto" without the relay, no driver option is passed
                // and OpenVPN chooses.
                if (relay != null && (drv == "auto" || drv == "dco"))
                { drv = "wintun"; Log("🛡 XOR-mask: Wintun draýweri ulanylýar"); }
                if (drv == "wintun") sb.Append(" --disable-dco --windows-driver wintun");
                else if (drv == "tap") sb.Append(" --disable-dco --windows-driver tap-windows6");
                else if (drv == "dco") sb.Append(" --windows-driver ovpn-dco");

                // The auth file path is shown as "auth.txt". Without an auth file, "\0" is
                // searched for; it never occurs in the arguments, and Replace would throw on a
                // null search string.
                Log("▶ " + Path.GetFileName(bin) + " " + sb.ToString()
                    .Replace(authPath ?? "\0", "auth.txt"));

                var si = new ProcessStartInfo(bin, sb.ToString())
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                    WorkingDirectory = run
                };
                // Cleared before each start so an adapter report from the previous run cannot
                // trigger a second creation.
                busyHwid = null;
                lock (lk)
                {
                    // Stop found no process while the files were written, so none is started and
                    // the launch ends here, cleaned up as after an exit.
                    if (userStop) { OnExit(); return; }
                    // Starting under lk orders this against Stop. If Stop set userStop first, the
                    // check above ends the launch. Otherwise proc is assigned before Stop reads
                    // it, so Stop always gets the running process.
                    proc = new Process { StartInfo = si, EnableRaisingEvents = true };
                    proc.OutputDataReceived += (s, e) => { if (e.Data != null) OnOut(e.Data); };
                    proc.ErrorDataReceived += (s, e) => { if (e.Data != null) OnOut(e.Data); };
                    proc.Exited += (s, e) => OnExit();
                    proc.Start();
                }
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                // Connection is retried every 200 ms for up to 15 s, or until the process exits.
                // If it never succeeds, mgmt stays null and the launch just returns, leaving the
                // exit path to OnExit.
                DateTime conn = DateTime.Now.AddSeconds(15);
                while (DateTime.Now < conn && !proc.HasExited)
                {
                    TcpClient c = null;
                    try
                    {
                        c = new TcpClient();
                        c.Connect(IPAddress.Loopback, port);
                        mgmt = c; break;
                    }
                    catch { if (c != null) c.Close(); Thread.Sleep(200); }
                }
                if (mgmt == null) return;

                NetworkStream ns = mgmt.GetStream();
                // CRLF line endings and AutoFlush send each management command as soon as Cmd
                // writes it.
                mgmtW = new StreamWriter(ns, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                var th = new Thread(() => MgmtRead(ns)) { IsBackground = true, Name = "ovpn-mgmt" };
                th.Start();

                // "state on" and "bytecount 1" turn on >STATE notifications and a >BYTECOUNT line
                // every second. The hold commands then let the held OpenVPN continue.
                Cmd("state on");
                Cmd("bytecount 1");
                Cmd("hold off");
                Cmd("hold release");
            }
            catch (Exception ex) { Fail(ex.Message); }
        }

        /// <summary>
        /// Creates the run directory as 700 and the files as 600 before writing secrets into them.
        /// The helper is then started with: optional --stop-others, config path, port, management
        /// password file, and the auth file when needed.
        /// </summary>
        private void LaunchLinux()
        {
            Profile p = Current;
            OvpnInfo info = p.Info;
            string run = Paths.Run;
            Chmod("700", run);
            cfgPath = Path.Combine(run, "profile.ovpn");
            File.WriteAllText(cfgPath, Sanitize(PrepareConfig(p.Config)), new UTF8Encoding(false));
            Chmod("600", cfgPath);
            authPath = null;
            if (info.NeedsAuth)
            {
                authPath = Path.Combine(run, "auth.txt");
                // The empty file is created and restricted first, so the credentials are only ever
                // written into a file already limited to the owner.
                File.WriteAllText(authPath, "", new UTF8Encoding(false));
                Chmod("600", authPath);
                File.WriteAllText(authPath, (authUser ?? "") + "\n" + (authPass ?? "") + "\n", new UTF8Encoding(false));
            }
            string helper = Platform.HelperPath();
            if (helper == null)
            {
                Fail(Lang.T("ovpn-helper tapylmady — programmany .deb paketi bilen gurnaň.", "ovpn-helper не найден — установите программу из .deb пакета."));
                return;
            }
            int port = FreePort();
            string mgmtPwFile = Path.Combine(run, "mgmt.pw");
            // 18 random bytes encode to exactly 24 Base64 characters with no "=" padding.
            // Replacing "+" and "/" leaves a password of letters and digits only.
            byte[] b = new byte[18];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            mgmtPw = Convert.ToBase64String(b).Replace("+", "a").Replace("/", "b").Replace("=", "");
            // Bäş adymlyk: kime açyk faýl — diňe ýerli ulanyjynyň öz diňi döredýär
            File.WriteAllText(mgmtPwFile, "", new UTF8Encoding(false));
            Chmod("600", mgmtPwFile);
            File.WriteAllText(mgmtPwFile, mgmtPw + "\n", new UTF8Encoding(false));
            string args = (OtherVpn.Enabled ? "--stop-others " : "")
                          + Q(cfgPath) + " " + port + " " + Q(mgmtPwFile)
                          + (authPath != null ? " " + Q(authPath) : "");
            ProcessStartInfo psi;
            // Running as root, the helper is started directly with OVPN_HELPER_ALLOW_ROOT set;
            // otherwise pkexec starts it with the helper path as its first argument.
            if (Platform.IsRoot)
            {
                psi = new ProcessStartInfo(helper, args);
                psi.EnvironmentVariables["OVPN_HELPER_ALLOW_ROOT"] = "1";
            }
            else
            {
                string pk = Platform.Which("pkexec");
                if (pk == null) { Fail(Lang.T("pkexec tapylmady (sudo apt install pkexec)", "pkexec не найден (sudo apt install pkexec)")); return; }
                psi = new ProcessStartInfo(pk, Q(helper) + " " + args);
            }
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            psi.WorkingDirectory = run;
            Log("▶ " + Path.GetFileName(psi.FileName) + " " + psi.Arguments.Replace(authPath ?? "\0", "auth.txt"));

            busyHwid = null;
            lock (lk)
            {
                // Stop found no process while the files were written, so none is started.
                if (userStop) { OnExit(); return; }
                proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
                proc.OutputDataReceived += (s, e) => { if (e.Data != null) OnOut(e.Data); };
                proc.ErrorDataReceived += (s, e) => { if (e.Data != null) OnOut(e.Data); };
                proc.Exited += (s, e) => OnExit();
                proc.Start();
            }
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // Connection is retried every 250 ms.
            DateTime conn = DateTime.Now.AddSeconds(90); // pkexec açar satyrynyň jogabyna garaşmak mümkin
            while (DateTime.Now < conn && !proc.HasExited)
            {
                TcpClient c = null;
                try
                {
                    c = new TcpClient();
                    c.Connect(IPAddress.Loopback, port);
                    mgmt = c; break;
                }
                catch { if (c != null) c.Close(); Thread.Sleep(250); }
            }
            if (mgmt == null) return;
            NetworkStream ns = mgmt.GetStream();
            mgmtW = new StreamWriter(ns, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
            var th = new Thread(() => MgmtRead(ns)) { IsBackground = true, Name = "ovpn-mgmt" };
            th.Start();
            // The password from the file goes first as a plain line, ahead of any other command.
            // The short pause comes before the file is deleted.
            Cmd(mgmtPw);
            Thread.Sleep(150);
            try { File.Delete(mgmtPwFile); } catch { }
            Cmd("state on");
            Cmd("bytecount 1");
            Cmd("hold off");
            Cmd("hold release");
        }

        /// <summary>
        /// Runs chmod and waits up to 3 s. A missing chmod or a failure is ignored.
        /// </summary>
        private static void Chmod(string mode, string path)
        {
            try
            {
                using (Process cp = Process.Start(new ProcessStartInfo("chmod", mode + " " + Q(path))
                { UseShellExecute = false, CreateNoWindow = true }))
                { if (cp != null) cp.WaitForExit(3000); }
            }
            catch { }
        }

        /// <summary>
        /// Does nothing before the management connection exists or after OnExit clears the writer;
        /// write errors are ignored.
        /// </summary>
        private void Cmd(string c)
        {
            try { if (mgmtW != null) mgmtW.WriteLine(c); } catch { }
        }

        /// <summary>
        /// Reads lines until the socket closes, for example when OnExit closes mgmt, or a read
        /// fails; each line goes to OnMgmt on this thread.
        /// </summary>
        private void MgmtRead(NetworkStream ns)
        {
            try
            {
                var r = new StreamReader(ns, Encoding.UTF8);
                string line;
                while ((line = r.ReadLine()) != null) OnMgmt(line);
            }
            catch { }
        }

        /// <summary>
        /// "&gt;STATE:" lines carry comma-separated fields: time, state name, description, local IP
        /// and remote IP. So f[1] is the name, f[2] for CONNECTED is "SUCCESS" or a warning, and
        /// f[3] and f[4] are the addresses.
        /// </summary>
        private void OnMgmt(string l)
        {
            if (l.StartsWith(">STATE:"))
            {
                string[] f = l.Substring(7).Split(',');
                string name = f.Length > 1 ? f[1] : "";
                if (name == "CONNECTED")
                {
                    LocalIp = f.Length > 3 ? f[3] : null;
                    RemoteIp = f.Length > 4 ? f[4] : null;
                    if (f.Length > 2 && f[2] != "SUCCESS") Log("⚠ " + f[2]);
                    ConnectedAt = DateTime.Now;
                    StartGeo();
                    // The credentials file is deleted once the tunnel is up.
                    DeleteAuth();
                    Cmd("bytecount 1");
                    SetState(VpnState.Connected, name);
                }
                else if (name == "RECONNECTING")
                    SetState(userStop ? VpnState.Stopping : VpnState.Reconnecting, f.Length > 2 ? f[2] : name);
                else if (name == "EXITING")
                    SetState(VpnState.Stopping, name);
                else if (State != VpnState.Stopping)
                    SetState(State == VpnState.Reconnecting && name != "ASSIGN_IP" ? VpnState.Reconnecting : VpnState.Connecting, name);
            }
            else if (l.StartsWith(">BYTECOUNT:"))
            {
                // ">BYTECOUNT:in,out" holds cumulative byte totals. When an earlier sample exists,
                // speed is the difference divided by the elapsed time, with at least 0.2 s:
                // 1,000,000 then 1,500,000 one second later gives 500,000 B/s. A drop in a counter
                // gives 0, not a negative speed.
                string[] f = l.Substring(11).Split(',');
                long bi, bo;
                if (f.Length >= 2 && long.TryParse(f[0], out bi) && long.TryParse(f[1], out bo))
                {
                    DateTime now = DateTime.Now;
                    if (lastBc != DateTime.MinValue)
                    {
                        double el = Math.Max(0.2, (now - lastBc).TotalSeconds);
                        SpeedIn = Math.Max(0, (bi - lastIn) / el);
                        SpeedOut = Math.Max(0, (bo - lastOut) / el);
                    }
                    lastBc = now; lastIn = bi; lastOut = bo; BytesIn = bi; BytesOut = bo;
                    Fire();
                }
            }
            else if (l.StartsWith(">FATAL:"))
            {
                LastError = l.Substring(7);
                Log("✖ " + LastError);
            }
            else if (l.StartsWith(">PASSWORD:") && l.Contains("Verification Failed"))
                LastError = Lang.T("Login ýa-da parol nädogry 🔑", "Неверный логин или пароль 🔑");
        }

        DateTime lastBc = DateTime.MinValue;
        long lastIn, lastOut;

        /// <summary>
        /// Every stdout and stderr line is logged. Then the first matching pattern, in this order,
        /// sets LastError. Some tests use the original text and are case-sensitive; the others use
        /// the lower-cased copy.
        /// </summary>
        private void OnOut(string l)
        {
            Log(l);
            string ll = l.ToLowerInvariant();
            if (l.StartsWith("ovpn-helper: ")) LastError = l.Substring(13);
            else if (l.Contains("Not authorized") || l.Contains("Request dismissed")
                     || l.Contains("Error executing command as another user"))
                LastError = Lang.T("Administrator rugsady berilmedi", "Права администратора не предоставлены");
            else if (l.Contains("HALT") && l.Contains("device-limit"))
                LastError = Lang.T("Bu profil başga enjamda açyldy — enjam limiti doldy 📱", "Профиль открыт на другом устройстве — лимит устройств 📱");
            else if (l.Contains("AUTH_FAILED"))
            {
                LastError = Lang.T("Serwer ret etdi: hasap bloklanan, möhlet/GB gutardy ýa-da enjam limiti doly 🔑", "Сервер отказал: аккаунт заблокирован, закончился срок/ГБ или лимит устройств 🔑");
                // SIGTERM is sent through management so OpenVPN exits instead of retrying with
                // credentials the server rejected.
                Cmd("signal SIGTERM");
            }
            else if (ll.Contains("adapters on this system are currently in use or disabled")
                     || ll.Contains("there are no tap-windows") || ll.Contains("no wintun adapters")
                     || ll.Contains("no ovpn-dco adapters"))
            {
                // The hardware id is chosen from the message: dco is tested before wintun, and
                // anything else means the TAP id root\tap0901.
                if (ll.Contains("dco")) busyHwid = "ovpn-dco";
                else if (ll.Contains("wintun")) busyHwid = "wintun";
                else busyHwid = "root\\tap0901";
                // An earlier, more specific error is kept.
                if (LastError == null) LastError = Lang.T("Boş VPN adapter ýok", "Нет свободного VPN-адаптера");
            }
            else if (ll.Contains("tls key negotiation failed") || ll.Contains("tls handshake failed"))
                LastError = Lang.T("Serwer jogap bermeýär (TLS) — internetiňizi ýa-da serweri barlaň 📡", "Сервер не отвечает (TLS) — проверьте интернет или сервер 📡");
            else if (ll.Contains("cannot resolve host") || ll.Contains("resolve: cannot"))
                LastError = Lang.T("Serwer adyny tapyp bolmady (DNS) 🌐", "Не удалось найти адрес сервера (DNS) 🌐");
            else if (ll.Contains("options error"))
                LastError = Lang.T("Konfigurasiýada ýalňyşlyk: ", "Ошибка в конфигурации: ") + l.Substring(ll.IndexOf("options error") + 14).Trim();
            else if (ll.Contains("certificate verify failed") || ll.Contains("verify error"))
                LastError = Lang.T("Sertifikat barlagy geçmedi 🔐", "Проверка сертификата не пройдена 🔐");
            else if (ll.Contains("exiting due to fatal error") && LastError == null)
                LastError = Lang.T("OpenVPN ýalňyşlyk bilen ýapyldy — logy görüň 📜", "OpenVPN завершился с ошибкой — смотрите лог 📜");
        }

        /// <summary>
        /// Called from the process's Exited event, or from a launch thread stopped before the
        /// start. Closing mgmt ends MgmtRead. The temporary files and the exit event are released,
        /// and the geo generation is bumped. With no process yet, reading ExitCode throws, so -1 is
        /// logged.
        /// </summary>
        private void OnExit()
        {
            int code = -1;
            try { code = proc.ExitCode; } catch { }
            Log("■ OpenVPN exit " + code);
            try { if (mgmt != null) mgmt.Close(); } catch { }
            mgmt = null; mgmtW = null;
            DeleteAuth();
            try { if (cfgPath != null) File.Delete(cfgPath); } catch { }
            try { if (exitEvt != null) exitEvt.Dispose(); } catch { }
            exitEvt = null;
            geoGen++; GeoNow = null;
            // The relay is disposed unless this exit may lead to the adapter retry below.
            if (userStop || busyHwid == null || adapterRetry) StopRelay();

            // Only one retry per Start. adapterRetry is set before creating the adapter, so if the
            // relaunch also fails for lack of an adapter, this block is skipped and the state ends
            // as Off.
            if (!userStop && busyHwid != null && !adapterRetry)
            {
                adapterRetry = true;
                if (CreateAdapter(busyHwid))
                {
                    LastError = null;
                    // State is written without raising Changed, because StartAgainKeepRetry
                    // immediately sets Connecting and fires.
                    State = VpnState.Off;
                    StartAgainKeepRetry();
                    return;
                }
            }
            // An unexpected exit that never reached Connected gets a generic message when nothing
            // more specific was set; dropping from Connected leaves LastError null.
            if (!userStop && LastError == null && State != VpnState.Connected)
                LastError = Lang.T("Birikme kesildi — logy görüň 📜", "Соединение прервано — смотрите лог 📜");
            if (userStop) LastError = null;
            SetState(VpnState.Off, "EXIT");
        }

        private void StartAgainKeepRetry()
        {
            // täze traýektoriýa saklanýar (adapterRetry true)
            SetState(VpnState.Connecting, "ADAPTER");
            new Thread(() => Launch()) { IsBackground = true }.Start();
        }

        /// <summary>
        /// tapctl.exe is looked for next to openvpn.exe. The adapter name joins the hwid without
        /// "root\" and the time: hwid root\tap0901 at 14:25:30 gives "OVPN Client tap0901 142530".
        /// Both output streams are logged, and the result is true only when tapctl exits with code
        /// 0.
        /// </summary>
        private bool CreateAdapter(string hwid)
        {
            try
            {
                string bin = OpenVpnExe();
                string dir = Path.GetDirectoryName(bin);
                string tapctl = Path.Combine(dir, "tapctl.exe");
                if (!File.Exists(tapctl)) return false;
                Log("➕ tapctl create --hwid " + hwid);
                var si = new ProcessStartInfo(tapctl,
                    "create --hwid " + hwid + " --name \"OVPN Client " + hwid.Replace("root\\", "") + " " + DateTime.Now.ToString("HHmmss") + "\"")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process p = Process.Start(si))
                {
                    string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    p.WaitForExit(30000);
                    if (o.Trim().Length > 0) Log(o.Trim());
                    return p.ExitCode == 0;
                }
            }
            catch (Exception e) { Log("tapctl: " + e.Message); return false; }
        }

        private void DeleteAuth()
        {
            try { if (authPath != null && File.Exists(authPath)) File.Delete(authPath); } catch { }
        }

        string authUser, authPass, mgmtPw;

        /// <summary>
        /// Also used when no process was started, so the relay is released here and the state is
        /// set to Off directly.
        /// </summary>
        private void Fail(string msg)
        {
            StopRelay();
            LastError = msg;
            Log("✖ " + msg);
            SetState(VpnState.Off, "ERROR");
        }

        /// <summary>
        /// Returns at once and works on a background thread. The exit event is signalled first,
        /// then SIGTERM is sent through management, and the process is killed after 10 s more.
        /// OnExit later sets Off; when no process was started yet, the launch thread does.
        /// </summary>
        public void Stop()
        {
            if (State == VpnState.Off) return;
            lock (lk) { userStop = true; SetState(VpnState.Stopping, "STOP"); }
            // The process is captured now. If the launch thread has not started one yet, this is
            // null and the thread only signals.
            Process p = proc;
            new Thread(() =>
            {
                try
                {
                    if (exitEvt != null) exitEvt.Set();
                    // On Linux there is no exit event. The running process is the helper, so
                    // SIGTERM is sent through the management socket at once.
                    if (Platform.Linux) Cmd("signal SIGTERM");
                    if (p != null && !p.WaitForExit(6000))
                    {
                        Cmd("signal SIGTERM");
                        if (!p.WaitForExit(4000)) p.Kill();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Blocking variant: sets userStop but leaves the state unchanged. It waits up to ms, then
        /// 2 s more after SIGTERM, then kills the process. OnExit still sets Off afterwards.
        /// </summary>
        public void StopAndWait(int ms)
        {
            if (State == VpnState.Off) return;
            lock (lk) userStop = true;
            try
            {
                if (exitEvt != null) exitEvt.Set();
                if (Platform.Linux) Cmd("signal SIGTERM");
                if (proc != null && !proc.WaitForExit(ms))
                {
                    Cmd("signal SIGTERM");
                    if (!proc.WaitForExit(2000)) proc.Kill();
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the last n lines joined with "\n"; with n larger than the buffer, all lines are
        /// returned, and with n of zero or less, none.
        /// </summary>
        public string LastLines(int n)
        {
            lock (lk) return string.Join("\n", tail.Skip(Math.Max(0, tail.Count - n)));
        }
    }
}
