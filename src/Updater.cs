/*
 * Polls an update endpoint on a thread-pool thread at most once every thirty minutes unless
 * forced. The raw JSON response is stored in Settings as "upd_json", and a callback runs when it
 * differs from the stored text. Pending re-parses that stored text on each call. It returns an
 * Info only when the text flags an update with a newer version and an https URL, and that version
 * was not dismissed. Dismiss records the version so that Pending stops returning it, unless the
 * update is forced.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Script.Serialization;

namespace OvpnKlient
{
    /// <summary>
    /// Checks the update server in the background and reports a pending newer version.
    /// </summary>
    static class Updater
    {
        public sealed class Info
        {
            public string Version, Url, Notes;
            public bool Force;
            /// <summary>
            /// The version is prefixed, so each distinct version yields a distinct identifier.
            /// </summary>
            public string Id { get { return "upd:" + Version; } }
        }

        /// <summary>The update last fetched from the server, or null if there is none.</summary>
        public static Info Pending()
        {
            try
            {
                string raw = Settings.Get("upd_json", "");
                if (raw.Length == 0) return null;
                var js = new JavaScriptSerializer();
                var d = js.Deserialize<Dictionary<string, object>>(raw);
                // "update" must be a real JSON boolean true. A missing key or a string such as
                // "true" makes this return null.
                if (d == null || !d.ContainsKey("update") || !(d["update"] is bool) || !(bool)d["update"]) return null;
                string latest = Str(d, "latest"), url = Str(d, "url");
                // Newer returns false if either version fails to parse, so an unreadable "latest"
                // also hides the update.
                if (!Newer(latest, Sub.AppVer)) return null;
                if (!url.StartsWith("https://")) return null;
                var i = new Info { Version = latest, Url = url };
                i.Force = d.ContainsKey("force") && d["force"] is bool && (bool)d["force"];
                Dictionary<string, object> notes = d.ContainsKey("notes") ? d["notes"] as Dictionary<string, object> : null;
                string note = "";
                if (notes != null)
                {
                    // Note text falls back in order: the current UI language, then "tm", "ru" and
                    // "en". The first non-empty text wins, and if there is no notes object the
                    // text stays empty.
                    note = Str(notes, Lang.Ru ? "ru" : "tm");
                    if (note.Length == 0) note = Str(notes, "tm");
                    if (note.Length == 0) note = Str(notes, "ru");
                    if (note.Length == 0) note = Str(notes, "en");
                }
                i.Notes = note.Trim();
                // A dismissed version is not shown again unless the update is forced.
                if (!i.Force && Settings.Get("upd_closed", "") == latest) return null;
                return i;
            }
            catch { return null; }
        }

        public static void Dismiss(Info i) { Settings.Set("upd_closed", i.Version); }

        static string Str(Dictionary<string, object> d, string k)
        {
            // Missing keys and null values both give an empty string, so callers can test Length
            // without null checks.
            object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }

        /// <summary>Whether version a is newer than b ("1.4.3" style, up to four parts).</summary>
        public static bool Newer(string a, string b)
        {
            // Compares the versions part by part. For example, "1.4.10" against "1.4.3" gives
            // [1,4,10,0] and [1,4,3,0]; they first differ at index 2, where 10 > 3, so the result
            // is true. Equal versions return false.
            int[] x = Parse(a), y = Parse(b);
            if (x == null || y == null) return false;
            for (int i = 0; i < 4; i++)
            {
                if (x[i] != y[i]) return x[i] > y[i];
            }
            return false;
        }

        static int[] Parse(string v)
        {
            try
            {
                // A leading "v" is dropped, and each part keeps only its leading digits, so
                // "v1.4.3-beta" becomes [1,4,3,0]. Missing parts stay zero and parts past the
                // fourth are ignored. A part with no leading digit makes int.Parse fail on an
                // empty string, and the whole result is null.
                var s = (v ?? "").Trim().TrimStart('v', 'V');
                int[] r = new int[4];
                string[] p = s.Split('.');
                for (int i = 0; i < p.Length && i < 4; i++)
                {
                    string n = p[i]; int k = 0;
                    while (k < n.Length && char.IsDigit(n[k])) k++;
                    r[i] = int.Parse(n.Substring(0, k));
                }
                return r;
            }
            catch { return null; }
        }

        static long lastCheck;
        const long EveryMs = 30L * 60 * 1000;

        /// <summary>Fetches update info in the background; changed is called when the stored answer changes.</summary>
        public static void Check(bool force, Action changed)
        {
            // The tick count is masked to a non-negative value. A lastCheck of zero means no check
            // is in progress or done, so a reading of exactly 0 is stored as 1 to keep that
            // meaning.
            long now = Environment.TickCount & int.MaxValue;
            if (!force && lastCheck != 0 && Math.Abs(now - lastCheck) < EveryMs) return;
            lastCheck = now == 0 ? 1 : now;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    string variant = Platform.Linux
                        ? (Platform.Which("dpkg") != null ? "deb" : "tar")
                        : (Environment.Is64BitOperatingSystem ? "x64" : "x86");
                    var http = (HttpWebRequest)WebRequest.Create(Settings.Get("update_url", "https://updates.example/api/update") + "?platform=" + Platform.Name + "&v=" + Uri.EscapeDataString(Sub.AppVer) + "&variant=" + variant);
                    http.Timeout = 15000; http.ReadWriteTimeout = 15000;
                    http.UserAgent = "OVPN-Client/" + Sub.AppVer + (Platform.Linux ? " (Linux)" : " (Windows)");
                    Sub.AddAppHeaders(http);
                    string resp;
                    using (var hr = (HttpWebResponse)http.GetResponse())
                    using (var s = hr.GetResponseStream())
                    {
                        // Reads at most 65536 bytes of the response. Anything after that is not
                        // read.
                        var buf = new byte[65536]; int n = 0, k;
                        while (n < buf.Length && (k = s.Read(buf, n, buf.Length - n)) > 0) n += k;
                        resp = System.Text.Encoding.UTF8.GetString(buf, 0, n);
                    }
                    // The parsed result is discarded. This call exists so that malformed JSON
                    // throws here and is never stored.
                    new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(resp);
                    // The callback runs only when the text actually changes, so repeated identical
                    // answers cause no notification.
                    string prev = Settings.Get("upd_json", "");
                    Settings.Set("upd_json", resp);
                    if (resp != prev && changed != null) changed();
                }
                catch { lastCheck = 0; }
            });
        }
    }
}
