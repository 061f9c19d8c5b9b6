using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using OvpnKlient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OvpnKlient.Tests
{
    public class ImportTests
    {
        internal static string Cfg(string host, string extra = "")
        {
            return "client\ndev tun\nremote " + host + " 1194 udp\n" + extra + "<ca>\nCERT\n</ca>\n";
        }

        internal static void Pump(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
        }

        [Fact]
        public void FileArgumentIsImportedWithItsSubLink()
        {
            string file = Path.Combine(Path.GetTempPath(), "office-" + Guid.NewGuid().ToString("N") + ".ovpn");
            File.WriteAllText(file, "\uFEFF" + Cfg("file-host.test", "# OVPN-Client-Info: https://site.test/sub/F1/info\n").Replace("\n", "\r\n"));
            using (var f = new MainForm(new string[0]))
            {
                f.HandleArgs(new[] { "--show", "", file });
                Profile p = Store.All.First(x => x.SubUrl == "https://site.test/sub/F1");
                Assert.Equal("file-host.test", p.Name);
                Assert.Equal("https://site.test/sub/F1", p.SubUrl);
                Assert.DoesNotContain("\r", p.Config);
            }
            File.Delete(file);
        }

        [Fact]
        public void LinkIsImportedWithServerNameAndInfoAndUpdatedOnReimport()
        {
            int n = 0;
            using (var site = new LoopSite((path, resp) =>
            {
                if (path.EndsWith("/info")) return "{\"ok\":true,\"expire\":0,\"used\":1024,\"limit\":2048}";
                resp.AddHeader("Content-Disposition", "attachment; filename=\"Demo Sub.ovpn\"");
                return Cfg("link-host" + Interlocked.Increment(ref n) + ".test");
            }))
            using (var f = new MainForm(new string[0]))
            {
                string link = "openvpn://import-profile/" + Uri.EscapeDataString(site.Url + "/sub/L1");
                f.HandleArgs(new[] { link });
                Func<Profile> find = () => Store.All.FirstOrDefault(x => x.SubUrl == site.Url + "/sub/L1");
                Pump(() => find() != null && Sub.CachedInfo(find()) != null);
                Profile p = find();
                Assert.Equal("Demo Sub", p.Name);
                Assert.Equal(2048, Sub.Num(Sub.CachedInfo(p), "limit"));

                // The same sub link again updates that profile instead of adding one.
                f.HandleArgs(new[] { "ovpnklient:import?url=" + Uri.EscapeDataString(site.Url + "/sub/L1") + "&name=Office+VPN" });
                Pump(() => find().Name == "Office VPN");
                Assert.Single(Store.All, x => x.SubUrl == site.Url + "/sub/L1");
                Assert.Contains("link-host2.test", find().Config);
            }
        }

        [Fact]
        public void MissingSubLinkGivesThe404Text()
        {
            using (var site = new LoopSite((path, resp) => { resp.StatusCode = 404; return "# not found"; }))
            {
                var e = Assert.Throws<Exception>(() => Sub.Fetch(site.Url + "/sub/GONE"));
                Assert.Contains("(404)", e.Message);
            }
        }
    }
}
