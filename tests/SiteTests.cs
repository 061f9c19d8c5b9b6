using System;
using System.Threading;
using OvpnKlient;
using Xunit;

namespace OvpnKlient.Tests
{
    public class SiteTests
    {
        static void CheckUpdates()
        {
            var changed = new ManualResetEvent(false);
            Updater.Check(true, () => changed.Set());
            Assert.True(changed.WaitOne(15000));
        }

        [Fact]
        public void UpdateIsOfferedInTheUiLanguageAndDismissHoldsUnlessForced()
        {
            using (var site = new StubSite())
            {
                Settings.Set("update_url", site.Url + "/api/update");
                Settings.Set("upd_json", ""); Settings.Set("upd_closed", "");
                CheckUpdates();
                Lang.Ru = true;
                try
                {
                    Updater.Info i = Updater.Pending();
                    Assert.Equal("1.4.0", i.Version);
                    Assert.Equal("Новое: подключение стало быстрее.", i.Notes);
                    Updater.Dismiss(i);
                    Assert.Null(Updater.Pending());

                    site.Edit("update.json", s => s.Replace("\"force\": false", "\"force\": true"));
                    CheckUpdates();
                    Assert.True(Updater.Pending().Force);
                }
                finally { Lang.Ru = false; }
            }
        }

        [Fact]
        public void DiagnosticsReportsTheSiteAndTheHelper()
        {
            using (var site = new StubSite())
            {
                Settings.Set("site_url", site.Url);
                string r = Diag.Report();
                Assert.Contains("Internet: ýetýär (HTTP 200)", r);
                Assert.Contains("ovpn-helper: " + Platform.HelperPath(), r);
            }
        }

        [Fact]
        public void GeoLookupFollowsSettingsAndFallsBackWhenIpwhoDeclines()
        {
            using (var site = new StubSite())
            using (var declines = new LoopSite((path, resp) => "{\"success\":false}"))
            {
                Settings.Set("geo_ipwho", site.Url + "/ipwho/");
                Settings.Set("geo_countryis", site.Url + "/countryis/");
                Settings.Set("geo_ipapi", site.Url + "/ipapi/");
                GeoInfo g = Geo.Lookup("10.8.0.7");
                Assert.Equal("DE", g.Code);
                Assert.Equal("Frankfurt", g.City);

                // ipwho says no, so the caller's own address comes from the next service.
                Settings.Set("geo_ipwho", declines.Url + "/");
                g = Geo.Lookup(null);
                Assert.Equal("TM", g.Code);
                Assert.Equal("", g.City);
            }
        }

        [Fact]
        public void FetchReachesTheMirrorWhenTheHostIsDownAndShowsRefusals()
        {
            using (var site = new StubSite())
            {
                string down = "http://127.0.0.1:" + LoopSite.FreePort();
                var known = new Profile { Name = "known", SubUrl = down + "/sub/demo", Config = "# OVPN-Client-Mirror: " + site.Url + "\n" };
                Store.All.Add(known);
                try
                {
                    Sub.Result r = Sub.Fetch(down + "/sub/demo");
                    Assert.Equal("Demo", r.Name);
                    Assert.Contains("remote 127.0.0.1 1194 udp", r.Config);
                }
                finally { Store.All.Remove(known); }
                Assert.EndsWith("(403): subscription expired", Assert.Throws<Exception>(() => Sub.Fetch(site.Url + "/sub/old")).Message);
            }
        }
    }
}
