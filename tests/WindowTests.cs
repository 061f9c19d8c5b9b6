using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using OvpnKlient;
using Xunit;

namespace OvpnKlient.Tests
{
    public class WindowTests
    {
        static T Find<T>(Control c, Func<T, bool> ok) where T : Control
        {
            foreach (Control x in c.Controls)
            {
                var t = x as T;
                if (t != null && ok(t)) return t;
                t = Find(x, ok);
                if (t != null) return t;
            }
            return null;
        }

        static Process Launch(string args, string home)
        {
            var si = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OvpnKlient.exe") + "\" " + args) { UseShellExecute = false };
            si.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
            return Process.Start(si);
        }

        [Fact]
        public void SecondLaunchHandsItsFileToTheRunningProgram()
        {
            string home = Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(home, "handed.ovpn"), profiles = Path.Combine(home, "OvpnKlient", "profiles.json");
            Directory.CreateDirectory(home);
            File.WriteAllText(file, ImportTests.Cfg("handed-over.test"));
            using (Process first = Launch("--tray", home))
            {
                try
                {
                    for (int i = 0; i < 200 && !File.Exists(Path.Combine(home, "OvpnKlient", "settings.json")); i++) Thread.Sleep(100);
                    using (Process second = Launch("\"" + file + "\"", home)) Assert.True(second.WaitForExit(30000));
                    for (int i = 0; i < 200 && !(File.Exists(profiles) && File.ReadAllText(profiles).Contains("handed-over.test")); i++) Thread.Sleep(100);
                    Assert.Contains("\"Name\":\"handed-over.test\"", File.ReadAllText(profiles));
                    Assert.False(first.HasExited);
                }
                finally { first.Kill(); first.WaitForExit(); Directory.Delete(home, true); }
            }
        }

        [Fact]
        public void TrayStartStaysHiddenUntilShow()
        {
            using (var f = new MainForm(new[] { "--tray" }))
            {
                f.Show();   // as Application.Run does
                Assert.False(f.Visible);
                f.HandleArgs(new[] { "--show" });
                Assert.True(f.Visible);

                // With tray_close, closing only hides the window.
                Settings.Set("tray_close", true);
                try { f.Close(); }
                finally { Settings.Set("tray_close", false); }
                Assert.False(f.Visible);
                Assert.False(f.IsDisposed);
            }
        }

        [Fact]
        public void StartUpChecksInAndAutoconnectsTheLastProfile()
        {
            using (var site = new StubSite())
            {
                Settings.Set("site_url", site.Url);
                Settings.Set("stop_other_vpn", false);
                var p = new Profile { Name = "auto", Config = ImportTests.Cfg("auto.test") };
                Store.All.Add(p);
                Settings.Set("last", p.Id);
                Settings.Set("autoconnect", true);
                try
                {
                    using (var f = new MainForm(new string[0]))
                    {
                        TextBox log = Find<TextBox>(f, t => t.Multiline);
                        ImportTests.Pump(() => log.Text.Contains("▶") || log.Text.Contains("✖"));
                        f.Close();
                        Assert.Contains("▶ ovpn-helper", log.Text);
                    }
                    ImportTests.Pump(() => File.Exists(Path.Combine(site.Data, "pings.log")));
                    Assert.Contains("POST /api/ping device=" + Sub.DeviceId() + " platform=linux version=" + Sub.AppVer, File.ReadAllText(Path.Combine(site.Data, "pings.log")));
                }
                finally { Settings.Set("autoconnect", false); Store.All.Remove(p); }
            }
        }

        [Fact]
        public void SettingsDialogWritesEachChoiceAndTheAutostartEntry()
        {
            string entry = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "autostart", "ovpn-client.desktop");
            using (var f = new SettingsForm("2.6"))
            {
                Find<CheckBox>(f, c => c.Text.StartsWith("Birikmezden öň sub linkden")).Checked = false;
                Assert.False(Settings.GetBool("refresh_on_connect", true));
                Find<ComboBox>(f, c => c.Items.Contains("Русский")).SelectedIndex = 1;
                Assert.Equal("ru", Settings.Get("lang", null));

                CheckBox auto = Find<CheckBox>(f, c => c.Text.StartsWith("Ulgama girende"));
                auto.Checked = true;
                Assert.Contains("Exec=ovpn-client --tray", File.ReadAllText(entry));
                auto.Checked = false;
                Assert.False(File.Exists(entry));
            }
            Settings.Set("refresh_on_connect", true); Settings.Set("lang", "tm");
        }

        /// <summary>Chooses p, clicks Connect and waits until the engine has been started.</summary>
        static string Connect(Profile p)
        {
            Settings.Set("last", p.Id);
            using (var f = new MainForm(new string[0]))
            {
                f.Show();
                ImportTests.Pump(() => Find<FlatBtn>(f, b => b.Text == "Birik") != null);
                Find<FlatBtn>(f, b => b.Text == "Birik").PerformClick();
                TextBox log = Find<TextBox>(f, t => t.Multiline);
                ImportTests.Pump(() => log.Text.Contains("▶") || log.Text.Contains("✖"));
                f.Close();
                return log.Text;
            }
        }

        [Fact]
        public void ConnectRefreshesTheConfigFromItsSubLinkOrKeepsTheStoredOne()
        {
            using (var site = new StubSite())
            {
                Settings.Set("stop_other_vpn", false);
                Settings.Set("refresh_on_connect", true);
                File.WriteAllText(Path.Combine(site.Data, "subs", "fresh.json"), "{\"name\": \"Fresh\"}");
                File.WriteAllText(Path.Combine(site.Data, "subs", "fresh.ovpn"), ImportTests.Cfg("fresh.test"));
                var up = new Profile { Name = "up", SubUrl = site.Url + "/sub/fresh", Config = ImportTests.Cfg("stored.test") };
                var down = new Profile { Name = "down", SubUrl = "http://127.0.0.1:" + LoopSite.FreePort() + "/sub/fresh", Config = up.Config };
                Store.All.Add(up); Store.All.Add(down);
                try
                {
                    Connect(up);
                    Assert.Contains("remote fresh.test", up.Config);
                    Assert.Contains("remote fresh.test", File.ReadAllText(Path.Combine(Paths.Data, "profiles.json")));
                    Assert.NotNull(Sub.CachedInfo(up));

                    Assert.Contains("✖ Serwere birikip bolmady", Connect(down));
                    Assert.Contains("remote stored.test", down.Config);
                }
                finally { Store.All.Remove(up); Store.All.Remove(down); Store.Save(); }
            }
        }
    }
}
