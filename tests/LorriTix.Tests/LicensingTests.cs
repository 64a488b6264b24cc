/*
 * Builds licence texts in the expected two-part form, a base64 payload and a base64 signature
 * joined by a dot, with a signature from random bytes. Checks that LicenseManager refuses them,
 * whether found in the vault or passed to Install, and that Remove clears the stored text and the
 * state.
 */
using System;
using System.Linq;
using System.Text;
using LorriTix.Host;
using Sofa.Core.Catalog;
using Sofa.Core.Licensing;
using Sofa.Pdm;
using Xunit;

namespace LorriTix.Tests
{
    /// <summary>The licence rules on a stand-in vault: every text the maker did not sign is refused.</summary>
    public class LicensingTests
    {
        /// <summary>A licence text of the right form for the vault, with a signature the maker did not make.</summary>
        private static string HandMade(string vaultName, bool trial = false)
        {
            // Binding uses this vault's own binding ID, and the product list names four codes.
            string payload = "{\"Family\":\"LORRITIX\",\"Scope\":\"vault\",\"Binding\":\"" + MachineIdentity.VaultBindingId(vaultName)
                             + "\",\"Customer\":\"ACME\",\"Products\":[\"PROJECTHUB\",\"SERIALFORGE\",\"AUTOPUBLISH\",\"VAULTTOOLS\"],"
                             + "\"Expires\":\"2099-12-31\",\"Trial\":" + (trial ? "true" : "false") + "}";
            var sig = new byte[256];
            // A fixed seed gives the same 256 bytes on every run.
            new Random(7).NextBytes(sig);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "." + Convert.ToBase64String(sig);
        }

        [Fact]
        public void HandMadeLicenceOrTrialInTheVaultEnablesNoProduct()
        {
            foreach (string key in new[] { "license", "trial.license" })
            {
                var v = TestVault.Open();
                // The text stored under trial.license is marked as a trial.
                PdmVault.DictSet(v, "SofaLorriTix", key, HandMade(v.Name, key != "license"));
                var m = PdmHost.License(v);
                // Invalid, not NotLicensed: a text is present but refused, and Info stays null.
                Assert.Equal(LicenseState.Invalid, m.State);
                Assert.Null(m.Info);
                foreach (var p in ProductCatalog.Instance.Products) Assert.False(m.IsEnabled(p.Code));
            }
        }

        [Fact]
        public void InstallStoresNothingThatFailsAndRemoveDeletesTheLicence()
        {
            var v = TestVault.Open();
            // Built directly on the vault storages with the vault's binding, the same family and
            // scope as in the payload.
            var m = new LicenseManager("LORRITIX", "vault", new VaultLicenseStorage(v), new VaultTrialStorage(v),
                                       () => MachineIdentity.VaultBindingId(v.Name), "1.0.0");
            Assert.False(m.Install(HandMade(v.Name)));
            Assert.False(m.Install("not a licence"));
            // Neither failed install stored anything.
            Assert.Null(PdmVault.DictGet(v, "SofaLorriTix", "license"));

            PdmVault.DictSet(v, "SofaLorriTix", "license", HandMade(v.Name));
            // Evaluate rereads the text just written into the vault.
            m.Evaluate();
            Assert.Equal(LicenseState.Invalid, m.State);
            // Remove deletes the key and returns the manager to NotLicensed.
            m.Remove();
            Assert.Null(PdmVault.DictGet(v, "SofaLorriTix", "license"));
            Assert.Equal(LicenseState.NotLicensed, m.State);
        }
    }
}
