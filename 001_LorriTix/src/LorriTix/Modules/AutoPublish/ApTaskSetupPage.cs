/*
 * Builds the settings page for the scheduled task. It lists the profiles marked to run in tasks as
 * check boxes and holds the "only changed" flag, the target folder, and a button that opens the
 * full AutoPublish settings. Fill loads the stored choices into the controls, and the
 * SelectedProfiles, OnlyChanged and ScheduledFolder properties read them back. A selection with
 * every profile checked is stored as an empty list, and Fill turns an empty list back into all
 * profiles checked. After settings are edited and saved, the list is rebuilt while the current
 * choices are kept.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EPDM.Interop.epdm;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.UI;

namespace LorriTix.Modules.AutoPublish
{
    /// <summary>
    /// Zamanlanmış görevin kurulum sayfası: hangi profil(ler) çalışsın, yalnız değişenleri
    /// işle, hedef klasör ve ayarları açan bir düğme.
    /// </summary>
    internal sealed class ApTaskSetupPage : UserControl
    {
        private readonly IEdmVault5 _vault;
        private readonly ISettingsBackend _backend;

        /// <summary>
        /// Passes a null vault and backend, so the settings button does nothing on this page.
        /// </summary>
        public ApTaskSetupPage() : this(null, null) { }

        public ApTaskSetupPage(IEdmVault5 vault, ISettingsBackend backend)
        {
            _vault = vault;
            _backend = backend;
            SetupUi();
        }

        /// <summary>
        /// Field initialisers run before the constructor body, so these controls already exist when
        /// SetupUi places them.
        /// </summary>
        private readonly CheckedListBox _profiles = new CheckedListBox { CheckOnClick = true, IntegralHeight = false };
        private readonly CheckBox _onlyChanged = new CheckBox { AutoSize = true };
        private readonly TextBox _folder = new TextBox();

        /// <summary>Sayfayı bilinen değerlerle doldurur; seçim boşsa tüm profiller işaretlenir.</summary>
        public void Fill(ApSettings settings, string selected, bool onlyChanged, string folder)
        {
            // An empty selection checks every listed profile, which is how "all profiles"
            // round-trips through SelectedProfiles.
            var chosen = ApTask.Split(selected);
            _profiles.Items.Clear();
            // Only profiles with RunInTask appear, so a stored name whose profile is not marked
            // for tasks is dropped from the page.
            foreach (var p in settings.Profiles.Where(p => p.RunInTask))
                _profiles.Items.Add(p.Name, chosen.Count == 0 || chosen.Any(x => string.Equals(x, p.Name, StringComparison.OrdinalIgnoreCase)));

            _onlyChanged.Checked = onlyChanged;
            _folder.Text = folder ?? "";
        }

        /// <summary>
        /// İşaretli profiller. Tümü işaretliyse boş liste döner (= hepsi), böylece sonradan
        /// eklenen profiller de göreve katılır.
        /// </summary>
        public List<string> SelectedProfiles
        {
            get
            {
                var all = _profiles.Items.Count;
                var chosen = _profiles.CheckedItems.Cast<object>().Select(o => o.ToString()).ToList();
                // Example: with 3 of 3 boxes checked the result is empty, meaning all; with 2 of 3
                // it lists those 2 names. An empty list box also yields an empty list.
                return chosen.Count == all ? new List<string>() : chosen;
            }
        }

        public bool OnlyChanged { get { return _onlyChanged.Checked; } }

        /// <summary>
        /// The folder text is trimmed, so surrounding spaces are not stored.
        /// </summary>
        public string ScheduledFolder { get { return _folder.Text.Trim(); } }

        private void SetupUi()
        {
            Size = new Size(520, 400);
            Font = new Font("Segoe UI", 9f);

            var title = new Label
            {
                Text = "AutoPublish",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(10, 10),
            };
            var help = new Label
            {
                Text = L.T("AP.Task.PageHelp"),
                AutoSize = false,
                Location = new Point(10, 38),
                Size = new Size(495, 48),
            };

            var lbl = new Label { Text = L.T("AP.Task.Profiles"), AutoSize = true, Location = new Point(10, 92) };
            _profiles.Location = new Point(10, 112);
            _profiles.Size = new Size(495, 150);
            // The list box and folder box are anchored left and right so they widen with the page;
            // the other controls keep fixed positions.
            _profiles.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            _onlyChanged.Text = L.T("AP.Task.OnlyChanged");
            _onlyChanged.Location = new Point(10, 270);

            var lblFolder = new Label { Text = L.T("AP.Task.Folder"), AutoSize = true, Location = new Point(10, 298) };
            _folder.Location = new Point(10, 318);
            _folder.Size = new Size(495, 23);
            _folder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            var open = new Button { Text = L.T("AP.Task.OpenSettings"), AutoSize = true, Location = new Point(10, 352) };
            open.Click += (s, e) => OpenSettings();

            Controls.AddRange(new Control[] { title, help, lbl, _profiles, _onlyChanged, lblFolder, _folder, open });
        }

        private void OpenSettings()
        {
            if (_vault == null || _backend == null)
                return; // sihirbaz önizleme (vault yok)

            Msg.Guard(() =>
            {
                // Settings are reloaded from the backend instead of reusing the page's copy, so
                // the dialog edits the current stored values.
                var s = SettingsStore.Load<ApSettings>(_backend, "AutoPublish").Normalize();
                var win = new ApSettingsWindow(s, _vault);
                // Only a true dialog result saves; cancelling leaves both the stored settings and
                // the page unchanged.
                if (win.ShowDialogOwned(Handle) == true)
                {
                    // The current selection, flag and folder are read as Fill's arguments before
                    // Fill clears the list. So if every profile was checked, the empty selection
                    // makes newly added profiles checked as well.
                    SettingsStore.Save(_backend, "AutoPublish", win.Result);
                    // Yeni profiller/ayarlar liste kutusuna hemen yansısın.
                    Fill(win.Result, string.Join(";", SelectedProfiles), OnlyChanged, ScheduledFolder);
                }
            });
        }
    }
}
