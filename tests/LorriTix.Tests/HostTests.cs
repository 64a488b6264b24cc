/*
 * Checks where the host keeps settings, licence text and trial values in a vault's dictionaries,
 * and how a fresh vault looks to the licence manager.
 */
using EPDM.Interop.epdm;
using LorriTix.Host;
using Sofa.Core.Catalog;
using Sofa.Core.Licensing;
using Sofa.Core.Settings;
using Sofa.Pdm;
using Xunit;

namespace LorriTix.Tests
{
    public class HostTests
    {
        [Fact]
        public void SettingsAndLicenceLiveInTheHostsVaultDictionaries()
        {
            var v = TestVault.Open();
            SettingsStore.Save(new VaultSettingsBackend(v), "Dashboard", new[] { 1, 2 });
            // Settings saved under a name land as JSON in SofaLorriTix.Settings under that name;
            // licence text and trial values go to SofaLorriTix, the trial key prefixed with trial.
            Assert.Equal("[1,2]", PdmVault.DictGet(v, "SofaLorriTix.Settings", "Dashboard"));
            new VaultLicenseStorage(v).Save("text");
            Assert.Equal("text", PdmVault.DictGet(v, "SofaLorriTix", "license"));
            new VaultTrialStorage(v).Write("start", "x");
            Assert.Equal("x", PdmVault.DictGet(v, "SofaLorriTix", "trial.start"));
        }

        [Fact]
        public void AFreshVaultEnablesNoProductStartsNoTrialAndKeepsOneManagerPerVaultName()
        {
            var v = TestVault.Open();
            var m = PdmHost.License(v);
            Assert.Equal(LicenseState.NotLicensed, m.State);
            foreach (var p in ProductCatalog.Instance.Products)
            {
                Assert.False(m.IsEnabled(p.Code));
                Assert.False(LicenseGate.Require(m, p.Code));
            }
            // Reading the licence state created no SofaLorriTix dictionary, so no trial value was
            // written.
            Assert.Null(v.GetDictionary("SofaLorriTix", false));

            // The same vault name in another case shares the manager; another vault has its own.
            var same = new EdmVault5();
            // LoginAuto with the lowercased name reaches the same vault, and PdmHost.License
            // returns the same manager, so its per-vault lookup ignores case.
            same.LoginAuto(v.Name.ToLowerInvariant(), 0);
            Assert.Same(m, PdmHost.License(same));
            Assert.NotSame(m, PdmHost.License(TestVault.Open()));
        }
    }
}
