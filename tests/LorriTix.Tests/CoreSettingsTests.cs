/*
 * Round-trips a small settings class through FolderSettingsBackend and SettingsStore, and through
 * Export and Import to a single file, in a temporary folder deleted afterwards even when an
 * assertion fails.
 */
using System.Collections.Generic;
using System.IO;
using Sofa.Core.Settings;
using Xunit;

namespace LorriTix.Tests
{
    /// <summary>Settings kept as JSON per name, as the modules load and save them.</summary>
    public class CoreSettingsTests
    {
        public sealed class Prefs
        {
            public bool AutoScan { get; set; } = true;
            public List<string> Fallbacks { get; set; } = new List<string> { "@", "" };
        }

        [Fact]
        public void Folder_backend_round_trip_and_missing_entry()
        {
            string dir = Path.Combine(Path.GetTempPath(), "core-settings-" + Path.GetRandomFileName());
            var backend = new FolderSettingsBackend(dir);
            try
            {
                // Loading a name that has no saved entry gives an object with its constructor
                // defaults, so AutoScan is true.
                var fresh = SettingsStore.Load<Prefs>(backend, "Dashboard");
                Assert.True(fresh.AutoScan);

                SettingsStore.Save(backend, "Dashboard", new Prefs { AutoScan = false, Fallbacks = new List<string> { "Default" } });
                // The folder backend writes one file per name, named as the name plus .json.
                Assert.True(File.Exists(Path.Combine(dir, "Dashboard.json")));
                var back = SettingsStore.Load<Prefs>(backend, "Dashboard");
                Assert.False(back.AutoScan);
                // Saved lists replace the defaults a constructor fills in.
                Assert.Equal(new[] { "Default" }, back.Fallbacks);

                string profile = Path.Combine(dir, "profile.json");
                SettingsStore.Export(new Prefs(), profile);
                // Export then Import of a fresh Prefs keeps the default list, empty string entry
                // included.
                Assert.Equal(new[] { "@", "" }, SettingsStore.Import<Prefs>(profile).Fallbacks);
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }
    }
}
