/*
 * Reads the PDM+ licence for a vault, evaluates it, and returns the licence state, whether the
 * ProjectHub product is enabled, whether the vault holds no licence and no ProjectHub settings,
 * and a localized message for the state.
 */
using EPDM.Interop.epdm;
using LorriTix.Host;
using Sofa.Core.Licensing;
using Sofa.Core.Localization;
using Sofa.Pdm;

namespace Sofa.ProjectHub
{
    /// <summary>Bağımsız uygulamanın lisans sonucu.</summary>
    internal sealed class PhLicenseStatus
    {
        public LicenseState State { get; set; }
        public bool Enabled { get; set; }
        /// <summary>PDM+ has left nothing in this vault: no licence and no ProjectHub settings.</summary>
        public bool NotInstalled { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// PDM+ lisansını eklentinin okuduğu yerden, eklentinin depolarıyla okur (VaultStores).
    /// </summary>
    internal static class PhLicense
    {
        public const string ProductCode = "PROJECTHUB";

        public static PhLicenseStatus Check(IEdmVault5 vault, string version)
        {
            // The vault name is read once here, so the binding-id lambda uses this string instead
            // of calling back into the vault.
            var name = vault.Name;
            var store = new VaultLicenseStorage(vault);
            var m = new LicenseManager("LORRITIX", "vault", store, new VaultTrialStorage(vault),
                () => MachineIdentity.VaultBindingId(name), version);
            m.Evaluate();
            // NotInstalled is true only when both the stored licence text and the settings entry
            // are empty; a stored licence without settings gives false.
            return new PhLicenseStatus
            {
                State = m.State,
                Enabled = m.IsEnabled(ProductCode),
                NotInstalled = string.IsNullOrEmpty(store.Load())
                               && string.IsNullOrEmpty(new VaultSettingsBackend(vault).Read(PhSettings.StoreName)),
                Message = L.T("License.State." + m.State)
            };
        }
    }
}
