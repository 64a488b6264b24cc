/*
 * Scans a folder for files and subfolders, pulls numbers out of their names using a chosen
 * numbered scheme and an optional regex, and lists them in a read-only table. It then writes the
 * matched numbers into the counter store. Scan runs the service scan inside a job and parses the
 * results through SfSeeder. It fills _items in sorted order and remembers the scheme in
 * _parsedScheme. Apply uses that remembered scheme rather than the current combo selection, so a
 * Scan must succeed first. Both Scan and Apply end with ShowSummary, which compares each scope's
 * scanned maximum with the store's current maximum.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>"Sayıları doldur" — mevcut dosya ve klasörlerdeki sayılardan sayaçları başlatır
    /// ve kayıt defterini günceller.</summary>
    internal sealed class SfSeedWindow : SofaWindow
    {
        private readonly SfSettings _s;
        /// <summary>
        /// May be null; Scan and Apply then only show an info message and do nothing else.
        /// </summary>
        private readonly ISfAdminServices _svc;
        private readonly ComboBox _scheme;
        private readonly TextBox _folder;
        private readonly TextBox _regex;
        private readonly CheckBox _folders, _files, _recursive;
        private readonly TextBlock _summary;
        private readonly ObservableCollection<SfSeedItem> _items = new ObservableCollection<SfSeedItem>();
        /// <summary>
        /// Stays null until a Scan gets through parsing, which makes Apply refuse to run.
        /// </summary>
        private SfScheme _parsedScheme;

        public SfSeedWindow(SfSettings settings, ISfAdminServices services, string startFolder)
        {
            SerialForgeModule.RegisterTexts();
            _s = SfDefaults.Normalize(settings, L.IsTurkish);
            _svc = services;
            Title = "SerialForge — " + L.T("SF.Cmd.Seed");
            Width = 1000; Height = 640; MinWidth = 720; MinHeight = 420;
            ResizeMode = System.Windows.ResizeMode.CanResizeWithGrip;

            // Only store-backed schemes whose pattern contains a counter are offered. If none
            // qualify, SelectedIndex is -1 and Scan warns that no scheme is picked.
            var numbered = _s.Schemes.Where(x => x.Source == SfCounterSource.Store && SafeHasCounter(x)).ToList();
            _scheme = new ComboBox { ItemsSource = numbered, DisplayMemberPath = "Name", MinWidth = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, SelectedIndex = numbered.Count > 0 ? 0 : -1 };
            _folder = new TextBox { Text = startFolder ?? "" };
            var pick = new Button { Content = L.T("Common.Browse"), Margin = new Thickness(6, 0, 0, 0) };
            // A null result from the folder picker leaves the current path text unchanged.
            pick.Click += (s, e) => { var f = FormDialog.PickFolder(_folder.Text); if (f != null) _folder.Text = f; };
            var folderRow = new DockPanel();
            DockPanel.SetDock(pick, Dock.Right); folderRow.Children.Add(pick); folderRow.Children.Add(_folder);

            _folders = new CheckBox { Content = L.T("SF.Seed.Folders"), IsChecked = true, Margin = new Thickness(0, 0, 16, 0) };
            _files = new CheckBox { Content = L.T("SF.Seed.Files"), IsChecked = true, Margin = new Thickness(0, 0, 16, 0) };
            _recursive = new CheckBox { Content = L.T("SF.Seed.Recursive"), IsChecked = true };
            _regex = new TextBox();

            var top = new StackPanel { Margin = new Thickness(16, 12, 16, 0) };
            top.Children.Add(new TextBlock { Text = L.T("SF.Cmd.Seed"), Style = (Style)Theme["Title"] });
            top.Children.Add(SfUi.Help(L.T("SF.Seed.Help")));
            top.Children.Add(SfUi.Form(new[]
            {
                (L.T("SF.Scheme"), (UIElement)_scheme),
                (L.T("Common.Folder"), (UIElement)folderRow),
                (L.T("SF.Seed.Scan"), (UIElement)SfUi.Row(_folders, _files, _recursive)),
                (L.T("SF.Seed.Regex"), (UIElement)_regex)
            }));
            top.Children.Add(SfUi.Help(L.T("SF.Seed.RegexHelp")));
            top.Children.Add(SfUi.Row(SfUi.Btn(L.T("SF.Seed.Preview"), Scan, true), SfUi.Btn(L.T("SF.Seed.Apply"), Apply, false)));
            _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6), Foreground = (Brush)Theme["TextMuted"] };
            top.Children.Add(_summary);

            var grid = SfUi.Table(_items, false);
            grid.IsReadOnly = true;
            grid.Columns.Add(SfUi.TextColumn(L.T("Common.Name"), "Name", 220));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Seed.Number"), "Number", 80));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Scope"), "Scope", 180));
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("SF.Seed.Matched"), Binding = new Binding("Matched"), Width = 70 });
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("SF.Seed.Registered"), Binding = new Binding("Registered"), Width = 80 });
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Pv.Detail"), "Note", 160));
            grid.Columns.Add(SfUi.TextColumn(L.T("Common.Path"), "Path", 320));
            grid.Margin = new Thickness(16, 0, 16, 0);

            var close = new Button { Content = L.T("Common.Close"), IsCancel = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(16, 8, 16, 14) };
            var root = new DockPanel();
            DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(close, Dock.Bottom);
            root.Children.Add(top); root.Children.Add(close); root.Children.Add(grid);
            Content = root;
        }

        /// <summary>
        /// A pattern that throws while parsing counts as having no counter, so one broken scheme
        /// cannot stop the window from opening.
        /// </summary>
        private static bool SafeHasCounter(SfScheme s)
        {
            try { return SfTemplate.Parse(s.Pattern).HasCounter; } catch { return false; }
        }

        private void Scan()
        {
            // Checks run in order (services, scheme, folder, regex), and the first failure shows
            // its message and returns.
            if (_svc == null) { Msg.Info(L.T("SF.NeedVault")); return; }
            var scheme = _scheme.SelectedItem as SfScheme;
            if (scheme == null) { Msg.Warn(L.T("SF.Seed.PickScheme")); return; }
            if (string.IsNullOrWhiteSpace(_folder.Text)) { Msg.Warn(L.T("SF.Seed.PickFolder")); return; }
            var bad = SfRegex.Validate(_regex.Text);
            if (bad != null) { Msg.Warn(bad); return; }

            // Stays null if the job body never completes its assignment, and the check after Run
            // then leaves the table untouched.
            List<(string, string, SfContext)> found = null;
            // Checkbox states and the trimmed path are read into locals before the job, so the job
            // body reads no controls.
            bool folders = _folders.IsChecked == true, files = _files.IsChecked == true, rec = _recursive.IsChecked == true;
            var path = _folder.Text.Trim();
            JobRunner.Run(L.T("SF.Seed.Scanning"), job =>
            {
                found = _svc.Scan(_s, path, folders, files, rec, job);
                job.Info(L.F("SF.Seed.Found", found.Count));
            }, true);
            if (found == null) return;

            var parsed = SfSeeder.Parse(scheme, _regex.Text, found, _s.FolderPatterns);
            // Each item that has a note gets it replaced by the text SfCommands.Describe returns
            // for it.
            foreach (var it in parsed.Where(i => i.Note != null)) it.Note = SfCommands.Describe(it.Note);
            _items.Clear();
            // Matched rows come first, then rows sort by scope and then by number. For example,
            // (false,A,3), (true,B,1), (true,A,5) become (true,A,5), (true,B,1), (false,A,3).
            foreach (var it in parsed.OrderByDescending(i => i.Matched).ThenBy(i => i.Scope).ThenBy(i => i.Number)) _items.Add(it);
            // The scheme is recorded only now, so Apply always pairs these items with the scheme
            // that parsed them.
            _parsedScheme = scheme;
            ShowSummary(scheme);
        }

        private void ShowSummary(SfScheme scheme)
        {
            var sb = new StringBuilder();
            var scopes = SfSeeder.Summary(_items);
            sb.Append(L.F("SF.Seed.SummaryHead", _items.Count, _items.Count(i => i.Matched), scopes.Count));
            ISfCounterStore store = null;
            // A failure to create the store is appended to the summary. The store stays null and
            // every scope's last value then shows as "—".
            try { store = _svc?.CreateStore(_s); } catch (Exception e) { sb.Append("  " + e.GetBaseException().Message); }
            // Only the first 30 scopes are listed, and an ellipsis line follows when there are
            // more.
            foreach (var (scope, cnt, maxN) in scopes.Take(30))
            {
                long? last = null;
                // An error reading one scope's maximum is ignored, so that scope shows "—" and the
                // rest still print.
                try { last = store?.Max(scheme.EffectiveCounter, scope); } catch { }
                // An empty scope string is shown with the global-scope label.
                sb.Append("\n  " + (scope.Length == 0 ? L.T("SF.GlobalScope") : scope) + ": " +
                    L.F("SF.Seed.ScopeLine", cnt, maxN, last?.ToString() ?? "—"));
            }
            if (scopes.Count > 30) sb.Append("\n  …");
            _summary.Text = sb.ToString();
        }

        private void Apply()
        {
            if (_svc == null) { Msg.Info(L.T("SF.NeedVault")); return; }
            // Apply needs both a prior Scan and at least one matched item.
            if (_parsedScheme == null || !_items.Any(i => i.Matched)) { Msg.Info(L.T("SF.Seed.NothingToApply")); return; }
            if (!Msg.Confirm(L.F("SF.Seed.Confirm", _items.Count(i => i.Matched), _parsedScheme.EffectiveCounter))) return;

            var store = _svc.CreateStore(_s);
            int added = 0;
            // The job works on a separate list holding the same item objects, not on the grid's
            // bound collection.
            var items = _items.ToList();
            JobRunner.Run(L.T("SF.Seed.Applying"), job =>
            {
                store.EnsureReady();
                // Stores that cannot register numbers stop the job here, before any item is
                // processed.
                if (!store.CanRegister) throw new InvalidOperationException(L.T("SF.Seed.NotSupported"));
                // Progress total counts only matched items.
                job.Total = items.Count(i => i.Matched);
                // The per-item callback calls job.Check and then advances progress under the
                // item's name.
                added = SfSeeder.Apply(store, _parsedScheme, items, _svc.User, it => { job.Check(); job.Step(it.Name); });
                job.Ok(_parsedScheme.EffectiveCounter, L.F("SF.Seed.Added", added));
            }, false);
            // Re-adding the same items makes the read-only grid show any values Apply set on them,
            // and the summary is rebuilt against the store afterwards.
            _items.Clear(); foreach (var i in items) _items.Add(i);
            ShowSummary(_parsedScheme);
        }
    }
}
