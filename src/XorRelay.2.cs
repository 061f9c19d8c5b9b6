/*
 * Rewrites an OpenVPN-style config so that each remote server is reached through a local relay
 * endpoint that applies the configured scramble. Create makes two passes over the lines. The first
 * pass reads the scramble directive and the default proto and port. The second pass copies every
 * line, replacing each remote line with a loopback remote that points at a started
 * TcpRelayEndpoint or UdpRelayEndpoint. It then appends host routes for the resolved server
 * addresses. The result is stored in Config, and Dispose stops every endpoint that was created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace OvpnKlient
{
    // TCP<->UDP relay for XOR-mask servers.
    internal sealed class XorRelay : IDisposable
    {
        /// <summary>
        /// Holds the rewritten config text; it is assigned only at the end of a successful Create.
        /// </summary>
        public string Config;
        public Scrambler Scrambler;
        public readonly List<RelayEndpoint> Endpoints = new List<RelayEndpoint>();

        /// <summary>
        /// Lines inside inline blocks other than &lt;connection&gt; are skipped, so the word
        /// scramble inside key or certificate data does not count. Only lowercase "scramble"
        /// followed by a space or tab, or "--scramble ", matches.
        /// </summary>
        public static bool HasScramble(string cfg)
        {
            if (string.IsNullOrEmpty(cfg)) return false;
            bool inBlock = false;
            foreach (string raw in cfg.Replace("\r\n", "\n").Split('\n'))
            {
                string t = raw.Trim();
                // A block ends at any closing-tag line, not only at its own matching tag.
                if (inBlock) { if (t.StartsWith("</")) inBlock = false; continue; }
                if (t.StartsWith("<") && !t.StartsWith("</") && !t.Equals("<connection>", StringComparison.OrdinalIgnoreCase))
                { inBlock = true; continue; }
                if (t.StartsWith("scramble ") || t.StartsWith("scramble\t") || t.StartsWith("--scramble "))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A literal address is returned without a DNS lookup. Otherwise the first IPv4 result is
        /// preferred, then any other family, and null is returned if DNS gives no addresses.
        /// </summary>
        public static System.Net.IPAddress Resolve(string host)
        {
            System.Net.IPAddress ip;
            if (System.Net.IPAddress.TryParse(host, out ip)) return ip;
            var all = System.Net.Dns.GetHostAddresses(host);
            var v4 = all.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            return v4 ?? all.FirstOrDefault();
        }

        public static XorRelay Create(string cfg, Action<string> log)
        {
            var x = new XorRelay();
            string[] lines = cfg.Replace("\r\n", "\n").Split('\n');

            // These defaults apply to remote lines that name no port or proto. A later proto or
            // port line in the first pass overrides an earlier one.
            string defProto = "udp", defPort = "1194";
            foreach (string line in Outside(lines))
            {
                string[] t = Tok(line);
                if (t.Length == 0) continue;
                // Stripping a leading "--" lets the command-line option form match the same
                // keywords.
                string k = t[0].StartsWith("--") ? t[0].Substring(2) : t[0];
                if (k == "scramble")
                {
                    // The keyword is put back in front so FromTokens receives the whole directive.
                    var s = Scrambler.FromTokens(new[] { "scramble" }.Concat(t.Skip(1)).ToArray());
                    if (s == null) throw new Exception(Lang.T("'scramble' nädogry", "Неверный 'scramble'"));
                    x.Scrambler = s;
                }
                else if (k == "proto" && t.Length > 1) defProto = t[1];
                else if ((k == "port" || k == "rport") && t.Length > 1) defPort = t[1];
            }
            // Relay creation fails if there is no scramble directive or if it resolves to the None
            // method.
            if (x.Scrambler == null || x.Scrambler.Method == Scrambler.None)
                throw new Exception("scramble ýok");

            // Endpoints are keyed by lowercase host, numeric port and transport. For example, two
            // remote lines naming the same host with port 443 and tcp both map to the key
            // "host:443/tcp" and share one endpoint.
            var owner = new Dictionary<string, RelayEndpoint>();
            var sb = new System.Text.StringBuilder();
            bool inBlock = false, inConn = false;
            string cProto = null, cPort = null;

            foreach (string raw in lines)
            {
                string l = raw.Trim();
                // Inline block contents are copied verbatim, including the closing line.
                if (inBlock) { sb.Append(raw).Append('\n'); if (l.StartsWith("</")) inBlock = false; continue; }
                if (l.StartsWith("<") && !l.StartsWith("</")) // aç element (<ca>, <connection> we.)
                {
                    sb.Append(raw).Append('\n');
                    if (l.Equals("<connection>", StringComparison.OrdinalIgnoreCase))
                    { inConn = true; cProto = null; cPort = null; }
                    else inBlock = true;
                    continue;
                }
                if (l.StartsWith("</")) // ýap element
                {
                    if (l.Equals("</connection>", StringComparison.OrdinalIgnoreCase)) inConn = false;
                    sb.Append(raw).Append('\n');
                    continue;
                }

                string[] t = Tok(l);
                // Blank and comment lines pass through unchanged.
                if (t.Length == 0 || l[0] == '#' || l[0] == ';') { sb.Append(raw).Append('\n'); continue; }
                string k = t[0].StartsWith("--") ? t[0].Substring(2) : t[0];

                // The scramble directive is kept only as a comment, so the rewritten config no
                // longer carries it as an option.
                if (k == "scramble") { sb.Append("# [OVPN Client] ").Append(l).Append('\n'); continue; }

                if (k == "remote" && t.Length > 1)
                {
                    string host = t[1];
                    // The port is taken from the explicit third token first. If there is none, the
                    // current <connection> block's port seen so far is used, then the global
                    // default. For example, "remote h" after "port 443" in the same block gives
                    // 443.
                    string port = t.Length > 2 ? t[2] : (inConn && cPort != null ? cPort : defPort);
                    string proto = t.Length > 3 ? t[3] : (inConn && cProto != null ? cProto : defProto);

                    // <connection> blokly remote portsuz/protosuz bolup biler
                    if (inConn && t.Length <= 3 && (cProto == null || cPort == null))
                    {
                        // The whole surrounding block is scanned, because proto or port may appear
                        // after the remote line. The scanned values, even null, replace the
                        // block's current values.
                        cProto = ScanConn(lines, raw, "proto");
                        cPort = ScanConn(lines, raw, "port");
                        if (cProto != null && t.Length <= 3) proto = cProto;
                        if (cPort != null && t.Length <= 2) port = cPort;
                    }

                    // Any proto beginning with "tcp", such as tcp-client, selects a TCP endpoint;
                    // anything else selects UDP.
                    bool tcp = proto.ToLowerInvariant().StartsWith("tcp");
                    // NumberStyles.None rejects signs and spaces, so a port like "+443" or a
                    // non-numeric port falls back to 1194.
                    int rport; if (!int.TryParse(port, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out rport)) rport = 1194;
                    string key2 = host.ToLowerInvariant() + ":" + rport + (tcp ? "/tcp" : "/udp");
                    RelayEndpoint ep;
                    if (!owner.TryGetValue(key2, out ep))
                    {
                        ep = tcp ? (RelayEndpoint)new TcpRelayEndpoint(x.Scrambler, log)
                                 : new UdpRelayEndpoint(x.Scrambler, log);
                        ep.Host = host; ep.Port = rport; ep.Tcp = tcp;
                        // Start comes before LocalPort is read, because the rewritten remote line
                        // and the log message both need the bound loopback port.
                        // A failed start stops this endpoint and those already started.
                        try { ep.Start(); ep.Prime(); } catch { ep.Stop(); x.Dispose(); throw; }
                        owner[key2] = ep; x.Endpoints.Add(ep);
                        log("🛡 XOR-mask (" + x.Scrambler + "): 127.0.0.1:" + ep.LocalPort + " → " + host + ":" + rport + (tcp ? "/TCP" : "/UDP"));
                    }
                    // The proto written here is plain tcp or udp, dropping any suffix from the
                    // original proto.
                    sb.Append("remote 127.0.0.1 ").Append(ep.LocalPort).Append(' ').Append(tcp ? "tcp" : "udp").Append('\n');
                    continue;
                }

                // Proto and port lines inside a <connection> block update that block's values for
                // later remote lines and are still copied to the output.
                if (inConn)
                {
                    if (k == "proto" && t.Length > 1) cProto = t[1];
                    if (k == "port" || k == "rport") { if (t.Length > 1) cPort = t[1]; }
                }
                sb.Append(raw).Append('\n');
            }

            // Each distinct IPv4 address the endpoints resolved gets a single-host route through
            // net_gateway. This sends traffic to the real server outside the tunnel.
            var protectedIps = new HashSet<string>();
            foreach (var ep in x.Endpoints)
            {
                var ip = ep.ResolvedOrNull;
                if (ip != null && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && protectedIps.Add(ip.ToString()))
                    sb.Append("route ").Append(ip.ToString()).Append(" 255.255.255.255 net_gateway\n");
            }
            x.Config = sb.ToString();
            return x;
        }

        private static string ScanConn(string[] lines, string remoteLine, string opt)
        {
            int ri = Array.IndexOf(lines, remoteLine);
            if (ri < 0) return null;
            int s = ri, e = ri;
            while (s > 0 && !lines[s].Trim().Equals("<connection>", StringComparison.OrdinalIgnoreCase)) s--;
            while (e < lines.Length - 1 && !lines[e].Trim().Equals("</connection>", StringComparison.OrdinalIgnoreCase)) e++;
            for (int i = s; i <= e; i++)
            {
                string[] t = Tok(lines[i]);
                if (t.Length > 1 && t[0] == opt) return t[1];
                if (opt == "port" && t.Length > 1 && t[0] == "rport") return t[1];
            }
            return null;
        }

        /// <summary>
        /// Returns an empty array for blank lines and for lines starting with '#' or ';'.
        /// </summary>
        private static string[] Tok(string line)
        {
            string t = line.Trim();
            if (t.Length == 0 || t[0] == '#' || t[0] == ';') return new string[0];
            return t.Split(WS, StringSplitOptions.RemoveEmptyEntries);
        }
        static readonly char[] WS = { ' ', '\t' };

        // lines outside <tag>...</tag> blocks; lines inside <connection> are kept
        private static IEnumerable<string> Outside(string[] lines)
        {
            bool inBlock = false;
            foreach (string raw in lines)
            {
                string l = raw.Trim();
                if (inBlock) { if (l.StartsWith("</")) inBlock = false; continue; }
                if (l.StartsWith("<") && !l.StartsWith("</"))
                { if (!l.Equals("<connection>", StringComparison.OrdinalIgnoreCase)) inBlock = true; continue; }
                if (l.StartsWith("</")) continue;
                yield return raw;
            }
        }

        /// <summary>
        /// Each endpoint is stopped with its exceptions ignored, and the list is cleared so that a
        /// second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (var ep in Endpoints) { try { ep.Stop(); } catch { } }
            Endpoints.Clear();
        }
    }
}
