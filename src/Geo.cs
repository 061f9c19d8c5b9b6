/*
 * Resolves an IP address to a country by asking up to three JSON web services in turn and keeping
 * the first reply that carries a two-letter country code. Lookup drives the chain through Try.
 * Each provider builds its URL from a setting-backed base, fetches it with Get, parses it with Obj
 * and reads fields with S. Flag and LocalName then turn a code into a flag string and a display
 * name, using the Tk table when Lang.Ru is false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace OvpnKlient
{
    internal static class Geo
    {
        public static GeoInfo Lookup(string ip)
        {
            // A null address becomes empty so the providers can concatenate it, and an empty
            // address leaves the address out of each URL.
            string q = string.IsNullOrEmpty(ip) ? string.Empty : ip;
            // Providers are tried in order, and a null from any of them, thrown or returned, moves
            // on to the next one. The result is null only when all three fail.
            GeoInfo g = Try(() => IpWho(q));
            if (g == null) g = Try(() => CountryIs(q));
            if (g == null) g = Try(() => IpApi(q));
            return g;
        }

        static GeoInfo Try(Func<GeoInfo> f)
        {
            // Catches every exception, so timeouts, HTTP errors and malformed JSON all count as no
            // answer.
            try { return f(); } catch { return null; }
        }

        static GeoInfo IpWho(string ip)
        {
            var d = Obj(Get(Settings.Get("geo_ipwho", "https://ipwho.is/") + ip
                + "?fields=success,ip,country,country_code,city"
                + (Lang.Ru ? "&lang=ru" : string.Empty)));
            object s;
            // The reply counts only when success is present and is the boolean true.
            if (!d.TryGetValue("success", out s) || !(s is bool) || !(bool)s) return null;
            var g = new GeoInfo { Ip = S(d, "ip"), Code = S(d, "country_code").ToUpperInvariant(),
                Name = S(d, "country"), City = S(d, "city") };
            // Missing fields read as empty, so an absent country code has length 0 and the reply
            // is rejected.
            return g.Code.Length == 2 ? g : null;
        }

        static GeoInfo CountryIs(string ip)
        {
            var d = Obj(Get(Settings.Get("geo_countryis", "https://api.country.is/") + ip));
            var g = new GeoInfo { Ip = S(d, "ip"), Code = S(d, "country").ToUpperInvariant() };
            return g.Code.Length == 2 ? g : null;
        }

        static GeoInfo IpApi(string ip)
        {
            var d = Obj(Get(Settings.Get("geo_ipapi", "https://ipapi.co/") + (ip.Length == 0 ? string.Empty : ip + "/") + "json/"));
            var g = new GeoInfo { Ip = S(d, "ip"), Code = S(d, "country_code").ToUpperInvariant(),
                Name = S(d, "country_name"), City = S(d, "city") };
            return g.Code.Length == 2 ? g : null;
        }

        static Dictionary<string, object> Obj(string json)
        {
            return js.Deserialize<Dictionary<string, object>>(json);
        }

        static string S(Dictionary<string, object> d, string k)
        {
            object v;
            // Missing keys and null values both give empty, so callers can call ToUpperInvariant
            // without a null check. Invariant culture keeps number formatting independent of the
            // machine's locale.
            return d.TryGetValue(k, out v) && v != null
                ? Convert.ToString(v, CultureInfo.InvariantCulture) : string.Empty;
        }

        static string Get(string url)
        {
            // Adds TLS 1.2 to the enabled protocols without dropping the others. A failure here is
            // ignored and the request still goes out.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            var req = (HttpWebRequest)WebRequest.Create(url);
            // Six-second connect and read limits bound how long one provider can hold up the
            // fallback chain.
            req.Timeout = 6000; req.ReadWriteTimeout = 6000;
            req.UserAgent = "OVPN-Client"; req.Accept = "application/json";
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                char[] buf = new char[16384];
                // ReadBlock reads until the buffer is full or the body ends, so at most 16384
                // chars are returned, however many chunks the body arrives in.
                int n = sr.ReadBlock(buf, 0, buf.Length);
                return new string(buf, 0, Math.Max(0, n));
            }
        }

        public static string Flag(string code)
        {
            if (code == null || code.Length != 2) return string.Empty;
            char a = char.ToUpperInvariant(code[0]), b = char.ToUpperInvariant(code[1]);
            if (a < 'A' || a > 'Z' || b < 'A' || b > 'Z') return string.Empty;
            // Each letter maps to a Unicode regional indicator, starting at U+1F1E6 for A. For
            // example, de becomes U+1F1E9 U+1F1EA, which emoji fonts draw as a flag. Letters
            // outside A to Z give empty.
            return char.ConvertFromUtf32(0x1F1E6 + (a - 'A')) + char.ConvertFromUtf32(0x1F1E6 + (b - 'A'));
        }

        public static string LocalName(string code, string apiName)
        {
            string t;
            // The table is used only when Lang.Ru is false and the key matches exactly, so codes
            // must be uppercase, as Lookup produces them. Otherwise the service's name is
            // returned, or empty for null.
            if (!Lang.Ru && code != null && Tk.TryGetValue(code, out t)) return t;
            return apiName ?? string.Empty;
        }

        static readonly JavaScriptSerializer js = new JavaScriptSerializer();

        /// <summary>
        /// Maps uppercase two-letter codes to display names, and codes not listed fall back to the
        /// name from the service.
        /// </summary>
        static readonly Dictionary<string, string> Tk = new Dictionary<string, string>
        {
            { "TM", "Türkmenistan" }, { "RU", "Russiýa" }, { "US", "ABŞ" },
            { "GB", "Beýik Britaniýa" }, { "DE", "Germaniýa" }, { "NL", "Niderlandlar" },
            { "FR", "Fransiýa" }, { "FI", "Finlýandiýa" }, { "SE", "Şwesiýa" },
            { "NO", "Norwegiýa" }, { "DK", "Daniýa" }, { "PL", "Polşa" }, { "TR", "Türkiýe" },
            { "KZ", "Gazagystan" }, { "UZ", "Özbegistan" }, { "KG", "Gyrgyzystan" },
            { "TJ", "Täjigistan" }, { "AZ", "Azerbaýjan" }, { "GE", "Gruziýa" },
            { "AM", "Ermenistan" }, { "UA", "Ukraina" }, { "BY", "Belarus" },
            { "LT", "Litwa" }, { "LV", "Latwiýa" }, { "EE", "Estoniýa" }, { "CZ", "Çehiýa" },
            { "AT", "Awstriýa" }, { "CH", "Şweýsariýa" }, { "IT", "Italiýa" }, { "ES", "Ispaniýa" },
            { "PT", "Portugaliýa" }, { "IE", "Irlandiýa" }, { "BE", "Belgiýa" }, { "LU", "Lýuksemburg" },
            { "RO", "Rumyniýa" }, { "BG", "Bolgariýa" }, { "HU", "Wengriýa" }, { "GR", "Gresiýa" },
            { "MD", "Moldowa" }, { "RS", "Serbiýa" }, { "CA", "Kanada" }, { "BR", "Braziliýa" },
            { "MX", "Meksika" }, { "AR", "Argentina" }, { "JP", "Ýaponiýa" }, { "KR", "Günorta Koreýa" },
            { "CN", "Hytaý" }, { "HK", "Gonkong" }, { "TW", "Taýwan" }, { "SG", "Singapur" },
            { "IN", "Hindistan" }, { "AE", "Birleşen Arap Emirlikleri" }, { "IL", "Ysraýyl" },
            { "IR", "Eýran" }, { "AU", "Awstraliýa" }, { "NZ", "Täze Zelandiýa" },
            { "ZA", "Günorta Afrika" }, { "EG", "Müsür" }, { "TH", "Taýland" }, { "VN", "Wýetnam" },
            { "ID", "Indoneziýa" }, { "MY", "Malaýziýa" }, { "IS", "Islandiýa" }
        };
    }
}
