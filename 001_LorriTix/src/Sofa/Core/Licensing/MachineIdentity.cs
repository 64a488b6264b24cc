using System;
using System.Security.Cryptography;
using System.Text;

namespace Sofa.Core.Licensing
{
    /// <summary>Ids a licence is bound to.</summary>
    public static class MachineIdentity
    {
        /// <summary>
        /// Binding id of a vault licence: derived from the vault name alone (case and surrounding spaces
        /// ignored), so every client machine of the vault shares it.
        /// </summary>
        public static string VaultBindingId(string vaultName)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("vault:" + (vaultName ?? "").Trim().ToUpperInvariant()));
                return "V-" + BitConverter.ToString(hash, 0, 10).Replace("-", "");
            }
        }
    }
}
