using LorriTix.Modules.SerialForge;

namespace LorriTix.Modules.VaultTools
{
    /// <summary>
    /// Yönetici hesabının kasa adına bağlı korunması; SerialForge'un kasaya bağlı sır biçimini (SfCrypto) kullanır.
    /// </summary>
    internal static class VtCrypto
    {
        public static string Protect(string plain, string vaultName)
        {
            return SfCrypto.Encrypt(plain, vaultName);
        }

        /// <summary>Başka bir kasa adıyla ya da bozuk metinle false döner; hata fırlatmaz.</summary>
        public static bool TryUnprotect(string enc, string vaultName, out string plain)
        {
            try { plain = SfCrypto.Decrypt(enc, vaultName); return true; }
            catch { plain = null; return false; }
        }
    }
}
