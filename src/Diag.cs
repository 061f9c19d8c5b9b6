/*
 * Builds a plain-text diagnostic report of the machine and its OpenVPN setup, shows it in a
 * dialog, and on Windows installs OpenVPN from a downloaded MSI. Report gathers OS and runtime
 * facts, the OpenVPN path and version, driver or Linux helper checks, firewall state, whether the
 * site answers, and the tail of crash.log. Sh and Net run child processes and HTTP probes and turn
 * their failures into text, so a failing probe adds a message line rather than throwing. Show
 * writes the report to diagnostika.txt under Paths.Data before it opens the dialog. InstallOpenVpn
 * tries Versions newest first and each version's Mirrors in order, keeps the first file that
 * passes the size and signature checks, and then runs msiexec silently.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace OvpnKlient
{
    static class Diag
    {
        // ---------------- report ----------------
        static string Sh(string exe, string args, int ms = 6000)
        {
            try
            {
                // Starts the program directly, with no shell and no window, and captures both
                // streams. The result is stdout followed by stderr, trimmed, so callers get one
                // block of text. A start failure, such as a missing executable, comes back as the
                // exception message in parentheses.
                var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
                // Both streams are read to their end before WaitForExit, so ms only limits the
                // wait after output has closed. The exit code is never looked at.
                using (var p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd(); p.WaitForExit(ms); return o.Trim(); }
            }
            catch (Exception ex) { return "(" + ex.Message + ")"; }
        }

        static string DotNet()
        {
            try
            {
                // Reads the Release value under the 32-bit view of HKLM. A missing key or value is
                // reported as no 4.x Framework.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    object rel = k == null ? null : k.GetValue("Release");
                    if (rel == null) return ".NET 4.x: ýok";
                    int v = Convert.ToInt32(rel);
                    // Thresholds are tested from highest to lowest, and the first match wins. For
                    // example, 461900 is below 528040 but at least 461808, so it gives "4.7.2".
                    // Anything below 393295 is reported as 4.5.x.
                    string tag = v >= 528040 ? "4.8" : v >= 461808 ? "4.7.2" : v >= 461308 ? "4.7.1" : v >= 460798 ? "4.7" : v >= 394802 ? "4.6.2" : v >= 394254 ? "4.6.1" : v >= 393295 ? "4.6" : "4.5.x";
                    return ".NET Framework " + tag + " (" + v + ")";
                }
            }
            catch (Exception ex) { return ".NET: " + ex.Message; }
        }

        public static string Report()
        {
            var b = new StringBuilder();
            b.AppendLine("OVPN Client " + Sub.AppVer + " — diagnostika " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            b.AppendLine("OS: " + System.Environment.OSVersion + (System.Environment.Is64BitOperatingSystem ? " (64-bit)" : " (32-bit)") + ", programma: " + (System.Environment.Is64BitProcess ? "64-bit" : "32-bit"));
            b.AppendLine("Dil: " + System.Globalization.CultureInfo.CurrentUICulture.Name + ", ulanyjy: " + System.Environment.UserName);
            // The Framework and administrator checks run only on Windows. The WindowsPrincipal
            // lookup is wrapped, so if it fails that line is simply left out.
            if (!Platform.Linux)
            {
                b.AppendLine(DotNet());
                try { b.AppendLine("Administrator: " + (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator) ? "hawa" : "ÝOK (programmany administrator hökmünde işlediň)")); } catch { }
            }

            // A null path means OpenVPN was not found. The version is asked for only when a path
            // exists, and "?" stands in when that call returns null.
            string exe = Engine.OpenVpnExe();
            b.AppendLine("OpenVPN: " + (exe == null ? "TAPYLMADY ✖" : exe + " (" + (Engine.OpenVpnVersion() ?? "?") + ")"));
            if (Platform.Linux)
            {
                b.AppendLine("ovpn-helper: " + (Platform.HelperPath() ?? "ÝOK ✖"));
                b.AppendLine("pkexec: " + (Platform.Which("pkexec") ?? "ÝOK"));
                // A tun device needs /dev/net/tun to exist. The hint suggests loading the tun
                // module.
                b.AppendLine("tun: " + (File.Exists("/dev/net/tun") ? "bar" : "ÝOK ✖ (sudo modprobe tun)"));
            }
            else
            {
                // Every Windows driver check hangs off the OpenVPN install folder, so without exe
                // this whole section is skipped.
                if (exe != null)
                {
                    string dir = Path.GetDirectoryName(exe);
                    string tap = Path.Combine(dir, "tapctl.exe");
                    b.AppendLine("tapctl: " + (File.Exists(tap) ? "bar" : "ÝOK ✖ (OpenVPN draýwerler bilen gurnalmandyr)"));
                    if (File.Exists(tap))
                        b.AppendLine("Adapterler:\n" + Sh(tap, "list", 6000));
                    b.AppendLine("Draýwerler (wintun / ovpn-dco / tap0901):");
                    foreach (string drv in new[] { "wintun.sys", "ovpn-dco.sys", "tap0901.sys" })
                    {
                        // Drivers are looked up under System32\drivers, reached through
                        // Environment.SystemDirectory. A missing driver prints "-".
                        string p = Path.Combine(Environment.SystemDirectory, "drivers", drv);
                        b.AppendLine("  " + drv + ": " + (File.Exists(p) ? "bar" : "-"));
                    }
                    foreach (string dll in new[] { "wintun.dll", "libovpnconnect.dll" })
                        if (File.Exists(Path.Combine(dir, dll))) b.AppendLine("  " + dll + ": bar");
                    // The service query output is joined onto one line and cut to at most 120
                    // characters. A 300-character status keeps only its first 120; a shorter one
                    // is kept whole.
                    string svc = Sh("sc.exe", "query OpenVPNService", 6000).Replace("\r\n", " ").Replace("\n", " ");
                    b.AppendLine("OpenVPN gullugy: " + svc.Substring(0, Math.Min(120, svc.Length)));
                }
            }

            try
            {
                // On Linux this is an empty string, so the Firewall line is skipped.
                string fw = Platform.Linux ? string.Empty : Sh("netsh.exe", "advfirewall show allprofiles state", 6000);
                if (fw.Length > 0) b.AppendLine("Firewall:\n" + fw);
            }
            catch { }

            // Queries the update endpoint with v=0. Net counts any HTTP status, even an error
            // code, as reachable.
            b.AppendLine("Internet: " + Net(Sub.SiteUrl + "/api/update?v=0"));

            string crash = Path.Combine(Paths.Data, "crash.log");
            if (File.Exists(crash))
            {
                try
                {
                    string[] lines = File.ReadAllLines(crash);
                    int from = Math.Max(0, lines.Length - 12);
                    b.AppendLine("--- crash.log (soňky setirler) ---");
                    for (int i = from; i < lines.Length; i++) b.AppendLine(lines[i]);
                }
                catch { }
            }
            return b.ToString();
        }

        static string Net(string url)
        {
            try
            {
                // The 6-second timeout covers getting the response. Only the status code is used,
                // never the body.
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 6000;
                using (var resp = (HttpWebResponse)req.GetResponse()) return "ýetýär (HTTP " + (int)resp.StatusCode + ")";
            }
            catch (WebException wex)
            {
                // A WebException that carries an HTTP response still proves the server answered,
                // so a 404 or 500 is reported as reachable with its code. Only a failure with no
                // response counts as unreachable.
                var r = wex.Response as HttpWebResponse;
                return r != null ? "ýetýär (HTTP " + (int)r.StatusCode + ")" : "ýetip bolmaýar: " + wex.Message;
            }
            catch (Exception ex) { return "ýalňyşlyk: " + ex.Message; }
        }

        public static void Show(IWin32Window owner)
        {
            string rep = Report();
            // Saved as UTF-8 without a BOM. A failed write is ignored, so the dialog still opens.
            try { File.WriteAllText(Path.Combine(Paths.Data, "diagnostika.txt"), rep, new UTF8Encoding(false)); } catch { }

            // Sizes are scaled by Program.S; for example, 620×460 at S = 1.5 becomes 930×690.
            var f = new Form { Text = Lang.T("Diagnostika", "Диагностика"), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, ClientSize = new Size((int)(620 * Program.S), (int)(460 * Program.S)), BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.F(9.5f, FontStyle.Regular) };
            // Line endings are first collapsed to \n and then expanded to \r\n, because a
            // multiline TextBox breaks lines only on CRLF. Mixed input therefore ends up uniform.
            var txt = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Text = rep.Replace("\r\n", "\n").Replace("\n", "\r\n"), BackColor = Theme.Dark ? Theme.Card2 : Theme.Card, ForeColor = Theme.Text, Font = new Font("Consolas", 9f) };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8), BackColor = Theme.Card };
            var copy = new FlatBtn(Lang.T("Göçür", "Копировать"), true);
            copy.Click += (s, e) => { try { Clipboard.SetText(txt.Text); } catch { } };
            var close = new FlatBtn(Lang.T("Ýap", "Закрыть"), false);
            close.Click += (s, e) => f.Close();
            bar.Controls.Add(copy); bar.Controls.Add(close);
            // txt is added before bar, so bar is docked to the bottom first and the Fill text box
            // takes the space that is left.
            f.Controls.Add(txt); f.Controls.Add(bar);
            f.ShowDialog(owner);
            // ShowDialog blocks until the dialog closes. A form shown modally is not disposed on
            // Close, so it is disposed here.
            f.Dispose();
        }

        // ---------------- install OpenVPN ----------------
        static readonly string[] Versions = { "2.6.17-I001", "2.6.16-I001", "2.6.15-I001", "2.6.14-I001", "2.6.13-I001", "2.6.12-I001" };

        // TLS 1.3 has no named member in the .NET 4.5 enum
        const SecurityProtocolType Tls13 = (SecurityProtocolType)12288;

        /// <summary>
        /// Lazily yields the candidate URLs for one MSI in order: the app's own site first, then
        /// two public release hosts. For example, the file name is OpenVPN-2.6.17-I001-amd64.msi.
        /// </summary>
        static System.Collections.Generic.IEnumerable<string> Mirrors(string ver, string arch)
        {
            string f = "OpenVPN-" + ver + "-" + arch + ".msi";
            yield return Sub.SiteUrl + "/downloads/openvpn/" + f;
            yield return "https://swupdate.openvpn.org/community/releases/" + f;
            yield return "https://build.openvpn.net/downloads/releases/" + f;
        }

        /// <summary>
        /// Returns null on success and an error message otherwise. Progress lines go to log as the
        /// work proceeds.
        /// </summary>
        public static string InstallOpenVpn(Action<string> log)
        {
            // Nothing is installed on Linux; the caller gets a package-manager hint as the error
            // text.
            if (Platform.Linux)
                return "Linux: sudo apt install openvpn";
            // Tls13 is an enum cast of the raw value, which is why an unsupported runtime can make
            // this throw; TLS 1.2 alone is then enabled.
            try { System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | Tls13; }
            catch { try { System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { } }
            // The architecture follows the OS bitness, not the process, so a 32-bit process on
            // 64-bit Windows still fetches the amd64 MSI.
            string arch = Environment.Is64BitOperatingSystem ? "amd64" : "x86";
            // One fixed temp path is reused for every attempt. It is deleted before each download,
            // so a file left from an earlier attempt cannot pass the checks.
            string tmp = Path.Combine(Path.GetTempPath(), "ovpn-client-openvpn.msi");
            bool got = false;
            // Versions form the outer loop and mirrors the inner one. The break after a good file
            // leaves only the mirror loop, so got is checked again to stop the version loop.
            foreach (string ver in Versions)
            {
                foreach (string url in Mirrors(ver, arch))
                {
                    try
                    {
                        log(Lang.T("Ýüklenýär: ", "Загрузка: ") + url);
                        if (File.Exists(tmp)) File.Delete(tmp);
                        using (var wc = new WebClient()) wc.DownloadFile(url, tmp);
                        // verify it's a real, OpenVPN-signed MSI (not an HTML error page)
                        if (new FileInfo(tmp).Length > 1000000 && SignedByOpenVpn(tmp)) { got = true; break; }
                        // Reached when the file is 1,000,000 bytes or smaller, or when its
                        // signature check fails; the next mirror is then tried.
                        log(Lang.T("Faýl dogry däl, geçilýär", "Файл не прошёл проверку, пропуск"));
                    }
                    catch (Exception ex) { log("  ✖ " + ex.Message); }
                }
                if (got) break;
            }
            if (!got)
                return Lang.T("OpenVPN ýüklenip bolmady (internet ýa-da saýt bloklanan). OpenVPN gurnaýjysyny başga ýerden alyp (openvpn.net) gurnaň ýa-da offline OVPN Client gurnaýjysyny ulanyň.",
                              "Не удалось скачать OpenVPN (нет интернета или сайт заблокирован). Скачайте OpenVPN (openvpn.net) в другом месте и установите либо используйте офлайн-установщик OVPN Client.");

            log(Lang.T("OpenVPN gurulýar...", "Установка OpenVPN..."));
            int code = -1;
            try
            {
                // install the service, the GUI and the adapter drivers
                var psi = new ProcessStartInfo("msiexec.exe", "/i \"" + tmp +
                    "\" ADDLOCAL=OpenVPN.Service,OpenVPN,Drivers,Drivers.TAPWindows6,Drivers.Wintun,Drivers.OvpnDco /qn /norestart") { UseShellExecute = false, CreateNoWindow = true };
                // Waits up to five minutes. If msiexec is still running then, reading ExitCode
                // throws and the exception message is returned.
                using (var p = Process.Start(psi)) { p.WaitForExit(300 * 1000); code = p.ExitCode; }
            }
            catch (Exception ex) { return ex.Message; }
            try { File.Delete(tmp); } catch { }
            // 0 is success, and 3010 and 1641 are the Windows Installer success codes that involve
            // a restart. Even then, success is reported only if OpenVPN can now be found;
            // otherwise the code falls through to the error message.
            if (code == 0 || code == 3010 || code == 1641)
            {
                if (Engine.OpenVpnExe() != null) return null;
            }
            return Lang.T("OpenVPN gurulmady (msiexec kody " + code + "). Administrator hökmünde işlediň.",
                          "OpenVPN не установился (код msiexec " + code + "). Запустите от администратора.");
        }

        /// <summary>
        /// Two checks must pass: the Authenticode chain must be valid, and the signer's subject
        /// must contain "OpenVPN", ignoring case. Any exception counts as not signed.
        /// </summary>
        static bool SignedByOpenVpn(string file)
        {
            try
            {
                if (!AuthenticodeValid(file)) return false;
                // Reads the signer certificate only after WinVerifyTrust has accepted the file.
                var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(file);
                return cert.Subject.IndexOf("OpenVPN", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// WinVerifyTrust returns 0 when the file verifies; any other value is a failure code.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, IntPtr data);

        // Authenticode check of the file's signature and certificate chain (WINTRUST_ACTION_GENERIC_VERIFY_V2)
        static bool AuthenticodeValid(string file)
        {
            // Builds WINTRUST_FILE_INFO and WINTRUST_DATA by hand in unmanaged memory, so every
            // size and offset depends on the pointer size. The file info is four pointer-sized
            // slots: 32 bytes on 64-bit and 16 on 32-bit. wdSize and unionOff are the data block's
            // size and the offset where the file-info pointer goes.
            int p = IntPtr.Size;
            int fiSize = 4 * p, wdSize = p == 8 ? 80 : 48, unionOff = p == 8 ? 40 : 24;
            IntPtr path = Marshal.StringToHGlobalUni(file);
            IntPtr fi = Marshal.AllocHGlobal(fiSize);
            IntPtr wd = Marshal.AllocHGlobal(wdSize);
            try
            {
                // AllocHGlobal does not clear memory, so both blocks are zeroed, which leaves
                // every field not written below at zero.
                for (int i = 0; i < fiSize; i++) Marshal.WriteByte(fi, i, 0);
                for (int i = 0; i < wdSize; i++) Marshal.WriteByte(wd, i, 0);
                // Both structures start with their own size in bytes, and the file path pointer
                // follows one pointer-width later.
                Marshal.WriteInt32(fi, 0, fiSize);
                Marshal.WriteIntPtr(fi, p, path);
                Marshal.WriteInt32(wd, 0, wdSize);
                Marshal.WriteInt32(wd, 3 * p, 2);       // WTD_UI_NONE
                Marshal.WriteInt32(wd, 3 * p + 4, 0);   // WTD_REVOKE_NONE
                Marshal.WriteInt32(wd, 3 * p + 8, 1);   // WTD_CHOICE_FILE
                // The data block points at the file-info block, so fi must stay allocated until
                // the call returns.
                Marshal.WriteIntPtr(wd, unionOff, fi);
                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                return WinVerifyTrust(IntPtr.Zero, ref action, wd) == 0;
            }
            finally
            {
                // The blocks are freed in the finally, so they are released even if the call
                // throws.
                Marshal.FreeHGlobal(wd);
                Marshal.FreeHGlobal(fi);
                Marshal.FreeHGlobal(path);
            }
        }
    }
}
