using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace OvpnKlient
{
    /// <summary>
    /// The program's own folders; each is created on first use.
    /// </summary>
    static class Paths
    {
        public static string Data { get { return Dir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OvpnKlient")); } }
        /// <summary>Files Engine writes for the running connection (config, auth, management password).</summary>
        public static string Run { get { return Dir(Path.Combine(Data, "run")); } }
        static string Dir(string d) { Directory.CreateDirectory(d); return d; }
    }

    /// <summary>
    /// Key/value settings kept in one JSON file in Paths.Data and written on each Set. A lock
    /// makes it safe from the background threads of Updater, Sub and Engine.
    /// </summary>
    static class Settings
    {
        static readonly object lk = new object();
        static Dictionary<string, string> map;
        static string FilePath { get { return Path.Combine(Paths.Data, "settings.json"); } }

        static Dictionary<string, string> Map()
        {
            if (map != null) return map;
            // A missing or broken file starts from empty settings.
            try { map = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)); } catch { }
            if (map == null) map = new Dictionary<string, string>();
            return map;
        }

        public static string Get(string key, string def)
        {
            lock (lk) { string v; return Map().TryGetValue(key, out v) ? v : def; }
        }

        public static bool GetBool(string key, bool def)
        {
            string v = Get(key, null);
            return v == null ? def : v == "true" || v == "1";
        }

        public static void Set(string key, string value)
        {
            lock (lk)
            {
                Map()[key] = value;
                try { File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(map)); } catch { }
            }
        }

        public static void Set(string key, bool value) { Set(key, value ? "true" : "false"); }
    }

    /// <summary>UI language: Turkmen or Russian.</summary>
    static class Lang
    {
        public static bool Ru;

        public static string T(string tm, string ru) { return Ru ? ru : tm; }

        /// <summary>"tm" / "ru" / "auto"; auto follows the system UI language.</summary>
        public static void Apply()
        {
            string l = Settings.Get("lang", "auto");
            Ru = l == "ru" || (l != "tm" && CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru");
        }
    }
}
