using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace OvpnKlient
{
    /// <summary>One saved .ovpn profile; SubUrl is the sub link it came from, if any.</summary>
    class Profile
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; }
        public string Config { get; set; }
        public string SubUrl { get; set; }
        [ScriptIgnore] public OvpnInfo Info { get { return OvpnInfo.Parse(Config); } }
    }

    /// <summary>What the client needs to know of a config before it runs it.</summary>
    class OvpnInfo
    {
        /// <summary>Host of the first remote line, "?" when there is none.</summary>
        public string Host = "?";
        /// <summary>The config asks for a login (auth-user-pass outside inline blocks).</summary>
        public bool NeedsAuth;

        public static OvpnInfo Parse(string cfg)
        {
            var i = new OvpnInfo();
            bool inBlob = false;
            foreach (string raw in (cfg ?? string.Empty).Split('\n'))
            {
                string t = raw.Trim();
                if (inBlob) { if (t.StartsWith("</")) inBlob = false; continue; }
                // <connection> blocks hold remotes of their own; every other block is data.
                if (t.StartsWith("<") && !t.StartsWith("</")) { inBlob = !t.Equals("<connection>", StringComparison.OrdinalIgnoreCase); continue; }
                string[] w = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                string k = w[0].StartsWith("--") ? w[0].Substring(2) : w[0];
                if (k == "remote" && w.Length > 1 && i.Host == "?") i.Host = w[1];
                else if (k == "auth-user-pass") i.NeedsAuth = true;
            }
            return i;
        }
    }

    /// <summary>The saved profiles, kept in profiles.json in Paths.Data.</summary>
    static class Store
    {
        static readonly string file = Path.Combine(Paths.Data, "profiles.json");
        public static readonly List<Profile> All = Load();

        static List<Profile> Load()
        {
            try { return new JavaScriptSerializer().Deserialize<List<Profile>>(File.ReadAllText(file)) ?? new List<Profile>(); }
            catch { return new List<Profile>(); }
        }

        public static void Save() { File.WriteAllText(file, new JavaScriptSerializer().Serialize(All)); }
    }
}
