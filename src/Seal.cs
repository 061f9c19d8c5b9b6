using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace OvpnKlient
{
    /// <summary>
    /// Opens a .ovpn profile that was encrypted into a single opaque file.
    /// Container: "OVPNC1:" + base64(payload), where payload = IV(16) + CIPHERTEXT + MAC(32).
    /// The key is fixed inside the app — obstruction + integrity, not unbreakable DRM.
    /// Integrity is guarded by HMAC over IV+ciphertext; the cipher is AES-CBC / PKCS7.
    /// </summary>
    public static class Seal
    {
        public const string Mark = "OVPNC1:";
        private const string Secret = "SEAL_SECRET_PLACEHOLDER";

        private static byte[] Sha256(byte[] b) { using (var s = SHA256.Create()) return s.ComputeHash(b); }
        // SHA256(secret), then SHA256 of that for the MAC key.
        private static byte[] EncKey() { return Sha256(Encoding.UTF8.GetBytes(Secret)); }
        /// <summary>
        /// The MAC key is derived from the encryption key, so the two keys differ but both come
        /// from the same secret.
        /// </summary>
        private static byte[] MacKey() { return Sha256(EncKey()); }

        /// <summary>
        /// A leading BOM and surrounding whitespace are ignored, so files saved by editors that add
        /// a BOM are still recognised.
        /// </summary>
        public static bool IsSealed(string s) { return s != null && s.TrimStart('\uFEFF').Trim().StartsWith(Mark, StringComparison.Ordinal); }

        /// <summary>
        /// Callers must check IsSealed first; the mark is skipped by length only, not verified. Bad
        /// base64, a short payload or a MAC mismatch all throw.
        /// </summary>
        public static string Open(string sealed_)
        {
            string b64 = sealed_.TrimStart('\uFEFF').Trim().Substring(Mark.Length).Trim();
            byte[] payload = Convert.FromBase64String(b64);
            // 64 bytes is the minimum of IV 16 plus MAC 32 plus one 16-byte cipher block; e.g. 80
            // bytes leaves 32 bytes of ciphertext.
            if (payload.Length < 64) throw new Exception("sealed too short");
            byte[] iv = payload.Take(16).ToArray();
            byte[] ct = payload.Skip(16).Take(payload.Length - 16 - 32).ToArray();
            byte[] mac = payload.Skip(payload.Length - 32).ToArray();
            // verify HMAC first
            using (var h = new HMACSHA256(MacKey()))
            {
                byte[] calc = h.ComputeHash(iv.Concat(ct).ToArray());
                // The MAC is checked before any decryption, so altered data is rejected without
                // going through CBC padding handling.
                if (!ReadOnlySpan32(calc, mac)) throw new Exception("bad mac");
            }
            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                aes.KeySize = 256;
                aes.Key = EncKey();
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var dec = aes.CreateDecryptor())
                {
                    byte[] plain = dec.TransformFinalBlock(ct, 0, ct.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static bool ReadOnlySpan32(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            // Every byte is compared, with no early exit, so the time taken does not show where
            // the first difference is.
            int diff = 0; for (int i = 0; i < a.Length && i < b.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
