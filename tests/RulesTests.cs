using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using OvpnKlient;
using Xunit;

namespace OvpnKlient.Tests
{
    public class RulesTests
    {
        static readonly string Good = ImportTests.Cfg("h.test");

        /// <summary>Seals text in the container that Seal.Open reads.</summary>
        static string Sealed(string text)
        {
            string secret = (string)typeof(Seal).GetField("Secret", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
            byte[] enc, mac;
            using (var sha = SHA256.Create()) { enc = sha.ComputeHash(Encoding.UTF8.GetBytes(secret)); mac = sha.ComputeHash(enc); }
            using (var aes = Aes.Create())
            {
                aes.Key = enc; aes.GenerateIV();
                byte[] p = Encoding.UTF8.GetBytes(text);
                byte[] body = aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(p, 0, p.Length)).ToArray();
                using (var h = new HMACSHA256(mac)) return Seal.Mark + Convert.ToBase64String(body.Concat(h.ComputeHash(body)).ToArray());
            }
        }

        [Fact]
        public void NormalizeOpensSealedAndBase64AndRefusesOthers()
        {
            Assert.Equal(Good, Sub.Normalize(Sealed(Good)));
            string tampered = Sealed(Good);
            tampered = tampered.Substring(0, 20) + (tampered[20] == 'A' ? 'B' : 'A') + tampered.Substring(21);
            Assert.Contains("goragly", Assert.Throws<Exception>(() => Sub.Normalize(tampered)).Message);

            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Good + "# padding so the text is long enough\n")).Replace('+', '-').TrimEnd('=');
            Assert.StartsWith("client\n", Sub.Normalize(b64));

            Assert.Contains("V2Ray", Assert.Throws<Exception>(() => Sub.Normalize("vless://id@host:443")).Message);
            Assert.Contains("OpenVPN (.ovpn) konfigy däl", Assert.Throws<Exception>(() => Sub.Normalize("remote h.test 1194")).Message);
        }

        [Fact]
        public void NormalizeLinkUnwrapsEveryForm()
        {
            Assert.Equal("https://s.test/sub/T", Sub.NormalizeLink("openvpn://import-profile/https%3A%2F%2Fs.test%2Fsub%2FT"));
            Assert.Equal("https://s.test/sub/T", Sub.NormalizeLink("openvpn://import-profile///s.test/sub/T"));
            Assert.Equal("http://s.test/sub/T", Sub.NormalizeLink("ovpnklient:import?url=http%3A%2F%2Fs.test%2Fsub%2FT&name=A+B"));
            Assert.Equal("https://s.test/sub/T", Sub.NormalizeLink("Link: https://s.test/sub/T."));
        }

        [Fact]
        public void SanitizeCommentsOutScriptsButKeepsInlineBlocks()
        {
            string s = Engine.Sanitize("client\r\n--up /bin/evil\r\nscript-security 2\r\n<ca>\r\nup here\r\n</ca>\r\nremote h 1\r\n");
            Assert.Contains("# [OVPN Client] --up /bin/evil\n", s);
            Assert.Contains("# [OVPN Client] script-security 2\n", s);
            Assert.Contains("<ca>\nup here\n</ca>\n", s);
            Assert.Contains("\nremote h 1\n", s);
        }

        [Fact]
        public void ParseFindsFirstRemoteAndAuthOutsideBlocks()
        {
            OvpnInfo i = OvpnInfo.Parse("<key>\nremote k.test\nauth-user-pass\n</key>\n<connection>\nremote c.test 443\n</connection>\nremote r.test\n");
            Assert.Equal("c.test", i.Host);
            Assert.False(i.NeedsAuth);
            i = OvpnInfo.Parse("client\n--auth-user-pass\n");
            Assert.Equal("?", i.Host);
            Assert.True(i.NeedsAuth);
            Assert.Equal("fallback", Sub.DefaultName("client\n", "fallback"));
        }

        [Fact]
        public void XorRelayRewritesRemotesToLocalEndpoints()
        {
            string cfg = "client\nproto tcp\nscramble obfuscate k3y\nremote 127.0.0.1 1194 udp\nremote 127.0.0.1 443\n<ca>\nscramble no\n</ca>\n";
            using (XorRelay x = XorRelay.Create(cfg, l => { }))
            {
                Assert.Equal(Scrambler.Obfuscate, x.Scrambler.Method);
                Assert.Equal(2, x.Endpoints.Count);
                Assert.Contains("remote 127.0.0.1 " + x.Endpoints[0].LocalPort + " udp\n", x.Config);
                Assert.Contains("remote 127.0.0.1 " + x.Endpoints[1].LocalPort + " tcp\n", x.Config);
                Assert.True(x.Endpoints[1].Tcp);
                Assert.Contains("# [OVPN Client] scramble obfuscate k3y\n", x.Config);
                Assert.Contains("<ca>\nscramble no\n</ca>\n", x.Config);
            }
            Assert.Throws<Exception>(() => XorRelay.Create("remote h 1\n", l => { }));
        }

        [Theory]
        [InlineData("scramble xormask ab")]
        [InlineData("scramble xorptrpos")]
        [InlineData("scramble reverse")]
        [InlineData("scramble obfuscate key")]
        public void ScramblerDecodeUndoesEncode(string line)
        {
            Scrambler s = Scrambler.FromTokens(line.Split(' '));
            byte[] data = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
            byte[] enc = s.Encode(data, 0, data.Length);
            Assert.NotEqual(data, enc);
            Assert.Equal(data, s.Decode(enc, 0, enc.Length));
        }

        [Fact]
        public void NewerComparesVersionsByParts()
        {
            Assert.True(Updater.Newer("1.10", "1.9.9"));
            Assert.True(Updater.Newer("v1.3.8-beta", "1.3.7"));
            Assert.False(Updater.Newer("1.3", "1.3.0"));
            Assert.False(Updater.Newer("x.1", "1.0"));
        }
    }
}
