/*
 * Turns subscription links into OpenVPN configs and fetches metadata for each profile, falling
 * back to mirror hosts when a host cannot be reached. NormalizeLink strips wrappers and
 * surrounding text, FetchOne downloads the link, and Normalize unseals, base64-decodes and
 * validates the body. AltUrls rebuilds the same /sub/ path on every mirror collected from profiles
 * that share the sub key, taken from their config header lines and their cached info. FetchInfo
 * caches a successful info JSON and its time in Settings under info_<id> and info_t_<id>, which
 * CachedInfo and InfoAgeMs read back. Every request carries the device headers added by
 * AddAppHeaders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace OvpnKlient
{
    // Sub links (/sub/TOKEN) return ready .ovpn configs.
    static class Sub
    {
        public const string AppVer = "1.3.7";
        /// <summary>
        /// Read from Settings on every access, so a changed site_url takes effect on the next
        /// request.
        /// </summary>
        public static string SiteUrl { get { return Settings.Get("site_url", "https://tunnel-app.example"); } }

        public static void AddAppHeaders(HttpWebRequest req)
        {
            // client fingerprint so the server can report active devices
            try
            {
                // Setting the headers is wrapped, so if it fails the request is still sent without
                // them.
                req.Headers["X-OVPN-Device"] = DeviceId();
                req.Headers["X-OVPN-Platform"] = Platform.Name;
                req.Headers["X-OVPN-Version"] = AppVer;
            }
            catch { }
        }

        // fire-and-forget check-in with the site
        public static void PingSite()
        {
            // Queues the work on the thread pool and returns at once. Every failure is swallowed,
            // so the caller never learns the outcome.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(SiteUrl + "/api/ping");
                    req.Method = "POST";
                    req.Timeout = 15000; req.ReadWriteTimeout = 15000;
                    // The POST sends an empty body, so the length is set to zero and nothing is
                    // written to the request stream.
                    req.ContentLength = 0;
                    req.UserAgent = "OVPN-Client/" + AppVer + (Platform.Linux ? " (Linux)" : " (Windows)");
                    AddAppHeaders(req);
                    // The response is disposed right away; only the fact that the request was sent
                    // matters.
                    using (req.GetResponse()) { }
                }
                catch { }
            });
        }

        // id persisted locally, sent on every API request
        public static string DeviceId()
        {
            // An empty stored value is treated the same as a missing one.
            string d = Settings.Get("device_id", null);
            if (string.IsNullOrEmpty(d))
            {
                // The "N" format gives 32 hex digits with no dashes. The value is stored at once,
                // so later calls and restarts reuse it.
                d = Guid.NewGuid().ToString("N");
                Settings.Set("device_id", d);
            }
            return d;
        }

        // /sub/TOKEN → /sub/TOKEN/info ; other link shapes aren't ours → null
        public static string InfoUrl(string sub)
        {
            if (string.IsNullOrEmpty(sub)) return null;
            string u = sub.Trim();
            int q = u.IndexOf('?'); if (q >= 0) u = u.Substring(0, q);
            int h = u.IndexOf('#'); if (h >= 0) u = u.Substring(0, h);
            u = u.TrimEnd('/');
            return u.Contains("/sub/") ? u + "/info" : null;
        }

        // metadata JSON → cached per profile (settings are rewritten only on success)
        public static Dictionary<string, object> FetchInfo(Profile p)
        {
            // Tries the primary host first, then each mirror URL in turn, and returns the first
            // accepted response. The mirror list is built only when the primary fails. The result
            // is null when the link is not a sub link or when every host fails.
            string url = InfoUrl(p.SubUrl);
            if (url == null) return null;
            var r = FetchInfoOne(p, url);
            if (r != null) return r;
            foreach (string alt in AltUrls(url)) { r = FetchInfoOne(p, alt); if (r != null) return r; }
            return null;
        }

        // the same sub path on every other mirror known for this sub
        static List<string> AltUrls(string url)
        {
            var list = new List<string>();
            string key = SubKey(url);
            int s = url.IndexOf("://");
            int sl = s < 0 ? -1 : url.IndexOf('/', s + 3);
            if (key == null || sl < 0) return list; // not an OVPN-Client sub link

            var mir = new List<string>(); // mirrors from every profile with this sub
            try
            {
                // Iterates over a snapshot list of all profiles. Profiles are matched by SubKey,
                // so the same /sub/TOKEN path on different hosts counts as one subscription.
                foreach (Profile other in Store.All.ToList())
                {
                    if (other.SubUrl == null || SubKey(other.SubUrl) != key) continue;
                    foreach (string m in MirrorsFromConfig(other.Config))
                        if (!mir.Contains(m)) mir.Add(m);
                    Dictionary<string, object> o = CachedInfo(other);
                    object mv;
                    // mirrors must be a JSON array. A string is excluded because a string is
                    // itself enumerable.
                    if (o != null && o.TryGetValue("mirrors", out mv) && mv is System.Collections.IEnumerable && !(mv is string))
                        foreach (object x in (System.Collections.IEnumerable)mv)
                        {
                            string m = Convert.ToString(x).TrimEnd('/');
                            // Only http(s) entries are kept. The trailing slash is trimmed, so the
                            // same host listed with and without it is counted once.
                            if ((m.StartsWith("https://") || m.StartsWith("http://")) && !mir.Contains(m)) mir.Add(m);
                        }
                }
            }
            catch { }
            string origin = url.Substring(0, sl), path = url.Substring(sl);
            // The origin of the failed URL is skipped, so the same host is not tried again.
            foreach (string m in mir)
                if (m != origin) list.Add(m + path);
            return list;
        }

        // "/sub/TOKEN[/info]" → "/sub/TOKEN"; null if it isn't an OVPN-Client sub
        // URL.
        static string SubKey(string url)
        {
            int i = url == null ? -1 : url.IndexOf("/sub/");
            if (i < 0) return null;
            string k = url.Substring(i);
            int q = k.IndexOf('?'); if (q >= 0) k = k.Substring(0, q);
            if (k.EndsWith("/info")) k = k.Substring(0, k.Length - 5);
            return k;
        }

        static Dictionary<string, object> FetchInfoOne(Profile p, string url)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 10000; req.ReadWriteTimeout = 10000;
                req.UserAgent = "OVPN-Client/" + Sub.AppVer + (Platform.Linux ? " (Linux)" : " (Windows)");
                req.Accept = "application/json";
                AddAppHeaders(req);
                string body;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    body = sr.ReadToEnd();
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var d = ser.Deserialize<Dictionary<string, object>>(body);
                // Only a JSON object whose ok field is a boolean true is accepted. If ok is
                // missing, false or not a boolean, the result is null and the cache is left
                // unchanged.
                if (d == null || !d.ContainsKey("ok") || !(d["ok"] is bool) || !(bool)d["ok"]) return null;
                // The raw body is cached along with the fetch time in Unix milliseconds, which
                // InfoAgeMs later reads.
                Settings.Set("info_" + p.Id, body);
                Settings.Set("info_t_" + p.Id, Util.Now().ToString(CultureInfo.InvariantCulture));
                return d;
            }
            catch { return null; }
        }

        public static Dictionary<string, object> CachedInfo(Profile p)
        {
            // Profiles without a SubUrl get null even if a cached body exists for their Id.
            if (p == null || p.SubUrl == null) return null;
            string body = Settings.Get("info_" + p.Id, null);
            if (string.IsNullOrEmpty(body)) return null;
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                return ser.Deserialize<Dictionary<string, object>>(body);
            }
            catch { return null; }
        }

        public static long InfoAgeMs(Profile p)
        {
            // A missing, unparsable or zero timestamp gives long.MaxValue, so the cache counts as
            // infinitely old. Otherwise the result is the milliseconds since the last successful
            // fetch.
            long t; if (!long.TryParse(Settings.Get("info_t_" + p.Id, "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out t) || t == 0) return long.MaxValue;
            return Util.Now() - t;
        }

        public static string Str(Dictionary<string, object> d, string k)
        {
            // Formats with the invariant culture so numbers and booleans read the same everywhere.
            // A missing key, a null value or a null dictionary all give an empty string.
            object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : string.Empty;
        }

        public static long Num(Dictionary<string, object> d, string k)
        {
            // Parses the text from Str as an integer. For example, 42 gives 42, while 12.5 becomes
            // "12.5", fails the Integer parse and gives 0, as does a missing key.
            long n; return long.TryParse(Str(d, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        public class Result
        {
            public string Config;
            public string Name;
        }

        // openvpn://import-profile/<url> → <url>
        public static string NormalizeLink(string raw)
        {
            // Strips surrounding whitespace, quotes and angle brackets, as often left around
            // pasted links.
            string s = (raw ?? string.Empty).Trim().Trim('"', '\'', '<', '>');
            string lu, ln;
            // An ovpnklient: app link is replaced by its url parameter before anything else is
            // checked.
            if (ParseAppLink(s, out lu, out ln)) s = lu;
            if (s.StartsWith("openvpn://", StringComparison.OrdinalIgnoreCase) ||
                s.StartsWith("ovpn://", StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring(s.IndexOf("://") + 3);
                if (s.StartsWith("import-profile/", StringComparison.OrdinalIgnoreCase)) s = s.Substring("import-profile/".Length);
                if (s.Contains("%3A") || s.Contains("%2F") || s.Contains("%3a") || s.Contains("%2f")) s = Uri.UnescapeDataString(s);
                // A scheme-relative result such as "//h/sub/T" is given https.
                if (s.StartsWith("//")) s = "https:" + s;
            }

            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // When the text does not start with a URL, the first http(s) URL found anywhere
                // inside it is used.
                var m = Regex.Match(s, @"https?://\S+");
                if (m.Success) s = m.Value;
            }

            int sp = s.IndexOfAny(new[] { ' ', '\n', '\r', '\t' });
            if (sp > 0) s = s.Substring(0, sp);
            return s.TrimEnd('.', ',', ')', ']', '"', '\'');
        }

        public static Result Fetch(string url)
        {
            // Mirrors are tried only after a NetFail, meaning no HTTP response at all. Server
            // errors such as 404 are thrown directly and do not lead to mirrors.
            url = NormalizeLink(url);
            try { return FetchOne(url); }
            catch (NetFail nf)
            {
                foreach (string alt in AltUrls(url)) { try { return FetchOne(alt); } catch (NetFail) { } }
                // When every mirror also fails, the primary's message is thrown again as a plain
                // Exception.
                throw new Exception(nf.Message);
            }
        }

        /// <summary>
        /// Marks failures where no HTTP response arrived, which is the one case that makes Fetch
        /// try the mirrors.
        /// </summary>
        class NetFail : Exception { public NetFail(string m) : base(m) { } }

        // the embedded sub URL header the server writes into configs
        public static string SubFromConfig(string cfg)
        {
            foreach (string ln in (cfg ?? string.Empty).Split('\n'))
            {
                string x = ln.Trim();
                if (!x.StartsWith("# OVPN-Client-Info:")) continue;
                string s = x.Substring("# OVPN-Client-Info:".Length).Trim();
                if (!s.StartsWith("https://") && !s.StartsWith("http://")) return null;
                if (s.EndsWith("/info")) s = s.Substring(0, s.Length - 5);
                return s.Contains("/sub/") && !s.Contains(" ") ? s : null;
            }
            return null;
        }

        // the embedded mirror origins the server writes into configs
        static List<string> MirrorsFromConfig(string cfg)
        {
            // Unlike SubFromConfig, this collects every mirror line, with trailing slashes trimmed
            // and duplicates dropped.
            var list = new List<string>();
            foreach (string ln in (cfg ?? string.Empty).Split('\n'))
            {
                string x = ln.Trim();
                if (!x.StartsWith("# OVPN-Client-Mirror:")) continue;
                string m = x.Substring("# OVPN-Client-Mirror:".Length).Trim().TrimEnd('/');
                if ((m.StartsWith("https://") || m.StartsWith("http://")) && !m.Contains(" ") && !list.Contains(m)) list.Add(m);
            }
            return list;
        }

        static Result FetchOne(string url)
        {
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new Exception(Lang.T("Link http:// ýa-da https:// bilen başlamaly.", "Ссылка должна начинаться с http:// или https://."));

            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 15000; req.ReadWriteTimeout = 15000; req.AllowAutoRedirect = true;
            req.UserAgent = "OVPN-Client/" + Sub.AppVer + (Platform.Linux ? " (Linux)" : " (Windows)");
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            AddAppHeaders(req);

            HttpWebResponse resp;
            // A WebException that carries a response, such as 4xx or 5xx, keeps that response so
            // its body can become the error hint. Without a response the method throws NetFail.
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException wex)
            {
                resp = wex.Response as HttpWebResponse;
                if (resp == null) throw new NetFail(Lang.T("Serwere birikip bolmady: ", "Не удалось подключиться к серверу: ") + wex.Message);
            }
            int code = (int)resp.StatusCode;
            string body;
            using (Stream s = resp.GetResponseStream())
            using (var sr = new StreamReader(s, Encoding.UTF8)) body = sr.ReadToEnd();

            string filename = null;
            string cd = resp.Headers["Content-Disposition"];
            // For example, `attachment; filename="Home.ovpn"; size=1` gives "Home".
            if (cd != null && cd.Contains("filename="))
            {
                // Takes the text after "filename=" up to the next parameter, with quotes removed.
                filename = cd.Substring(cd.IndexOf("filename=") + 9).Split(';')[0].Replace("\"", "").Trim();
                if (filename.EndsWith(".ovpn")) filename = filename.Substring(0, filename.Length - 5);
            }
            // The response is closed only after both the body and the headers have been read.
            resp.Close();
            if (code >= 400)
            {
                // The hint is the body with any leading '#' removed. It is dropped if it is longer
                // than 200 characters or looks like HTML.
                string hint = body.Trim();
                if (hint.StartsWith("#")) hint = hint.Substring(1).Trim();
                if (hint.Length > 200 || hint.Contains("<html") || hint.Contains("<!DOCTYPE")) hint = string.Empty;
                // A 404 gets its own message, without the hint.
                if (code == 404) throw new Exception(Lang.T("Sub link tapylmady (404) — link köne ýa-da pozulan.", "Ссылка не найдена (404) — устарела или удалена."));
                throw new Exception(Lang.T("Serwer ret etdi (", "Сервер отказал (") + code + ")" + (hint.Length == 0 ? string.Empty : ": " + hint));
            }

            // Normalize throws when the body is not an OpenVPN config, so an unusable download
            // never produces a Result.
            string cfg = Normalize(body);
            if (filename == null)
            {
                // With no filename header, the URL's host becomes the name, or "Sub" if the URL
                // cannot be parsed.
                try { filename = new Uri(url).Host; }
                catch { filename = "Sub"; }
            }
            return new Result { Config = cfg, Name = filename };
        }

        // raw .ovpn content → trimmed, LF, trailing newline (and locked-profile unseal)
        public static string Normalize(string body)
        {
            // TrimStart removes a leading byte-order mark that the plain Trim leaves in place.
            string cfg = (body ?? string.Empty).Trim().TrimStart('\uFEFF');
            // A sealed body is opened first. Any failure in opening it is replaced by a single
            // user-facing message.
            if (Seal.IsSealed(cfg))
            {
                try { cfg = Seal.Open(cfg).Trim(); }
                catch { throw new Exception(Lang.T("Bu goragly profil açylmady (nädogry faýl ýa-da köne wersiýa).", "Не удалось открыть защищённый профиль (неверный файл или старая версия).")); }
            }

            // Base64 decoding is tried only when the text has no "remote", is longer than 100
            // characters, and contains only base64 or base64url characters and whitespace.
            if (!cfg.Contains("remote") && cfg.Length > 100 && System.Text.RegularExpressions.Regex.IsMatch(cfg, "^[A-Za-z0-9+/=\\s_-]+$"))
            {
                try
                {
                    string b = new string((cfg.Where((ch) => !char.IsWhiteSpace(ch)).ToArray()));
                    // URL-safe characters are mapped back and padding is added up to a multiple of
                    // four. For example, a length of 10 is padded to 12.
                    b = b.Replace('-', '+').Replace('_', '/');
                    while (b.Length % 4 != 0) b += "=";
                    string dec = Encoding.UTF8.GetString(Convert.FromBase64String(b));
                    // The decoded text is used only if it contains "remote". Otherwise the
                    // original is kept and rejected by the check below.
                    if (dec.Contains("remote")) cfg = dec.Trim();
                }
                catch { }
            }

            // A valid config needs "remote" plus either an inline <ca> block or a "ca " directive
            // on a line after the first.
            if (!cfg.Contains("remote") || (!cfg.Contains("<ca>") && !cfg.Contains("\nca ")))
            {
                if (cfg.StartsWith("vless://") || cfg.StartsWith("vmess://") || cfg.StartsWith("trojan://") || cfg.StartsWith("ss://"))
                    throw new Exception(Lang.T("Bu V2Ray/Xray konfigy — bu programma diňe OpenVPN (.ovpn) bilen işleýär.", "Это конфиг V2Ray/Xray — приложение работает только с OpenVPN (.ovpn)."));
                throw new Exception(Lang.T("Bu OpenVPN (.ovpn) konfigy däl.", "Это не конфигурация OpenVPN (.ovpn)."));
            }
            // Because the text was already trimmed, the result ends with exactly one LF.
            return cfg.Replace("\r\n", "\n") + "\n";
        }

        public static string DefaultName(string cfg, string fallback)
        {
            // Uses the host parsed from the config unless the parser reports "?", in which case
            // the fallback is returned.
            OvpnInfo info = OvpnInfo.Parse(cfg);
            return info.Host != "?" ? info.Host : fallback;
        }

        // ovpnklient:...?url=<link>&name=<name>
        public static bool ParseAppLink(string link, out string url, out string name)
        {
            url = null; name = null;
            if (!link.StartsWith("ovpnklient:", StringComparison.OrdinalIgnoreCase)) return false;
            int q = link.IndexOf('?');
            if (q < 0) return false;
            foreach (string part in link.Substring(q + 1).Split('&'))
            {
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                string k = part.Substring(0, eq), v = Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
                if (k == "url") url = v; else if (k == "name") name = v;
            }
            // Returns true only when a url parameter was present; name may still be null.
            return url != null;
        }
    }
}
