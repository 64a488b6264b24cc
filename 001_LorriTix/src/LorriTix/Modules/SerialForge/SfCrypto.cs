/*
 * Turns a string into an "sf1:"-prefixed Base64 blob and back again. Keys derives 64 bytes with
 * PBKDF2-SHA256 from a fixed constant, the normalised vault name, the passphrase and a random
 * 16-byte salt. It splits them into an AES-256 key and an HMAC-SHA256 key. Encrypt uses CBC with a
 * fresh IV and appends an HMAC over salt, IV and ciphertext. Decrypt derives the keys again from
 * the stored salt and checks the HMAC before it decrypts, so a wrong vault name or passphrase
 * raises CryptographicException instead of returning garbage.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>
    /// Vault-bound secret scheme for the SQL connection string. Stored value
    /// format is "sf1:" + Base64(salt16 | iv16 | cipher | hmac32).
    /// </summary>
    internal static class SfCrypto
    {
        private const string Prefix = "sf1:";
        private const string ProductConstant = "<PRODUCT_KEY_CONSTANT>";
        private const int Iterations = 20000;

        /// <summary>
        /// Checks only the prefix, not whether the rest is valid Base64.
        /// </summary>
        public static bool IsEncrypted(string s) { return s != null && s.StartsWith(Prefix, StringComparison.Ordinal); }

        public static string Encrypt(string plain, string vaultName, string passphrase = null)
        {
            // Null or empty input gives "", and Decrypt maps "" back to "".
            if (string.IsNullOrEmpty(plain)) return "";
            // A new salt and IV on each call means the same plaintext encrypts differently every
            // time.
            byte[] salt = Random(16);
            byte[] enc, mac;
            Keys(vaultName, passphrase, salt, out enc, out mac);
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                aes.Key = enc; aes.GenerateIV();
                byte[] cipher;
                using (ICryptoTransform t = aes.CreateEncryptor())
                {
                    byte[] data = Encoding.UTF8.GetBytes(plain);
                    cipher = t.TransformFinalBlock(data, 0, data.Length);
                }
                // Layout is salt(16) | IV(16) | ciphertext; the MAC covers all of it.
                var body = salt.Concat(aes.IV).Concat(cipher).ToArray();
                using (var h = new HMACSHA256(mac))
                    return Prefix + Convert.ToBase64String(body.Concat(h.ComputeHash(body)).ToArray());
            }
        }

        public static string Decrypt(string enc, string vaultName, string passphrase = null)
        {
            if (string.IsNullOrEmpty(enc)) return "";
            if (!IsEncrypted(enc)) throw new CryptographicException("Not a SerialForge secret");
            byte[] bin = Convert.FromBase64String(enc.Substring(Prefix.Length));
            // The minimum is 80 bytes: salt, IV, one 16-byte cipher block (PKCS7 always yields at
            // least one block) and the 32-byte MAC.
            if (bin.Length < 16 + 16 + 16 + 32) throw new CryptographicException("Secret too short");
            byte[] salt = bin.Take(16).ToArray();
            // Body keeps the salt and IV, so the MAC is checked over exactly the bytes Encrypt
            // hashed.
            byte[] body = bin.Take(bin.Length - 32).ToArray();
            byte[] hmac = bin.Skip(bin.Length - 32).ToArray();
            byte[] kEnc, kMac;
            Keys(vaultName, passphrase, salt, out kEnc, out kMac);
            using (var h = new HMACSHA256(kMac))
            {
                if (!FixedEquals(h.ComputeHash(body), hmac))
                    throw new CryptographicException("Secret key mismatch (vault name or passphrase differs)");
            }
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                aes.Key = kEnc; aes.IV = bin.Skip(16).Take(16).ToArray();
                using (ICryptoTransform t = aes.CreateDecryptor())
                {
                    // Skipping 32 bytes drops the salt and IV, leaving only the ciphertext.
                    byte[] cipher = body.Skip(32).ToArray();
                    return Encoding.UTF8.GetString(t.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
        }

        private static void Keys(string vaultName, string passphrase, byte[] salt, out byte[] enc, out byte[] mac)
        {
            // The vault name is trimmed and upper-cased, so " main " and "MAIN" give the same
            // keys. A null passphrase concatenates as empty, so null and "" match.
            string pw = ProductConstant + "|" + (vaultName ?? "").Trim().ToUpperInvariant() + "|" + passphrase;
            using (var k = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(pw), salt, Iterations, HashAlgorithmName.SHA256))
            {
                // The first 32 bytes become the AES key and the last 32 become the HMAC key.
                byte[] both = k.GetBytes(64);
                enc = both.Take(32).ToArray(); mac = both.Skip(32).ToArray();
            }
        }

        private static byte[] Random(int n)
        {
            byte[] b = new byte[n];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return b;
        }

        /// <summary>
        /// XORs every byte pair without stopping early, so the running time does not depend on
        /// where a mismatch occurs.
        /// </summary>
        private static bool FixedEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int d = 0;
            for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i];
            return d == 0;
        }
    }
}
