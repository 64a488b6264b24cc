using LorriTix.Host;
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
            Assert.Equal("[1,2]", PdmVault.DictGet(v, "SofaLorriTix.Settings", "Dashboard").Replace(" ", "").Replace("\n", "").Replace("\r", ""));

            var licence = new VaultLicenseStorage(v);
            licence.Save("text");
            Assert.Equal("text", PdmVault.DictGet(v, "SofaLorriTix", "license"));
            new VaultTrialStorage(v).Write("start", "x");
            Assert.Equal("x", PdmVault.DictGet(v, "SofaLorriTix", "trial.start"));
            licence.Delete();
            Assert.True(string.IsNullOrEmpty(new VaultLicenseStorage(TestVault.Open(v.RootFolderPath)).Load()));
        }

        [Fact]
        public void AVaultWithAHandMadeLicenceEnablesNoModule()
        {
            var v = TestVault.Open();
            PdmVault.DictSet(v, "SofaLorriTix", "license", "eyJDdXN0b21lciI6IlgifQ==.c2lnbmF0dXJl");
            var manager = PdmHost.License(v);
            Assert.NotEqual(LicenseState.Licensed, manager.State);
            foreach (var product in new[] { "PROJECTHUB", "SERIALFORGE", "AUTOPUBLISH", "VAULTTOOLS" })
                Assert.False(manager.IsEnabled(product));
            // One manager per vault name, kept for the process.
            Assert.Same(manager, PdmHost.License(v));
        }
    }
}
