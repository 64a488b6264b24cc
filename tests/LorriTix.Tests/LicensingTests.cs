using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sofa.Core.Licensing;
using Sofa.Core.UI;
using Xunit;

namespace LorriTix.Tests
{
    public class LicensingTests
    {
        private sealed class Store : ILicenseStorage, ITrialStorage
        {
            public string License;
            public readonly Dictionary<string, string> Trial = new Dictionary<string, string>();
            public int Saves;
            public string Load() { return License; }
            public void Save(string licenseFile) { Saves++; License = licenseFile; }
            public void Delete() { License = null; }
            public string Read(string name) { return Trial.TryGetValue(name, out var v) ? v : null; }
            public void Write(string name, string value) { Trial[name] = value; }
        }

        private static readonly string[] Products = { "PROJECTHUB", "SERIALFORGE", "AUTOPUBLISH", "VAULTTOOLS" };

        private static LicenseManager Manager(Store store)
        {
            var m = new LicenseManager("LORRITIX", "vault", store, store, () => MachineIdentity.VaultBindingId("Main"), "1.0.0");
            m.Evaluate();
            return m;
        }

        /// <summary>A licence text of the right form for vault "Main", with a signature the maker did not make.</summary>
        private static string HandMade(bool trial = false)
        {
            string payload = "{\"Family\":\"LORRITIX\",\"Scope\":\"vault\",\"Binding\":\"" + MachineIdentity.VaultBindingId("Main")
                             + "\",\"Customer\":\"ACME\",\"Products\":[\"PROJECTHUB\",\"SERIALFORGE\",\"AUTOPUBLISH\",\"VAULTTOOLS\"],"
                             + "\"Expires\":\"2099-12-31\",\"Trial\":" + (trial ? "true" : "false") + "}";
            var sig = new byte[256];
            new Random(7).NextBytes(sig);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "." + Convert.ToBase64String(sig);
        }

        [Fact]
        public void NothingStoredEnablesNoProduct()
        {
            var store = new Store();
            var m = Manager(store);
            Assert.Equal(LicenseState.NotLicensed, m.State);
            Assert.Null(m.Info);
            foreach (var p in Products) Assert.False(m.IsEnabled(p));
            Assert.Empty(store.Trial);
            // The gate refuses (and only tells the user).
            Assert.False(LicenseGate.Require(m, "VAULTTOOLS"));
        }

        [Fact]
        public void HandMadeLicenceOrTrialIsRefused()
        {
            var stored = new Store { License = HandMade() };
            var m = Manager(stored);
            Assert.Equal(LicenseState.Invalid, m.State);
            Assert.Null(m.Info);
            foreach (var p in Products) Assert.False(m.IsEnabled(p));

            var trial = new Store();
            trial.Trial[LicenseManager.TrialName] = HandMade(trial: true);
            Assert.Equal(LicenseState.Invalid, Manager(trial).State);

            var fresh = new Store();
            var m2 = Manager(fresh);
            Assert.False(m2.Install(HandMade()));
            Assert.False(m2.Install("not a licence"));
            Assert.Equal(0, fresh.Saves);
            Assert.Equal(LicenseState.NotLicensed, m2.State);
        }

        [Fact]
        public void RemoveDeletesTheStoredText()
        {
            var store = new Store { License = HandMade() };
            var m = Manager(store);
            m.Remove();
            Assert.Null(store.License);
            Assert.Equal(LicenseState.NotLicensed, m.State);
        }

        [Fact]
        public void JobContextWithoutWindowCollectsResultsCancelsAndRollsBack()
        {
            var job = new JobContext { Total = 2 };
            job.Ok("a", "done");
            job.Error("b", new InvalidOperationException("broke"));
            job.Step("b");
            job.Check();
            job.Cancel();
            Assert.Throws<OperationCanceledException>(() => job.Check());
            Assert.Equal(1, job.Done);
            Assert.Equal(new[] { ResultStatus.Ok, ResultStatus.Error, }, job.Results.Select(i => i.Status).ToArray());
            Assert.Equal("broke", job.Results[1].Message);

            // A failing job does not throw; with undoAll its undo steps run, the last first.
            var undone = new List<int>();
            var failed = new JobContext();
            Assert.False(failed.Execute(j => { j.OnUndo(() => undone.Add(1)); j.OnUndo(() => undone.Add(2)); throw new InvalidOperationException("x"); }, true));
            Assert.Equal(new[] { 2, 1 }, undone);
            Assert.Contains(failed.Results, i => i.Status == ResultStatus.Error && i.Message == "x");
            var kept = new JobContext();
            Assert.False(kept.Execute(j => { j.OnUndo(() => undone.Add(3)); j.Cancel(); j.Check(); }, false));
            Assert.True(kept.IsCancelled);
            Assert.Equal(2, undone.Count);
        }
    }
}
