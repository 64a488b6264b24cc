/*
 * Adapters that keep the license file, trial values and JSON settings as entries in two named
 * vault dictionaries, through PdmVault.DictGet and DictSet. Each one holds only the vault
 * reference and caches nothing. License and trial data share LicenseDict, and trial keys are
 * prefixed so they stay apart from the license entry.
 */
using EPDM.Interop.epdm;
using Sofa.Core.Licensing;
using Sofa.Core.Settings;
using Sofa.Pdm;

namespace LorriTix.Host
{
    /// <summary>Lisans dosyası kasa sözlüğünde tutulur.</summary>
    internal sealed class VaultLicenseStorage : ILicenseStorage
    {
        private readonly IEdmVault5 _v;
        public VaultLicenseStorage(IEdmVault5 v) { _v = v; }

        public string Load() { return PdmVault.DictGet(_v, VaultStore.LicenseDict, "license"); }
        public void Save(string licenseFile) { PdmVault.DictSet(_v, VaultStore.LicenseDict, "license", licenseFile); }
        /// <summary>
        /// Delete writes null under the same "license" key instead of calling a separate removal.
        /// </summary>
        public void Delete() { PdmVault.DictSet(_v, VaultStore.LicenseDict, "license", null); }
    }

    internal sealed class VaultTrialStorage : ITrialStorage
    {
        private readonly IEdmVault5 _v;
        public VaultTrialStorage(IEdmVault5 v) { _v = v; }
        /// <summary>
        /// The "trial." prefix, e.g. "trial.start" for the name "start", keeps these keys apart
        /// from "license" in the same dictionary.
        /// </summary>
        public string Read(string name) { return PdmVault.DictGet(_v, VaultStore.LicenseDict, "trial." + name); }
        public void Write(string name, string value) { PdmVault.DictSet(_v, VaultStore.LicenseDict, "trial." + name, value); }
    }

    internal sealed class VaultSettingsBackend : ISettingsBackend
    {
        private readonly IEdmVault5 _v;
        public VaultSettingsBackend(IEdmVault5 v) { _v = v; }
        /// <summary>
        /// Names the backend with the vault name.
        /// </summary>
        public string Describe() { return "vault:" + _v.Name; }
        public string Read(string name) { return PdmVault.DictGet(_v, VaultStore.SettingsDict, name); }
        public void Write(string name, string json) { PdmVault.DictSet(_v, VaultStore.SettingsDict, name, json); }
    }

    internal static class VaultStore
    {
        public const string LicenseDict = "SofaLorriTix";
        /// <summary>
        /// Settings live in their own dictionary, apart from the license and trial entries.
        /// </summary>
        public const string SettingsDict = "SofaLorriTix.Settings";
    }
}
