using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LorriTix.Modules.SerialForge;
using Sofa.Core.Logging;

namespace Sofa.ProjectHub
{
    /// <summary>
    /// SQL parolasının mühürlenmesi: SerialForge'un kasaya (ve isteğe bağlı parola cümlesine) bağlı sır
    /// biçimi (SfCrypto).
    /// </summary>
    internal static class PhSecret
    {
        /// <summary>"" for an empty secret.</summary>
        public static string Protect(string plain, string vaultName, string passphrase)
        {
            return SfCrypto.Encrypt(plain, vaultName, passphrase);
        }

        /// <summary>"" for an empty secret; null when the vault name or passphrase does not open it.</summary>
        public static string Unprotect(string sealedValue, string vaultName, string passphrase)
        {
            try { return SfCrypto.Decrypt(sealedValue, vaultName, passphrase); }
            catch (FormatException) { return null; }
            catch (CryptographicException) { return null; }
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
