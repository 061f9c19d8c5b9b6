/*
 * Holds the OS checks and small shell calls that differ between Windows and Linux. These cover
 * detecting the OS, finding the helper and other executables, reading GNOME dark-mode settings,
 * choosing a UI font, opening folders and URLs, and managing the XDG autostart file. Most methods
 * swallow exceptions and return null, false or a fallback instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace OvpnKlient {
    /// <summary>Linux specifics shared by both apps (build-copied to linux/).</summary>
    static class Platform {
        /// <summary>
        /// macOS is counted as Linux too.
        /// </summary>
        public static readonly bool Linux = Environment.OSVersion.Platform == PlatformID.Unix ||
            Environment.OSVersion.Platform == PlatformID.MacOSX;
        /// <summary>"windows" | "linux".</summary>
        public static string Name { get { return Linux ? "linux" : "windows"; } }

        /// <summary>The OpenVPN elevation helper (bundled with the AppImage, or
        /// a system install).</summary>
        public static string HelperPath() {
            // The copy next to the executable is checked first, then the system path; null when
            // neither exists.
            string[] cands = { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ovpn-helper"),
                               "/usr/lib/ovpn-client/ovpn-helper" };
            foreach (string c in cands) if (File.Exists(c)) return c;
            return null;
        }

        /// <summary>Already running as root.</summary>
        public static bool IsRoot {
            // Decides only by the current user name.
            get { try { return Environment.UserName == "root"; } catch { return false; } }
        }

        /// <summary>Find an executable by name across PATH plus the sbin dirs
        /// Mono doesn't always have on its PATH.</summary>
        public static string Which(string name) {
            // PATH is split on ':' and the sbin directories are appended; the first existing file
            // wins. An unset PATH yields one empty entry, which tests the name relative to the
            // current directory.
            string[] dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
                .Concat(new[]{"/usr/sbin","/sbin","/usr/local/sbin","/usr/bin"}).ToArray();
            foreach (string d in dirs) {
                try { string f = Path.Combine(d, name); if (File.Exists(f)) return f; } catch { }
            }
            return null;
        }

        /// <summary>Best-effort desktop dark-mode detection: GNOME colour-scheme
        /// first, then the GTK theme name.</summary>
        public static bool LinuxDark() {
            try {
                // Any color-scheme output containing "dark" counts. The theme name is then
                // compared case-insensitively.
                string cs = Run("gsettings", "get org.gnome.desktop.interface color-scheme");
                if (cs.Contains("dark")) return true;
                string th = Run("gsettings", "get org.gnome.desktop.interface gtk-theme");
                if (th.ToLowerInvariant().Contains("dark")) return true;
            } catch { }
            return false;
        }

        /// <summary>
        /// Returns stdout once it has been read to the end; the exit wait afterwards is capped at
        /// ms.
        /// </summary>
        public static string Run(string exe, string args, int ms = 3000) {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (var pr = Process.Start(psi)) {
                string o = pr.StandardOutput.ReadToEnd(); pr.WaitForExit(ms);
                return o;
            }
        }

        public static string UiFont() {
            // Windows always uses Segoe UI. On Linux the first installed family from the
            // preference list wins, otherwise "Sans Serif".
            if (!Linux) return "Segoe UI";
            try {
                using (var fc = new System.Drawing.Text.InstalledFontCollection()) {
                    var names = fc.Families.Select(f => f.Name).ToList();
                    foreach (string pref in new[]{"Inter","Noto Sans","Ubuntu","Cantarell","Open Sans","DejaVu Sans","Liberation Sans"})
                        if (names.Contains(pref)) return pref;
                }
            } catch { }
            return "Sans Serif";
        }

        public static void OpenFolder(string path) {
            // The path is quoted so that spaces survive.
            try { if (Linux) Process.Start("xdg-open", "\"" + path + "\""); else Process.Start("explorer.exe", "\"" + path + "\""); } catch { }
        }

        public static void OpenUrl(string url) {
            try { if (Linux) Process.Start("xdg-open", url); else Process.Start(url); } catch { }
        }

        /// <summary>XDG autostart entry — the Linux equivalent of the HKCU Run key;
        /// --tray so it starts hidden like the Windows autostart.</summary>
        static string AutostartFile {
            // Uses XDG_CONFIG_HOME, falling back to ~/.config.
            get { string xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                  if (string.IsNullOrEmpty(xdg)) xdg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".config");
                  return Path.Combine(xdg, "autostart", "ovpn-client.desktop"); }
        }

        public static bool LinuxAutostartOn() { return File.Exists(AutostartFile); }

        public static string LinuxAutostartSet(bool on) {
            try {
                // Turning autostart off deletes the file. Null means success; on failure the
                // exception message is returned.
                if (!on) { if (File.Exists(AutostartFile)) File.Delete(AutostartFile); return null; }
                Directory.CreateDirectory(Path.GetDirectoryName(AutostartFile));
                // The Exec line passes --tray so autostart starts hidden.
                File.WriteAllText(AutostartFile, "[Desktop Entry]\nType=Application\nName=OVPN Client\nExec=ovpn-client --tray\nIcon=ovpn-client\nX-GNOME-Autostart-enabled=true\nTerminal=false\n");
                return null;
            } catch (Exception e) { return e.Message; }
        }
    }
}
