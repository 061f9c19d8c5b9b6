using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using OvpnKlient;
using Xunit;

namespace OvpnKlient.Tests
{
    /// <summary>Connections through linux/ovpn-helper to stubs/vpn-server; run as root.</summary>
    public class ConnectTests : IClassFixture<VpnServer>
    {
        readonly VpnServer vpn;
        readonly StringBuilder log = new StringBuilder();

        public ConnectTests(VpnServer vpn)
        {
            this.vpn = vpn;
            // The server is an openvpn process too, and the geo services are not reachable here.
            Settings.Set("stop_other_vpn", false);
            Settings.Set("show_country", false);
        }

        static bool WaitFor(Func<bool> ok)
        {
            for (int i = 0; i < 400 && !ok(); i++) Thread.Sleep(100);
            return ok();
        }

        Engine Start(string cfg, string pass)
        {
            var e = new Engine();
            e.LogLine += l => { lock (log) log.AppendLine(l); };
            e.Start(new Profile { Name = "t", Config = cfg }, "demo", pass);
            return e;
        }

        string Why { get { lock (log) return log + "\n--- server ---\n" + vpn.Log; } }

        [Fact]
        public void DemoProfileConnectsCountsBytesAndStops()
        {
            Engine e = Start(vpn.Profile("demo"), "demo-pass");
            Assert.True(WaitFor(() => e.State == VpnState.Connected), Why);
            Assert.StartsWith("10.8.0.", e.LocalIp);
            Assert.True(WaitFor(() => e.BytesIn > 0 && e.BytesOut > 0), Why);
            e.Stop();
            Assert.True(WaitFor(() => e.State == VpnState.Off), Why);
            Assert.Null(e.LastError);
        }

        [Fact]
        public void StopRightAfterStartStartsNoProcess()
        {
            Engine e = Start(vpn.Profile("demo"), "demo-pass");
            e.Stop();
            Assert.True(WaitFor(() => e.State == VpnState.Off), Why);
            Thread.Sleep(3000);
            Assert.Equal(VpnState.Off, e.State);
            lock (log) Assert.DoesNotContain("Initialization Sequence Completed", log.ToString());
        }

        [Fact]
        public void WrongPasswordEndsOffWithTheRefusal()
        {
            Engine e = Start(vpn.Profile("demo"), "wrong");
            Assert.True(WaitFor(() => e.State == VpnState.Off), Why);
            // The refusal comes both in OpenVPN's output (AUTH_FAILED) and on the management
            // port (Verification Failed); Engine keeps the message of the one that came last.
            Assert.Contains(e.LastError, new[] { "Login ýa-da parol nädogry 🔑",
                "Serwer ret etdi: hasap bloklanan, möhlet/GB gutardy ýa-da enjam limiti doly 🔑" });
        }

        [Theory]
        [InlineData("udp")]
        [InlineData("tcp")]
        public void ScrambledProfileConnectsThroughTheRelay(string proto)
        {
            string cfg = string.Join("\n", vpn.Profile("xor").Split('\n').Where(l => !l.StartsWith("remote ") || l.EndsWith(" " + proto)));
            Engine e = Start(cfg, "demo-pass");
            Assert.True(WaitFor(() => e.State == VpnState.Connected), Why);
            Assert.True(e.UsesXor);
            Assert.Contains("XOR-mask (xormask)", Why);
            e.StopAndWait(5000);
            Assert.True(WaitFor(() => e.State == VpnState.Off), Why);
        }

        static string Helper(string args, bool allowed = true)
        {
            var si = new ProcessStartInfo(Platform.HelperPath(), args) { UseShellExecute = false, RedirectStandardOutput = true };
            si.EnvironmentVariables["OVPN_HELPER_ALLOW_ROOT"] = allowed ? "1" : "";
            using (Process p = Process.Start(si))
            {
                string o = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                Assert.NotEqual(0, p.ExitCode);
                return o;
            }
        }

        [Fact]
        public void HelperRefusesBadArgumentsWithOneLine()
        {
            string cfg = System.IO.Path.GetTempFileName();
            Assert.Equal("ovpn-helper: must be started through pkexec", Helper(cfg + " 1 " + cfg, false));
            Assert.StartsWith("ovpn-helper: usage: ", Helper("--stop-others " + cfg));
            Assert.Equal("ovpn-helper: config not found: /nonexistent.ovpn", Helper("/nonexistent.ovpn 1 " + cfg));
            Assert.Equal("ovpn-helper: port is not a number: 12a", Helper(cfg + " 12a " + cfg));
            Assert.Equal("ovpn-helper: auth file not found: /nonexistent", Helper(cfg + " 1 " + cfg + " /nonexistent"));
            System.IO.File.Delete(cfg);
        }
    }
}
