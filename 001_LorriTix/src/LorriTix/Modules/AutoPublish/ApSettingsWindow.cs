/*
 * A WPF dialog for editing AutoPublish settings, with its whole interface built in code: a profile
 * list, tabs that edit the selected profile, and a tab for general options. The constructor works
 * on the object returned by Clone() (or on ApSettings.Starter() when there are no profiles), not
 * on the caller's argument. Each per-profile control binds by a relative path to
 * _editor.DataContext, which follows the list selection. Every data grid is registered in _grids
 * so that CommitGrids can push pending cell edits before the selection changes, before a stamp
 * test and inside Collect. Collect writes the edited list back, drops blank rows, rebinds the
 * editor and returns a clone, which Save, after a duplicate-name check, or Import stores in
 * Result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using EPDM.Interop.epdm;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.UI;
using Sofa.Core.Util;
using Sofa.Pdm;

namespace LorriTix.Modules.AutoPublish
{
    /// <summary>
    /// Setup UI. Profiles on the left, the selected profile edited on the right. Changes take effect
    /// only after Save.
    /// </summary>
    internal sealed class ApSettingsWindow : SofaWindow
    {
        /// <summary>
        /// Used to fill the workflow-state picker; may be null, in which case the picker stays
        /// empty.
        /// </summary>
        private readonly IEdmVault5 _vault;
        /// <summary>
        /// Not readonly because the constructor can replace it with the starter settings.
        /// </summary>
        private ApSettings _settings;
        /// <summary>
        /// Item source of the profile list; Collect turns it into a new list on _settings.Profiles.
        /// </summary>
        private readonly ObservableCollection<ApProfile> _profiles;

        /// <summary>Set on Save or import.</summary>
        public ApSettings Result { get; private set; }

        /// <summary>
        /// _list, _editor and _grids are declared further down, but field initializers run before
        /// this body, so ProfilesTab can use them here.
        /// </summary>
        public ApSettingsWindow(ApSettings settings, IEdmVault5 vault)
        {
            _vault = vault;
            // A null argument starts from a fresh ApSettings.
            _settings = (settings ?? new ApSettings()).Clone();
            // With no profiles, the whole settings object is replaced, including its General
            // section, so general values from such input are not kept.
            if (_settings.Profiles.Count == 0) _settings = ApSettings.Starter();
            // The list binds to this collection, not to _settings.Profiles; Collect copies it back, so
            // add, delete and reorder only reach the settings through Collect.
            _profiles = new ObservableCollection<ApProfile>(_settings.Profiles);

            Title = "AutoPublish — " + L.T("Common.Settings");
            Width = 1120; Height = 740; MinWidth = 860; MinHeight = 520;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            var tabs = new TabControl { Margin = new Thickness(16, 8, 16, 0) };
            tabs.Items.Add(new TabItem { Header = L.T("AP.Set.Profiles"), Content = ProfilesTab() });
            tabs.Items.Add(new TabItem { Header = L.T("AP.Set.General"), Content = GeneralTab() });

            // LastChildFill is off so that the last button added (Save) keeps its natural width
            // instead of stretching across the footer.
            var footer = new DockPanel { Margin = new Thickness(16, 10, 16, 14), LastChildFill = false };
            var exp = new Button { Content = L.T("Common.ExportProfile") };
            exp.Click += (s, e) =>
            {
                // Export writes the result of Collect, so it also trims names and drops blank rows
                // in the live editor; the window stays open afterwards.
                string f = FormDialog.PickSave("AutoPublish-profile.json", L.T("Common.ProfileFilter") + "|*.json");
                if (f != null) Msg.Guard(() => { SettingsStore.Export(Collect(), f); });
            };
            var imp = new Button { Content = L.T("Common.ImportProfile"), Margin = new Thickness(8, 0, 0, 0) };
            imp.Click += (s, e) =>
            {
                string f = FormDialog.PickOpen(null, L.T("Common.ProfileFilter") + "|*.json");
                if (f == null) return;
                Msg.Guard(() =>
                {
                    // Import closes the dialog with the loaded settings as Result, and every edit
                    // made in this window is discarded.
                    var loaded = SettingsStore.Import<ApSettings>(f).Normalize();
                    // The confirmation shows how many profiles the file holds.
                    if (!Msg.Confirm(L.F("AP.Set.ImportConfirm", loaded.Profiles.Count))) return;
                    Result = loaded; DialogResult = true;
                });
            };
            // IsDefault lets Enter trigger Save even while a text box has focus; Collect handles
            // the value still held in that box.
            var save = new Button { Content = L.T("Common.Save"), Style = (Style)Theme["PrimaryButton"], IsDefault = true };
            save.Click += (s, e) => Msg.Guard(() =>
            {
                var collected = Collect();
                // Names are compared trimmed and case-insensitively, so "Main" and " main " clash,
                // and the warning names the first one's trimmed text. Two blank names also clash,
                // with an empty key.
                var dup = collected.Profiles.GroupBy(p => p.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                                            .FirstOrDefault(g => g.Count() > 1);
                if (dup != null) { Msg.Warn(L.F("AP.Set.DuplicateProfile", dup.Key)); return; }
                // Result stays null when the window is closed through Cancel, because only Save
                // and Import set it.
                Result = collected;
                DialogResult = true;
            });
            var cancel = new Button { Content = L.T("Common.Cancel"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            // Docked right in the order they are added, Cancel ends up rightmost and Save just to
            // its left; Export and Import stay on the left.
            DockPanel.SetDock(cancel, Dock.Right); DockPanel.SetDock(save, Dock.Right);
            footer.Children.Add(exp); footer.Children.Add(imp);
            footer.Children.Add(cancel); footer.Children.Add(save);

            var root = new DockPanel();
            // The footer is added before the tabs so the tabs, as the last child, fill the rest of
            // the window.
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer); root.Children.Add(tabs);
            Content = root;

            // Selecting the first profile binds the editor to it at once; otherwise the editor
            // would open with no DataContext.
            if (_profiles.Count > 0) _list.SelectedIndex = 0;
        }

        // ------------------------------------------------------------------ profiles
        private readonly ListBox _list = new ListBox { MinWidth = 200 };
        private readonly TabControl _editor = new TabControl();
        /// <summary>
        /// Each grid made by NewGrid, so CommitGrids can reach every one of them.
        /// </summary>
        private readonly List<DataGrid> _grids = new List<DataGrid>();

        private UIElement ProfilesTab()
        {
            _list.ItemsSource = _profiles;
            _list.DisplayMemberPath = nameof(ApProfile.Name);
            // Pending grid edits are committed while the editor is still bound to the old profile,
            // so they land there and not on the newly selected one. With no selection, for example
            // after deleting the last profile, the editor is disabled.
            _list.SelectionChanged += (s, e) =>
            {
                CommitGrids();
                _editor.DataContext = _list.SelectedItem;
                _editor.IsEnabled = _list.SelectedItem != null;
            };

            var toolbar = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            toolbar.Children.Add(Tool(L.T("Common.Add"), () =>
            {
                // The number is the count plus one: with three profiles the new one ends in " 4".
                // After deletions this can repeat an existing name, which Save then reports.
                var p = new ApProfile { Name = L.T("AP.Set.NewProfile") + " " + (_profiles.Count + 1) };
                _profiles.Add(p); _list.SelectedItem = p;
            }));
            toolbar.Children.Add(Tool(L.T("Common.Copy"), () =>
            {
                if (!(_list.SelectedItem is ApProfile src)) return;
                CommitGrids();
                // A JSON round trip builds a new profile object, so editing the copy leaves the
                // source's lists alone. Grids are committed first so that the copy includes
                // unsaved cell edits.
                var clone = Json.Deserialize<ApProfile>(Json.Serialize(src));
                // Copying the same profile twice gives two identical names, which Save reports as
                // duplicates.
                clone.Name = src.Name + " (2)";
                _profiles.Add(clone); _list.SelectedItem = clone;
            }));
            toolbar.Children.Add(Tool(L.T("Common.Delete"), () =>
            {
                if (_list.SelectedItem is ApProfile sel && Msg.Confirm(L.T("Common.ConfirmDelete")))
                    _profiles.Remove(sel);
            }));
            toolbar.Children.Add(Tool(L.T("Common.Up"), () => MoveProfile(-1)));
            toolbar.Children.Add(Tool(L.T("Common.Down"), () => MoveProfile(1)));

            var left = new DockPanel { Margin = new Thickness(0, 8, 12, 0) };
            DockPanel.SetDock(toolbar, Dock.Bottom);
            left.Children.Add(toolbar); left.Children.Add(_list);

            _editor.Items.Add(new TabItem { Header = L.T("AP.Set.Trigger"), Content = TriggerTab() });
            _editor.Items.Add(new TabItem { Header = L.T("AP.Set.Conditions"), Content = ConditionsTab() });
            _editor.Items.Add(new TabItem { Header = L.T("AP.Set.Outputs"), Content = OutputsTab() });
            _editor.Items.Add(new TabItem { Header = L.T("AP.Set.Variables"), Content = VariablesTab() });
            _editor.Items.Add(new TabItem { Header = L.T("AP.Set.Stamp"), Content = StampTab() });
            _editor.Items.Add(new TabItem { Header = L.T("AP.Set.Merge"), Content = MergeTab() });
            _editor.Margin = new Thickness(0, 8, 0, 0);

            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(230) },
                                                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } };
            Grid.SetColumn(_editor, 1);
            grid.Children.Add(left); grid.Children.Add(_editor);
            return grid;
        }

        /// <summary>
        /// delta is -1 for up and +1 for down. With the first profile selected, Up gives j = -1 and
        /// nothing moves; the last profile with Down likewise stays put.
        /// </summary>
        private void MoveProfile(int delta)
        {
            if (!(_list.SelectedItem is ApProfile p)) return;
            int i = _profiles.IndexOf(p), j = i + delta;
            if (j < 0 || j >= _profiles.Count) return;
            // The moved profile is selected again so that repeated clicks keep moving the same
            // entry.
            _profiles.Move(i, j); _list.SelectedItem = p;
        }

        // ------------------------------------------------------------------ per-profile tabs
        private UIElement TriggerTab()
        {
            var p = Stack();
            var name = Text(nameof(ApProfile.Name));
            // Refreshing re-reads every item's display name, so an edited name appears in the list
            // once the box is left.
            name.LostFocus += (s, e) => _list.Items.Refresh();   // list shows the profile name
            p.Children.Add(Row(L.T("AP.Set.ProfileName"), name));
            p.Children.Add(Check(L.T("Common.Enabled"), nameof(ApProfile.Enabled)));

            p.Children.Add(Header(L.T("AP.Set.Trigger")));
            p.Children.Add(Check(L.T("AP.Set.RunOnMenu"), nameof(ApProfile.RunOnMenu)));
            p.Children.Add(Check(L.T("AP.Set.RunInTask"), nameof(ApProfile.RunInTask)));
            p.Children.Add(Hint(L.T("AP.Set.RunInTaskHint")));
            p.Children.Add(Check(L.T("AP.Set.RunOnTransition"), nameof(ApProfile.RunOnTransition)));
            p.Children.Add(Hint(L.T("AP.Set.RunOnTransitionHint")));
            // Updated when the box is left: a per-keystroke update would re-format the text and drop a
            // separator or space just typed.
            var states = Text(nameof(ApProfile.States), new ListConverter(), trigger: UpdateSourceTrigger.LostFocus);
            // pick a workflow state from the combo instead of retyping its exact name
            var pick = new ComboBox { Width = 180, Margin = new Thickness(6, 0, 0, 0), ToolTip = L.T("AP.Set.PickState") };
            // Any failure while reading state names is ignored and leaves the picker empty; the
            // states can still be typed.
            try { if (_vault != null) pick.ItemsSource = PdmVault.StateNames(_vault); } catch { }
            pick.SelectionChanged += (s, e) =>
            {
                var state = pick.SelectedItem as string;
                if (state != null)
                {
                    var profile = _editor.DataContext as ApProfile;
                    // The containment check is case-sensitive here; Collect later removes
                    // case-insensitive duplicates.
                    if (profile != null && !profile.States.Contains(state))
                    {
                        // The list is changed in place, bypassing the binding, so the text box is
                        // told to re-read it.
                        profile.States.Add(state);
                        states.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                    }
                }
                // Clearing the picker lets the same state be chosen again later; the
                // SelectionChanged this raises carries null and is ignored by the check above.
                pick.SelectedItem = null;
            };
            var statesRow = new DockPanel();
            DockPanel.SetDock(pick, Dock.Right);
            statesRow.Children.Add(pick); statesRow.Children.Add(states);
            p.Children.Add(Row(L.T("AP.Set.States"), statesRow));

            p.Children.Add(Header(L.T("AP.Set.Vault")));
            p.Children.Add(Row(L.T("AP.Set.Comment"), Text(nameof(ApProfile.CommentTemplate))));
            p.Children.Add(Check(L.T("AP.Set.LinkToSource"), nameof(ApProfile.LinkToSource)));
            p.Children.Add(Check(L.T("AP.Set.OnlyIfChanged"), nameof(ApProfile.OnlyIfChanged)));

            p.Children.Add(Header(L.T("AP.Set.Tokens")));
            p.Children.Add(Hint(L.T("AP.Set.TokensHelp")));
            return Scroll(p);
        }

        private UIElement ConditionsTab()
        {
            // The path is relative to the editor's DataContext, so the grid shows the selected
            // profile's conditions.
            var grid = NewGrid(nameof(ApProfile.Conditions));
            // Combo columns store the Key (the untranslated name) on the row and show the
            // translated Value.
            grid.Columns.Add(Combo(L.T("AP.Set.Field"), nameof(ApCondition.Field),
                             ApFields.All.Select(f => Kv(f, L.T("AP.Field." + f))), 150));
            grid.Columns.Add(TextCol(L.T("AP.Set.VarName"), nameof(ApCondition.Name), 160));
            grid.Columns.Add(Combo(L.T("AP.Set.Op"), nameof(ApCondition.Op),
                             ApOps.All.Select(o => Kv(o, L.T("AP.Op." + o))), 150));
            grid.Columns.Add(TextCol(L.T("Common.Value"), nameof(ApCondition.Value), 260));

            var match = new ComboBox { Width = 220, DisplayMemberPath = "Value", SelectedValuePath = "Key",
                ItemsSource = new[] { Kv("All", L.T("AP.Set.MatchAll")), Kv("Any", L.T("AP.Set.MatchAny")) } };
            // Bound to the profile's Match property, which holds "All" or "Any".
            match.SetBinding(Selector.SelectedValueProperty, new Binding("Match"));
            var head = Stack();
            head.Children.Add(Hint(L.T("AP.Set.ConditionsHelp")));
            head.Children.Add(Row(L.T("AP.Set.Match"), match));
            // allowMove is false, so conditions can be deleted but not reordered.
            return GridPage(head, grid, false);
        }

        private UIElement OutputsTab()
        {
            var grid = NewGrid(nameof(ApProfile.Outputs));
            grid.Columns.Add(CheckCol(L.T("Common.Enabled"), nameof(ApOutput.Enabled), 55));
            grid.Columns.Add(Combo(L.T("AP.Set.Format"), nameof(ApOutput.Format),
                             ApFormats.All.Select(f => Kv(f, L.T("AP.Format." + f))), 150));
            grid.Columns.Add(TextCol(L.T("AP.Set.NameTemplate"), nameof(ApOutput.NameTemplate), 190));
            grid.Columns.Add(TextCol(L.T("AP.Set.TargetFolder"), nameof(ApOutput.TargetFolder), 170));
            grid.Columns.Add(CheckCol(L.T("AP.Set.PerSheet"), nameof(ApOutput.PerSheet), 60));
            // The Configs column stores "Active", "All" or "Filter"; the ConfigFilter column next
            // to it is a free text box.
            grid.Columns.Add(Combo(L.T("AP.Set.Configs"), nameof(ApOutput.Configs),
                             new[] { Kv("Active", L.T("AP.Configs.Active")), Kv("All", L.T("AP.Configs.All")),
                                     Kv("Filter", L.T("AP.Configs.Filter")) }, 110));
            grid.Columns.Add(TextCol(L.T("AP.Set.ConfigFilter"), nameof(ApOutput.ConfigFilter), 110));
            grid.Columns.Add(CheckCol(L.T("AP.Set.Stamp"), nameof(ApOutput.Stamp), 55));
            grid.Columns.Add(CheckCol(L.T("AP.Set.Merge"), nameof(ApOutput.Merge), 60));
            grid.Columns.Add(Combo(L.T("AP.Set.Overwrite"), nameof(ApOutput.Overwrite),
                             new[] { Kv("Replace", L.T("AP.Overwrite.Replace")), Kv("Skip", L.T("AP.Overwrite.Skip")) }, 110));
            grid.Columns.Add(TextCol(L.T("AP.Set.StepAp"), nameof(ApOutput.StepProtocol), 55));
            grid.Columns.Add(TextCol(L.T("AP.Set.FlatOptions"), nameof(ApOutput.FlatOptions), 60));
            var head = Stack();
            head.Children.Add(Hint(L.T("AP.Set.OutputsHelp")));
            // Outputs can be reordered with Up and Down, unlike conditions.
            return GridPage(head, grid, allowMove: true);
        }

        private UIElement VariablesTab()
        {
            var grid = NewGrid(nameof(ApProfile.Variables));
            grid.Columns.Add(TextCol(L.T("AP.Set.TargetVar"), nameof(ApVarMap.Target), 220));
            grid.Columns.Add(TextCol(L.T("AP.Set.ValueTemplate"), nameof(ApVarMap.Template), 380));
            var head = Stack();
            head.Children.Add(Hint(L.T("AP.Set.VariablesHelp")));
            return GridPage(head, grid, allowMove: true);
        }

        private UIElement StampTab()
        {
            // A nested path: the grid edits the Items list inside the profile's Stamp.
            var grid = NewGrid(nameof(ApProfile.Stamp) + "." + nameof(ApStamp.Items));
            grid.Columns.Add(CheckCol(L.T("Common.Enabled"), nameof(ApStampItem.Enabled), 55));
            grid.Columns.Add(TextCol(L.T("AP.Set.StampText"), nameof(ApStampItem.Text), 260));
            grid.Columns.Add(Combo(L.T("AP.Set.Position"), nameof(ApStampItem.Position),
                             new[] { "TopLeft", "TopCenter", "TopRight", "MiddleLeft", "Center",
                                     "MiddleRight", "BottomLeft", "BottomCenter", "BottomRight" }
                             .Select(c => Kv(c, L.T("AP.Pos." + c))), 120));
            grid.Columns.Add(TextCol(L.T("AP.Set.OffsetX"), nameof(ApStampItem.OffsetX), 55));
            grid.Columns.Add(TextCol(L.T("AP.Set.OffsetY"), nameof(ApStampItem.OffsetY), 55));
            grid.Columns.Add(TextCol(L.T("AP.Set.FontSize"), nameof(ApStampItem.FontSize), 55));
            grid.Columns.Add(CheckCol(L.T("AP.Set.Bold"), nameof(ApStampItem.Bold), 45));
            grid.Columns.Add(TextCol(L.T("AP.Set.Color"), nameof(ApStampItem.Color), 75));
            grid.Columns.Add(TextCol(L.T("AP.Set.Opacity"), nameof(ApStampItem.Opacity), 55));
            grid.Columns.Add(TextCol(L.T("AP.Set.Rotation"), nameof(ApStampItem.Rotation), 55));
            grid.Columns.Add(Combo(L.T("AP.Set.Pages"), nameof(ApStampItem.Pages),
                             new[] { "All", "First", "Last" }.Select(c => Kv(c, L.T("AP.Pages." + c))), 90));

            var head = Stack();
            // Bound by path to the selected profile's Stamp.Enabled through the editor's
            // DataContext.
            head.Children.Add(Check(L.T("AP.Set.StampEnabled"), "Stamp.Enabled"));
            head.Children.Add(Hint(L.T("AP.Set.StampHelp")));

            var wm = Stack();
            wm.Children.Add(Header(L.T("AP.Set.Watermark")));
            wm.Children.Add(Row(L.T("AP.Set.WatermarkText"), Text("Stamp.WatermarkText")));
            var wmRow = new WrapPanel();
            // Watermark fields are plain text boxes bound by path; no converter is given, so the
            // binding's default conversion applies to the typed text.
            wmRow.Children.Add(Small(L.T("AP.Set.FontSize"), Text("Stamp.WatermarkFontSize", null, 60)));
            wmRow.Children.Add(Small(L.T("AP.Set.Opacity"), Text("Stamp.WatermarkOpacity", null, 60)));
            wmRow.Children.Add(Small(L.T("AP.Set.Angle"), Text("Stamp.WatermarkAngle", null, 60)));
            wmRow.Children.Add(Small(L.T("AP.Set.Color"), Text("Stamp.WatermarkColor", null, 80)));
            wmRow.Children.Add(Small(L.T("AP.Set.Font"), Text("Stamp.FontName", null, 120)));
            wm.Children.Add(wmRow);
            var test = new Button { Content = L.T("AP.Set.TestStamp"), HorizontalAlignment = HorizontalAlignment.Left,
                                    Margin = new Thickness(0, 8, 0, 0) };
            // The test uses the current, unsaved stamp settings of the selected profile.
            test.Click += (s, e) => Msg.Guard(TestStamp);
            wm.Children.Add(test);

            // GridPage returns a DockPanel whose last child, the grid, fills the remaining space.
            var panel = (DockPanel)GridPage(head, grid, allowMove: true);
            DockPanel.SetDock(wm, Dock.Bottom);
            // Inserting at the front lets the watermark block claim its bottom strip before the
            // grid takes the rest; added at the end, it would become the filling child instead.
            panel.Children.Insert(0, wm);
            return panel;
        }

        private UIElement MergeTab()
        {
            // Every binding here uses a path under the selected profile's Merge object.
            var p = Stack();
            p.Children.Add(Check(L.T("AP.Set.MergeEnabled"), "Merge.Enabled"));
            p.Children.Add(Hint(L.T("AP.Set.MergeHelp")));
            p.Children.Add(Row(L.T("AP.Set.NameTemplate"), Text("Merge.NameTemplate")));
            p.Children.Add(Row(L.T("AP.Set.TargetFolder"), Text("Merge.TargetFolder")));
            p.Children.Add(Row(L.T("AP.Set.Bookmark"), Text("Merge.BookmarkTemplate")));
            var order = new ComboBox { Width = 220, DisplayMemberPath = "Value", SelectedValuePath = "Key",
                                       ItemsSource = new[] { Kv("Selection", L.T("AP.Order.Selection")),
                                                             Kv("Name", L.T("AP.Order.Name")) },
                                       HorizontalAlignment = HorizontalAlignment.Left };
            // Stores "Selection" or "Name" in Merge.Order.
            order.SetBinding(Selector.SelectedValueProperty, new Binding("Merge.Order"));
            p.Children.Add(Row(L.T("AP.Set.Order"), order));
            p.Children.Add(Check(L.T("AP.Set.MergeLink"), "Merge.LinkToSources"));
            return Scroll(p);
        }

        // ------------------------------------------------------------------ general
        private UIElement GeneralTab()
        {
            // General options are bound directly to _settings.General, not through the profile
            // editor, so they reach Result through the clone made in Collect.
            var g = _settings.General;
            var p = Stack();
            p.DataContext = g;
            p.Children.Add(Header("SOLIDWORKS"));
            var engine = new ComboBox { IsEditable = true, Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
            // The combo lists the keys returned by FindInstalled; if that call fails the list
            // stays empty, and because the box is editable a value can still be typed.
            try { engine.ItemsSource = ApSwExporter.FindInstalled().Select(k => k.Key).ToList(); } catch { }
            // Bound to Text with PropertyChanged so that a value typed by hand is stored even if
            // it matches no list entry.
            engine.SetBinding(ComboBox.TextProperty, new Binding(nameof(ApGeneral.SwProgId)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            p.Children.Add(Row(L.T("AP.Gen.ProgId"), engine));
            p.Children.Add(Hint(L.T("AP.Gen.ProgIdHint")));
            p.Children.Add(Row(L.T("AP.Gen.Restart"), Text(nameof(ApGeneral.RestartAfterDocs), null, 80)));
            p.Children.Add(Row(L.T("AP.Gen.ExcludeConfigs"), Text(nameof(ApGeneral.ExcludeConfigPattern))));

            p.Children.Add(Header("PDM"));
            p.Children.Add(Check(L.T("AP.Gen.RefsLatest"), nameof(ApGeneral.ReferencesLatest)));
            p.Children.Add(Check(L.T("AP.Gen.SkipLocked"), nameof(ApGeneral.SkipLockedSources)));
            p.Children.Add(Check(L.T("AP.Gen.InProcess"), nameof(ApGeneral.AllowInProcessTransition)));
            p.Children.Add(Hint(L.T("AP.Gen.InProcessHint")));
            p.Children.Add(Row(L.T("AP.Gen.TaskMenu"), Text(nameof(ApGeneral.TaskMenuText))));

            p.Children.Add(Header(L.T("AP.Gen.Logs")));
            var logRow = new DockPanel();
            var browse = new Button { Content = L.T("Common.Browse"), Margin = new Thickness(6, 0, 0, 0) };
            var logBox = Text(nameof(ApGeneral.LogFolder));
            browse.Click += (s, e) =>
            {
                // The picker starts from the current log folder; the value is written to the
                // settings directly, so the box is told to re-read it.
                string f = FormDialog.PickFolder(g.LogFolder);
                if (f != null) { g.LogFolder = f; logBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget(); }
            };
            DockPanel.SetDock(browse, Dock.Right);
            logRow.Children.Add(browse); logRow.Children.Add(logBox);
            p.Children.Add(Row(L.T("AP.Gen.LogFolder"), logRow));
            // The hint shows the folder that ApReport.Folder gives for a fresh ApGeneral with
            // default values.
            p.Children.Add(Hint(L.F("AP.Gen.LogFolderHint", ApReport.Folder(new ApGeneral()))));
            p.Children.Add(Check(L.T("AP.Gen.KeepTemp"), nameof(ApGeneral.KeepTempFiles)));
            return Scroll(p);
        }

        /// <summary>
        /// Builds a one-page landscape A4 PDF with a border and centred text, applies the profile's
        /// stamp to it with sample token values, and opens the result.
        /// </summary>
        private void TestStamp()
        {
            // Commits grids so that stamp rows still being edited are part of the test.
            CommitGrids();
            if (!(_editor.DataContext is ApProfile prof)) return;
            // The time stamp only has second resolution, so two tests within the same second use
            // the same file name.
            string tmp = Path.Combine(Path.GetTempPath(), "AutoPublish-stamp-test-" + DateTime.Now.ToString("HHmmss") + ".pdf");
            ApPdf.EnsureFonts();
            var doc = new PdfSharp.Pdf.PdfDocument();
            var page = doc.AddPage();
            page.Size = PdfSharp.PageSize.A4; page.Orientation = PdfSharp.PageOrientation.Landscape;
            using (var x = PdfSharp.Drawing.XGraphics.FromPdfPage(page))
            {
                x.DrawRectangle(PdfSharp.Drawing.XPens.Black, 20, 20, page.Width.Point - 40, page.Height.Point - 40);
                x.DrawString("AutoPublish", new PdfSharp.Drawing.XFont("Arial", 20), PdfSharp.Drawing.XBrushes.Gray,
                    new PdfSharp.Drawing.XRect(0, 0, page.Width.Point, page.Height.Point), PdfSharp.Drawing.XStringFormats.Center);
            }
            doc.Save(tmp);
            // A JSON round trip gives a separate ApStamp, so forcing Enabled for the preview does
            // not change the profile.
            var stamp = Json.Deserialize<ApStamp>(Json.Serialize(prof.Stamp));
            stamp.Enabled = true;
            // A fixed sample file stands in for a real vault file; ReadVar returns the variable
            // name in angle brackets, so a variable token shows up as, for example, "<Number>".
            var ctx = new ApTokenContext { Source = new ApSource
            {
                LocalPath = @"C:\Vault\Project\PART-001.SLDDRW", FolderPath = @"C:\Vault\Project",
                State = L.T("AP.Set.SampleState"), Revision = "B", Version = 3,
                ReadVar = (n, c) => "<" + n + ">"
            }, VaultRoot = @"C:\Vault", Profile = prof.Name, Format = "PDF" };
            ApPdf.Stamp(tmp, stamp, ctx.Render);
            // UseShellExecute opens the PDF with whatever program the system associates with PDF
            // files.
            Process.Start(new ProcessStartInfo(tmp) { UseShellExecute = true });
        }

        // ------------------------------------------------------------------ plumbing
        private void CommitGrids()
        {
            // Each grid commits first its cell and then its row, so a value still in an editor
            // reaches the row object. Exceptions are swallowed, so one grid that fails does not
            // stop the others.
            foreach (var g in _grids)
            {
                try { g.CommitEdit(DataGridEditingUnit.Cell, true); g.CommitEdit(DataGridEditingUnit.Row, true); }
                catch { }
            }
        }

        /// <summary>
        /// Brings the edited state into _settings, cleans it up and returns a clone; Save, Export
        /// and Import all depend on this being the only route from _profiles back to the settings.
        /// </summary>
        private ApSettings Collect()
        {
            // Save by Enter leaves the focus in its box: a box updated on leaving it is read now.
            (System.Windows.Input.Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // Grids are committed after the focused box, so both typed text and open cells are
            // included.
            CommitGrids();
            // Adds, deletions and reordering in the list reach the settings only here.
            _settings.Profiles = _profiles.ToList();
            foreach (var p in _settings.Profiles)
            {
                // A null name becomes "", which is why the duplicate check in Save can call Trim
                // safely.
                p.Name = (p.Name ?? "").Trim();
                // Rows whose key field is blank are dropped, such as a new grid row left empty.
                // Outputs need a Format, variables a Target and stamp items some Text.
                p.Conditions = p.Conditions.Where(c => c != null && !string.IsNullOrWhiteSpace(c.Field)).ToList();
                p.Outputs = p.Outputs.Where(o => o != null && !string.IsNullOrWhiteSpace(o.Format)).ToList();
                p.Variables = p.Variables.Where(v => v != null && !string.IsNullOrWhiteSpace(v.Target)).ToList();
                p.Stamp.Items = p.Stamp.Items.Where(i => i != null && !string.IsNullOrWhiteSpace(i.Text)).ToList();
                // States are trimmed and deduplicated without regard to case: ["Approved", "
                // approved ", ""] becomes ["Approved"].
                p.States = p.States.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            // The lists above are new, so the editor is bound again and its grids edit them.
            _editor.DataContext = null;
            _editor.DataContext = _list.SelectedItem;
            // The caller gets _settings.Clone() rather than _settings itself, so later edits in
            // the window are not applied to Result through the same reference.
            return _settings.Clone();
        }

        private static KeyValuePair<string, string> Kv(string k, string v) => new KeyValuePair<string, string>(k, v);
        private static StackPanel Stack() => new StackPanel { Margin = new Thickness(4, 8, 4, 4) };
        private static ScrollViewer Scroll(UIElement content) => new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private static TextBlock Header(string text) => new TextBlock { Text = text.ToUpper(L.Culture), Style = (Style)Theme["SectionHeader"] };
        private static TextBlock Hint(string text) => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)Theme["TextMuted"], Margin = new Thickness(0, 2, 0, 6) };
        /// <summary>
        /// A fixed-width label on the left, with the editor filling the rest of the row as the
        /// DockPanel's last child.
        /// </summary>
        private static UIElement Row(string label, UIElement editor)
        {
            var d = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var l = new TextBlock { Text = label, Width = 230, Style = (Style)Theme["FieldLabel"], VerticalAlignment = VerticalAlignment.Center };
            d.Children.Add(l); d.Children.Add(editor);
            return d;
        }
        private static UIElement Small(string label, UIElement editor) => new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 3, 14, 3), Children = { new TextBlock { Text = label, Style = (Style)Theme["FieldLabel"],
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }, editor } };
        /// <summary>
        /// With the default NaN width the box stretches; with a given width it keeps that width and
        /// aligns left.
        /// </summary>
        private static TextBox Text(string path, IValueConverter converter = null, double width = double.NaN,
            UpdateSourceTrigger trigger = UpdateSourceTrigger.PropertyChanged)
        {
            var t = new TextBox { Width = width, HorizontalAlignment = double.IsNaN(width) ? HorizontalAlignment.Stretch : HorizontalAlignment.Left };
            // Text boxes update the source on each keystroke by default, so values are current even
            // if the box never loses focus.
            t.SetBinding(TextBox.TextProperty, new Binding(path) { UpdateSourceTrigger = trigger, Converter = converter });
            return t;
        }
        /// <summary>
        /// Binds IsChecked by path, relative to whatever DataContext the check box inherits.
        /// </summary>
        private static CheckBox Check(string label, string path)
        {
            var c = new CheckBox { Content = label, Margin = new Thickness(0, 3, 0, 3) };
            c.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path));
            return c;
        }
        private static Button Tool(string text, Action a)
        { var b = new Button { Content = text, Style = (Style)Theme["ToolButton"] }; b.Click += (s, e) => Msg.Guard(a); return b; }

        /// <summary>
        /// The new grid is registered in _grids. CanUserAddRows gives it a new-item placeholder
        /// row, which DeleteRow and MoveRow skip.
        /// </summary>
        private DataGrid NewGrid(string itemsPath)
        {
            var g = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true,
                SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow,
                Margin = new Thickness(0, 6, 0, 0), HeadersVisibility = DataGridHeadersVisibility.Column };
            g.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            _grids.Add(g);
            return g;
        }
        /// <summary>
        /// Text cells update on leaving the cell; CommitGrids covers a cell that is still being
        /// edited.
        /// </summary>
        private static DataGridTextColumn TextCol(string header, string path, double width) => new DataGridTextColumn
        { Header = header, Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, Width = width };
        /// <summary>
        /// Check cells write on each click, so a toggle counts without leaving the cell.
        /// </summary>
        private static DataGridCheckBoxColumn CheckCol(string header, string path, double width) => new DataGridCheckBoxColumn
        { Header = header, Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = width };
        /// <summary>
        /// The items are turned into a list once, so the LINQ query passed in is not run again
        /// every time the column reads its items.
        /// </summary>
        private static DataGridComboBoxColumn Combo(string header, string path, IEnumerable<KeyValuePair<string, string>> items, double width) => new DataGridComboBoxColumn
        { Header = header, Width = width, ItemsSource = items.ToList(), SelectedValuePath = "Key", DisplayMemberPath = "Value", SelectedValueBinding = new Binding(path) };

        /// <summary>Header and a toolbar (delete, optionally move) above the grid.</summary>
        private UIElement GridPage(UIElement top, DataGrid grid, bool allowMove)
        {
            // The header and the toolbar are both docked to the top in that order; the grid, added
            // last, fills the rest.
            var toolbar = new WrapPanel();
            if (allowMove)
            {
                toolbar.Children.Add(Tool(L.T("Common.Up"), () => MoveRow(grid, -1)));
                toolbar.Children.Add(Tool(L.T("Common.Down"), () => MoveRow(grid, 1)));
            }
            toolbar.Children.Add(Tool(L.T("Common.Delete"), () => DeleteRow(grid)));
            var page = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(toolbar, Dock.Top);
            page.Children.Add(top); page.Children.Add(toolbar); page.Children.Add(grid);
            return page;
        }

        /// <summary>
        /// Works only when the bound source is an IList; the placeholder row and an empty selection
        /// are ignored. The row is committed first so that an open edit is not applied to a row
        /// that is about to be removed.
        /// </summary>
        private static void DeleteRow(DataGrid grid)
        {
            if (!(grid.ItemsSource is IList list)) return;
            if (grid.SelectedItem == null || grid.SelectedItem == CollectionView.NewItemPlaceholder) return;
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            list.Remove(grid.SelectedItem);
            // Refreshing makes the view re-read the list after it is changed directly.
            grid.Items.Refresh();
        }

        /// <summary>
        /// Moves by removing and reinserting: with three rows, moving index 1 down removes it and
        /// inserts it at 2. Index 2 with delta +1 gives j = 3, which is past the end, so nothing
        /// happens.
        /// </summary>
        private static void MoveRow(DataGrid grid, int delta)
        {
            if (!(grid.ItemsSource is IList list)) return;
            if (grid.SelectedItem == null || grid.SelectedItem == CollectionView.NewItemPlaceholder) return;
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            var item = grid.SelectedItem;
            int i = list.IndexOf(item), j = i + delta;
            if (i < 0 || j < 0 || j >= list.Count) return;
            list.RemoveAt(i); list.Insert(j, item);
            // The moved item is selected again so that repeated clicks keep moving it.
            grid.Items.Refresh(); grid.SelectedItem = item;
        }

        /// <summary>Entries on one line, separated by ';'.</summary>
        private sealed class ListConverter : IValueConverter
        {
            /// <summary>
            /// A null or non-string-list value shows as an empty box; ["A", "B"] shows as "A; B".
            /// </summary>
            public object Convert(object value, Type t, object p, CultureInfo c)
            {
                var list = value as IEnumerable<string>;
                return list == null ? "" : string.Join("; ", list);
            }
            /// <summary>
            /// Splits on ';', trims each part and drops empty parts, so "A; ;B ;" becomes ["A",
            /// "B"] as a new list.
            /// </summary>
            public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
                ((value as string) ?? "").Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }
    }
}
