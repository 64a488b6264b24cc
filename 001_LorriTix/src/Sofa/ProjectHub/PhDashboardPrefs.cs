using System;
using System.Collections.Generic;
using System.IO;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Core.Settings;
using Sofa.Core.UI;

namespace Sofa.ProjectHub
{
    /// <summary>
    /// Panonun makineye özgü tercihleri: otomatik tarama, işaretsiz biçimler ve yalnız
    /// sorunlu satırlar süzgeci. Kullanıcının dolaşan veri klasöründe tutulur.
    /// </summary>
    internal sealed class PhDashboardPrefs
    {
        /// <summary>
        /// Auto scan defaults to on when no saved preferences exist yet.
        /// </summary>
        public bool AutoScan { get; set; } = true;
        /// <summary>İşaretsiz bırakılan biçimler.</summary>
        public List<string> UncheckedFormats { get; set; } = new List<string>();
        public bool OnlyProblems { get; set; }

        /// <summary>
        /// A new backend is created on each access, always pointing at the ProjectHub folder under
        /// roaming data.
        /// </summary>
        private static ISettingsBackend Backend
            => new FolderSettingsBackend(Path.Combine(AppPaths.RoamingData, "ProjectHub"));

        public static PhDashboardPrefs Load()
        {
            return SettingsStore.Load<PhDashboardPrefs>(Backend, "Dashboard");
        }

        public void Save()
        {
            try
            {
                // A failed save is only logged, so losing preferences never interrupts the
                // dashboard.
                SettingsStore.Save(Backend, "Dashboard", this);
            }
            catch (Exception ex) { Log.Warn("Pano tercihleri kaydedilemedi: " + ex.Message); }
        }
    }
}
