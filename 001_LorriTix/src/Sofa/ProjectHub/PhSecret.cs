using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Sofa.Core.Logging;

namespace Sofa.ProjectHub
{
    /// <summary>
    /// SQL parolasının mühürlenmesi: kasa adı (ve isteğe bağlı parola cümlesi) ile türetilen
    /// anahtar, AES-256-CBC + HMAC-SHA256. Biçim: "ph1:" + Base64(salt16 | iv16 | şifreli | hmac32).
    /// </summary>
    internal static class PhSecret
    {
        private const string Prefix = "ph1:";
        private const string ProductConstant = "<PRODUCT_KEY_CONSTANT>";
        private const int Iterations = 20000;

        /// <summary>"" for an empty secret.</summary>
        public static string Protect(string plain, string vaultName, string passphrase)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            var salt = new byte[16];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(salt);
            byte[] enc, mac;
            Keys(vaultName, passphrase, salt, out enc, out mac);
            using (var aes = Aes.Create())
            {
                aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                aes.Key = enc; aes.GenerateIV();
                var data = Encoding.UTF8.GetBytes(plain);
                byte[] cipher;
                using (var t = aes.CreateEncryptor()) cipher = t.TransformFinalBlock(data, 0, data.Length);
                var body = salt.Concat(aes.IV).Concat(cipher).ToArray();
                using (var h = new HMACSHA256(mac)) return Prefix + Convert.ToBase64String(body.Concat(h.ComputeHash(body)).ToArray());
            }
        }

        /// <summary>"" for an empty secret; null when the vault name or passphrase does not open it.</summary>
        public static string Unprotect(string sealedValue, string vaultName, string passphrase)
        {
            if (string.IsNullOrEmpty(sealedValue)) return "";
            try
            {
                if (!sealedValue.StartsWith(Prefix, StringComparison.Ordinal)) return null;
                var bin = Convert.FromBase64String(sealedValue.Substring(Prefix.Length));
                if (bin.Length < 16 + 16 + 16 + 32) return null;
                var body = bin.Take(bin.Length - 32).ToArray();
                byte[] enc, mac;
                Keys(vaultName, passphrase, bin.Take(16).ToArray(), out enc, out mac);
                using (var h = new HMACSHA256(mac))
                {
                    var expected = h.ComputeHash(body);
                    int d = 0;
                    for (int i = 0; i < 32; i++) d |= expected[i] ^ bin[bin.Length - 32 + i];
                    if (d != 0) return null;
                }
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                    aes.Key = enc; aes.IV = bin.Skip(16).Take(16).ToArray();
                    var cipher = body.Skip(32).ToArray();
                    using (var t = aes.CreateDecryptor()) return Encoding.UTF8.GetString(t.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
            catch (FormatException) { return null; }
            catch (CryptographicException) { return null; }
        }

        private static void Keys(string vaultName, string passphrase, byte[] salt, out byte[] enc, out byte[] mac)
        {
            var pw = ProductConstant + "|PH|" + (vaultName ?? "").Trim().ToUpperInvariant() + "|" + passphrase;
            using (var k = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(pw), salt, Iterations, HashAlgorithmName.SHA256))
            {
                var both = k.GetBytes(64);
                enc = both.Take(32).ToArray();
                mac = both.Skip(32).ToArray();
            }
        }

        /// <summary>
        /// Parola cümlesi bu makinede, kasa başına önbellekte (makine kapsamlı DPAPI ile) tutulur.
        /// </summary>
        public static class MachineCache
        {
            private static string FileOf(string vaultName)
            {
                var safe = new string((vaultName ?? "").Trim().ToUpperInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sofa", "ProjectHub", safe + ".key");
            }

            /// <summary>Null when nothing is cached or the cache cannot be read.</summary>
            public static string Read(string vaultName)
            {
                try
                {
                    var path = FileOf(vaultName);
                    if (!File.Exists(path)) return null;
                    return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine));
                }
                catch (Exception ex) { Log.Warn("ProjectHub parola önbelleği okunamadı: " + ex.Message); return null; }
            }

            public static void Write(string vaultName, string passphrase)
            {
                try
                {
                    var path = FileOf(vaultName);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(passphrase ?? ""), null, DataProtectionScope.LocalMachine));
                }
                catch (Exception ex) { Log.Warn("ProjectHub parola önbelleği yazılamadı: " + ex.Message); }
            }
        }
    }
}
