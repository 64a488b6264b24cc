/*
 * Builds a modal, tabbed editor over a cloned settings object and returns the edited copy through
 * Result, with DialogResult set to true, when the user saves, imports a profile or applies the
 * starter template. Grid pages bind to observable collections seeded from the settings lists.
 * Single-value controls are registered under string keys in _controls, and Collect reads them back
 * by those same keys. The permissions page swaps in a fresh rules collection for each selected
 * preset, and CommitRules writes the pending rules back before every switch and before collecting.
 * The SQL buttons build connection settings from the unsaved form, and Collect seals any typed
 * password before the window closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace Sofa.ProjectHub
{
    // Settings editor — one window, tab-organised:
    //   Projects     roots, subfolders, folder name & code templates, project source
    //   Card         custom fields catalogue (variable names, drop-downs)
    //   Permissions  presets + their rules, the default preset
    //   Roles        who is Admin/Designer/Viewer, defaults
    //   Outputs      exports, match mode, link/publish
    //   Bom          BOM columns, configuration fallbacks
    //   Sql          connection, password/passphrase, install
    //   SolidWorks   native rendition templates
    // List values are edited one per line in a text box.
    internal sealed class PhSettingsWindow : SofaWindow
    {
        /// <summary>
        /// Working copy. The constructor fills it from a clone, and Collect writes into it directly
        /// when secrets are validated.
        /// </summary>
        private readonly PhSettings _settings;
        /// <summary>
        /// Vault context supplying the vault name, user and group lists, and the optional variable
        /// check. A null argument is replaced with an empty instance, so later code can dereference
        /// it without checks.
        /// </summary>
        private readonly PhSettingsEnv _env;
        /// <summary>
        /// Registry of the scalar controls, keyed by the names passed to Check, Text, Multi and
        /// Combo. IsChecked, TextOf, ValueOf and SqlInstall look controls up by these keys, so each
        /// key must be registered before it is read, or the dictionary indexer throws.
        /// </summary>
        private readonly Dictionary<string, Control> _controls = new Dictionary<string, Control>();

        private readonly ObservableCollection<PhCardField> _fields;
        private readonly ObservableCollection<PhPermissionPreset> _presets;
        /// <summary>
        /// Not readonly, because the preset list's selection handler replaces it with a new
        /// collection for each preset and rebinds the rules grid to it.
        /// </summary>
        private ObservableCollection<PhPermissionRule> _rules = new ObservableCollection<PhPermissionRule>();
        private readonly ObservableCollection<PhRoleAssignment> _roles;
        private readonly ObservableCollection<PhOutputFormat> _formats;
        private readonly ObservableCollection<PhBomColumn> _bom;
        private readonly ObservableCollection<PhNewFileTemplate> _templates;

        private ListBox _presetList;
        private DataGrid _rulesGrid;
        private ComboBox _defaultPreset;
        private PasswordBox _sqlPassword, _sqlPassphrase;

        /// <summary>
        /// Stays null until one of the closing paths sets it. The caller should read it only after
        /// the dialog returned true.
        /// </summary>
        public PhSettings Result { get; private set; }

        public PhSettingsWindow(PhSettings settings, PhSettingsEnv env)
        {
            // With no settings passed in, a normalized default instance is used. Either way the
            // window edits the clone, and Result is built from it.
            _settings = (settings ?? PhSettings.Normalize(new PhSettings())).Clone();
            _env = env ?? new PhSettingsEnv();
            // The vault name is appended to the title only when it is non-empty.
            Title = "ProjectHub — " + L.T("Common.Settings") + (string.IsNullOrEmpty(_env.VaultName) ? ""
                : "  ·  " + _env.VaultName);
            Width = 1040; Height = 700; MinWidth = 820; MinHeight = 520;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            // The grids edit these collections, not the settings lists. Collect copies their
            // non-blank rows back.
            _fields = new ObservableCollection<PhCardField>(_settings.CardFields);
            _presets = new ObservableCollection<PhPermissionPreset>(_settings.PermissionPresets);
            _roles = new ObservableCollection<PhRoleAssignment>(_settings.Roles);
            _formats = new ObservableCollection<PhOutputFormat>(_settings.OutputFormats);
            _bom = new ObservableCollection<PhBomColumn>(_settings.BomColumns);
            _templates = new ObservableCollection<PhNewFileTemplate>(_settings.NewFileTemplates);

            // Every tab's content is built here, during construction, so all control keys and the
            // preset fields already exist before any button can be pressed.
            var tabs = new TabControl { Margin = new Thickness(16, 10, 16, 0) };
            tabs.Items.Add(new TabItem { Header = L.T("PH.Set.Tab.Projects"), Content = ProjectsTab() });
            tabs.Items.Add(new TabItem { Header = L.T("PH.Set.Tab.Card"), Content = CardTab() });
            tabs.Items.Add(new TabItem { Header = L.T("PH.Set.Tab.Permissions"), Content = PermissionsTab() });
            tabs.Items.Add(new TabItem { Header = L.T("PH.Set.Tab.Roles"), Content = RolesTab() });
            tabs.Items.Add(new TabItem { Header = L.T("PH.Set.Tab.Outputs"), Content = OutputsTab() });
            tabs.Items.Add(new TabItem { Header = L.T("PH.Set.Tab.Bom"), Content = BomTab() });
            tabs.Items.Add(new TabItem { Header = L.T("PH.Set.Tab.Sql"), Content = SqlTab() });
            tabs.Items.Add(new TabItem { Header = L.T("PH.Set.Tab.Sw"), Content = SwTab() });

            var bar = new DockPanel { Margin = new Thickness(16, 10, 16, 14), LastChildFill = false };
            var export = new Button { Content = L.T("Common.ExportProfile") };
            // Msg.Guard wraps each button action, so an exception thrown inside it does not escape
            // the click handler.
            export.Click += delegate { Msg.Guard(ExportProfile); };
            var import = new Button { Content = L.T("Common.ImportProfile"), Margin = new Thickness(8, 0, 0, 0) };
            import.Click += delegate { Msg.Guard(ImportProfile); };
            var starter = new Button { Content = L.T("PH.Set.Starter"), Margin = new Thickness(8, 0, 0, 0) };
            starter.Click += delegate { Msg.Guard(delegate
            {
                // The starter path discards every edit on the form and builds Result from a fresh
                // template instead of calling Collect. Only the SQL block of the current working
                // copy is carried over, so the connection survives the reset.
                if (!Msg.Confirm(L.T("PH.Set.StarterConfirm"))) return;
                var fresh = new PhSettings(); fresh.ApplyStarterTemplate();
                fresh.Sql = _settings.Sql;
                Result = PhSettings.Normalize(fresh);
                DialogResult = true;
            }); };
            var save = new Button { Content = L.T("Common.Save"), Style = PhUi.Style("PrimaryButton"), IsDefault = true };
            // Collect returns null when a secret check fails and it has shown a warning. In that
            // case Result is not set and the window stays open.
            save.Click += delegate { Msg.Guard(delegate { var s = Collect(); if (s != null) { Result = s; DialogResult = true; } }); };
            var cancel = new Button { Content = L.T("Common.Cancel"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            // With LastChildFill off, right-docked children stack from the edge inward in
            // insertion order. Cancel is added first and sits at the far right, with Save just to
            // its left.
            DockPanel.SetDock(cancel, Dock.Right); DockPanel.SetDock(save, Dock.Right);
            bar.Children.Add(export); bar.Children.Add(import); bar.Children.Add(starter);
            bar.Children.Add(cancel); bar.Children.Add(save);

            var frame = new DockPanel();
            // The bar is added before the tabs, so it claims the bottom strip and the tab control
            // fills the remaining space.
            DockPanel.SetDock(bar, Dock.Bottom);
            frame.Children.Add(bar);
            frame.Children.Add(tabs);
            Content = frame;
        }

        // ---------------------------------------------------------------- Projects
        private UIElement ProjectsTab()
        {
            var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            panel.Children.Add(PhUi.Help(L.T("PH.Set.ProjectsHelp")));
            panel.Children.Add(PhUi.Header(L.T("PH.Set.Folders")));

            // The roots and subfolders are shown one per line. Collect splits them back with its
            // Lines helper, so blank lines are dropped on save.
            Multi("ProjectRoots", "PH.Set.Roots", _settings.ProjectRoots, panel, 60);
            Check("RootChildrenAreProjects", "PH.Set.RootChildren", _settings.RootChildrenAreProjects, panel);
            Check("RestrictCreateToRoots", "PH.Set.RestrictCreate", _settings.RestrictCreateToRoots, panel);

            var tpl = Text("FolderNameTemplate", "PH.Set.FolderTemplate", _settings.FolderNameTemplate, panel);
            var preview = new TextBlock { Foreground = PhUi.Brush("TextSubtle"), Margin = new Thickness(220, 0, 0, 4), FontSize = 11 };
            panel.Children.Add(preview);
            var code = Text("CodeTemplate", "PH.Set.CodeTemplate", _settings.CodeTemplate, panel);
            // Rebuilds the folder-name preview from both templates. It generates a sample code
            // with PhNaming.Next, using an empty project, no existing codes and 1 as the counter,
            // then feeds a sample project into PhNaming.FolderName.
            Action refresh = delegate
            {
                var sample = new PhProject { Code = PhNaming.Next(code.Text, new PhProject(), new string[0], 1, null), Name = L.T("PH.Set.SampleName"),
                    Customer = L.T("PH.Set.SampleCustomer") };
                // A code template that yields nothing still gives the preview a code, so the
                // folder template can be seen with a filled code token.
                if (string.IsNullOrWhiteSpace(sample.Code)) sample.Code = "P-001";
                // When FolderName returns null, a dash is shown instead of an empty preview.
                preview.Text = L.F("PH.Set.Preview", PhNaming.FolderName(tpl.Text, sample) ?? "—");
            };
            tpl.TextChanged += delegate { refresh(); };
            code.TextChanged += delegate { refresh(); };
            // Called once immediately, so the preview is filled when the tab first appears, before
            // any keystroke.
            refresh();
            panel.Children.Add(new TextBlock { Text = L.T("PH.Set.TokensHelp"), Foreground = PhUi.Brush("TextSubtle"),
                TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(220, 0, 0, 6) });

            Multi("SubFolders", "PH.Set.SubFolders", _settings.SubFolders, panel, 110);

            panel.Children.Add(PhUi.Header(L.T("PH.Set.Source")));
            // Combo options are PhOption items whose Value is stored. The current setting is
            // matched against them case-insensitively, falling back to the first option.
            Combo("ProjectSource", "PH.Set.SourceMode", PhOption.Of<PhProjectSource>("PH.Set.Sources.", null),
                _settings.ProjectSource, panel);
            Text("DashboardExePath", "PH.Set.DashboardExe", _settings.DashboardExePath, panel, 480);
            return PhUi.Scroll(panel);
        }

        // ---------------------------------------------------------------- Card
        private UIElement CardTab()
        {
            // Because of CanUserAddRows, the grid's placeholder row lets users add fields. Rows
            // left with a blank Key are dropped by Collect.
            var grid = Grid(_fields);
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.Key"), Binding = new Binding("Key"), Width = 130 });
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.Variable"), Binding = new Binding("Variable"), Width = 170 });
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.Label"), Binding = new Binding("Label"), Width = 150 });
            grid.Columns.Add(EnumColumn(L.T("Common.Type"), "Kind", PhOption.Of<PhFieldKind>("PH.Set.Kind.", null), 110));
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("PH.Set.Required"), Binding = new Binding("Required"), Width = 70 });
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("PH.Set.ShowInList"), Binding = new Binding("ShowInList"), Width = 70 });
            // The Values list is edited as a single text cell, converted by PhListConverter both
            // ways.
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.Values"), Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                Binding = new Binding("Values") { Converter = new PhListConverter() } });

            var bar = Toolbar(_fields, grid);
            bar.Children.Add(PhUi.Tool(L.T("PH.Set.CheckVars"), delegate
            {
                // The variable check is available only when the environment supplies
                // MissingVariables. Otherwise the user just gets an information message.
                if (_env.MissingVariables == null) { Msg.Info(L.T("PH.Set.NoVault")); return; }
                // The check runs against a draft holding only the current grid rows, so unsaved
                // field edits are included. Each missing name is listed on its own line.
                var draft = new PhSettings { CardFields = _fields.ToList() };
                var missing = _env.MissingVariables(draft);
                Msg.Info(missing.Count == 0 ? L.T("PH.Set.VarsOk") : L.F("PH.Set.VarsMissing", string.Join("\n", missing)));
            }));
            return Page(L.T("PH.Set.CardHelp"), bar, grid);
        }

        // ---------------------------------------------------------------- Permissions
        private UIElement PermissionsTab()
        {
            // The list shows the preset objects from _presets directly, so renaming a preset
            // changes the object that Collect later saves.
            _presetList = new ListBox { ItemsSource = _presets, Width = 220, DisplayMemberPath = "Name",
                Margin = new Thickness(0, 0, 10, 0) };
            // Bound at first to an empty collection. The selection handler rebinds it to the
            // selected preset's rules.
            _rulesGrid = Grid(_rules);
            _rulesGrid.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.Subfolder"), Binding = new Binding("Subfolder"), Width = 220 });
            _rulesGrid.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.Owner"), Binding = new Binding("Owner"), Width = 240 });
            _rulesGrid.Columns.Add(EnumColumn(L.T("PH.Set.Level"), "Level", PhOption.Of<PhPermissionLevel>("PH.Perm.Level.", null), 220));

            // Runs on every change of preset selection, including the initial selection at the end
            // of this method and selections made by the Add button.
            _presetList.SelectionChanged += delegate
            {
                // Must run before _rules is replaced, so the rules just edited are saved to the
                // preset that was selected before, which CommitRules reads from the list's Tag.
                CommitRules();
                var preset = _presetList.SelectedItem as PhPermissionPreset;
                // A copy of the preset's rules is edited, not the list itself. It reaches the
                // preset only through CommitRules. A preset with null Rules, or no selection,
                // starts with an empty set.
                _rules = new ObservableCollection<PhPermissionRule>(preset?.Rules ?? new List<PhPermissionRule>());
                _rulesGrid.ItemsSource = _rules;
                // With nothing selected, the grid is disabled, so rules cannot be typed without a
                // preset to own them.
                _rulesGrid.IsEnabled = preset != null;
            };

            var left = new DockPanel();
            var presetBar = new WrapPanel();
            presetBar.Children.Add(PhUi.Tool(L.T("Common.Add"), delegate
            {
                // An empty or whitespace answer cancels. Names are trimmed before the preset is
                // created and selected, and the default-preset combo is rebuilt so the new name is
                // offered.
                var name = PhUi.Ask(L.T("PH.Set.PresetName"), L.T("Common.Name"), "");
                if (string.IsNullOrWhiteSpace(name)) return;
                var p = new PhPermissionPreset { Name = name.Trim() };
                _presets.Add(p); _presetList.SelectedItem = p; RefreshPresetCombo();
            }));
            presetBar.Children.Add(PhUi.Tool(L.T("PH.Set.Rename"), delegate
            {
                var p = _presetList.SelectedItem as PhPermissionPreset; if (p == null) return;
                var name = PhUi.Ask(L.T("PH.Set.PresetName"), L.T("Common.Name"), p.Name);
                if (string.IsNullOrWhiteSpace(name)) return;
                // The default preset follows its rename.
                bool isDefault = string.Equals((_defaultPreset.SelectedItem as PhOption)?.Value, p.Name, StringComparison.OrdinalIgnoreCase);
                // For example, if the default "Std" is renamed to "Standard", passing the new name
                // keeps it selected. Without it, the combo would look up the old "Std", find no
                // match and fall back to the no-preset option.
                p.Name = name.Trim(); _presetList.Items.Refresh(); RefreshPresetCombo(isDefault ? p.Name : null);
            }));
            presetBar.Children.Add(PhUi.Tool(L.T("Common.Delete"), delegate
            {
                var p = _presetList.SelectedItem as PhPermissionPreset;
                // Removing the selected preset changes the selection, and RefreshPresetCombo then
                // falls back to the no-preset entry if the deleted one was the default.
                if (p != null && Msg.Confirm(L.T("Common.ConfirmDelete"))) { _presets.Remove(p); RefreshPresetCombo(); }
            }));
            DockPanel.SetDock(presetBar, Dock.Top);
            left.Children.Add(presetBar);
            left.Children.Add(_presetList);

            var right = new DockPanel();
            var ruleBar = new WrapPanel();
            ruleBar.Children.Add(PhUi.Tool(L.T("Common.Delete"), delegate
            {
                // Removes only from the working collection. The preset's own list changes at the
                // next CommitRules.
                var r = _rulesGrid.SelectedItem as PhPermissionRule; if (r != null) _rules.Remove(r);
            }));
            ruleBar.Children.Add(PhUi.Tool(L.T("PH.Set.AddUser"), delegate { AddRuleOwner(_env.Users); }));
            ruleBar.Children.Add(PhUi.Tool(L.T("PH.Set.AddGroup"), delegate { AddRuleOwner(_env.Groups); }));
            // The manager and creator buttons add fixed placeholder owners at levels Admin and
            // Work. Like the user and group buttons, they require a selected preset first.
            ruleBar.Children.Add(PhUi.Tool(L.T("PH.Set.AddManager"), delegate { if (_presetList.SelectedItem is PhPermissionPreset) _rules.Add(new PhPermissionRule { Owner = "{Manager}", Level = "Admin" }); else Msg.Info(L.T("PH.Set.SelectPreset")); }));
            ruleBar.Children.Add(PhUi.Tool(L.T("PH.Set.AddCreator"), delegate { if (_presetList.SelectedItem is PhPermissionPreset) _rules.Add(new PhPermissionRule { Owner = "{Creator}", Level = "Work" }); else Msg.Info(L.T("PH.Set.SelectPreset")); }));
            DockPanel.SetDock(ruleBar, Dock.Top);
            right.Children.Add(ruleBar);
            right.Children.Add(_rulesGrid);
            // Disabled until a preset is selected. The selection made at the end of this method
            // enables it when presets exist.
            _rulesGrid.IsEnabled = false;

            var split = new DockPanel();
            DockPanel.SetDock(left, Dock.Left);
            split.Children.Add(left);
            split.Children.Add(right);

            var panel = new StackPanel();
            panel.Children.Add(PhUi.Help(L.T("PH.Set.PermHelp")));
            _defaultPreset = new ComboBox { Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            panel.Children.Add(PhUi.Row(L.T("PH.Set.DefaultPreset"), _defaultPreset, 220));
            // Called here, after _defaultPreset exists, so the combo opens on the saved
            // DefaultPreset.
            RefreshPresetCombo();

            var page = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(panel, Dock.Top);
            page.Children.Add(panel);
            page.Children.Add(split);
            // Selecting the first preset triggers the selection handler, which loads its rules and
            // enables the grid. With no presets, the grid stays disabled.
            if (_presets.Count > 0) _presetList.SelectedIndex = 0;
            return page;
        }

        /// <summary>
        /// Adds an owner picked from the given names, or typed when the list is empty, with level
        /// View. It does nothing without a selected preset or when the pick is cancelled.
        /// </summary>
        private void AddRuleOwner(IList<string> names)
        {
            if (!(_presetList.SelectedItem is PhPermissionPreset)) { Msg.Info(L.T("PH.Set.SelectPreset")); return; }
            var pick = Pick(names);
            if (pick != null) _rules.Add(new PhPermissionRule { Owner = pick, Level = "View" });
        }

        /// <summary>
        /// Rebuilds the default-preset options as a no-preset entry with an empty Value, followed
        /// by one entry per preset name. It returns early if the combo has not been created yet.
        /// </summary>
        private void RefreshPresetCombo(string current = null)
        {
            if (_defaultPreset == null) return;
            // The selection to keep is taken, in order, from the argument, the combo's current
            // choice and the saved DefaultPreset. The saved value is consulted only when both
            // earlier sources are null.
            current = current ?? (_defaultPreset.SelectedItem as PhOption)?.Value ?? _settings.DefaultPreset;
            var options = new List<PhOption> { new PhOption { Value = "", Text = L.T("PH.Dlg.NoPreset") } }
                .Concat(_presets.Select(p => new PhOption { Value = p.Name, Text = p.Name })).ToList();
            _defaultPreset.ItemsSource = options;
            // The name is matched case-insensitively. An unknown name selects the no-preset entry
            // at index 0.
            _defaultPreset.SelectedItem = options.FirstOrDefault(i => string.Equals(i.Value, current, StringComparison.OrdinalIgnoreCase)) ?? options[0];
        }

        // The grid binds to a fresh collection per preset, so settle the edit in flight before
        // switching — otherwise a half-typed cell lands on the wrong preset.
        private void CommitRules()
        {
            // Commits a cell still being edited, so its value is in _rules before the collection
            // is copied out or replaced.
            if (_rulesGrid != null) _rulesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // The list's Tag holds the preset whose rules are currently in _rules, that is, the
            // selection from before this change.
            var current = _presetList == null ? null : _presetList.Tag as PhPermissionPreset;
            // Rules with a blank Owner, such as untouched new rows, are dropped when written back.
            if (current != null)
                current.Rules = _rules.Where(r => !string.IsNullOrWhiteSpace(r.Owner)).ToList();
            // Records the new selection as the owner of the collection about to be bound. This is
            // why CommitRules must run before _rules is reassigned.
            if (_presetList != null) _presetList.Tag = _presetList.SelectedItem;
        }

        // ---------------------------------------------------------------- Roles
        private UIElement RolesTab()
        {
            // Rows with a blank Owner are dropped by Collect.
            var grid = Grid(_roles);
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("PH.Set.IsGroup"), Binding = new Binding("IsGroup"), Width = 70 });
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.Owner"), Binding = new Binding("Owner"), Width = 280 });
            // The role column offers only PhRoles.Assignable, while the default-role combo below
            // also offers default(PhRole) first.
            grid.Columns.Add(EnumColumn(L.T("PH.Set.Role"), "Role", PhOption.Of<PhRole>("PH.Role.", PhRoles.Assignable), 200));

            var bar = Toolbar(_roles, grid);
            bar.Children.Add(PhUi.Tool(L.T("PH.Set.AddUser"), delegate
            {
                var pick = Pick(_env.Users);
                // Users and groups picked here start with the Designer role. Group entries also
                // get IsGroup set.
                if (pick != null) _roles.Add(new PhRoleAssignment { Owner = pick, Role = "Designer" });
            }));
            bar.Children.Add(PhUi.Tool(L.T("PH.Set.AddGroup"), delegate
            {
                var pick = Pick(_env.Groups);
                if (pick != null) _roles.Add(new PhRoleAssignment { Owner = pick, IsGroup = true, Role = "Designer" });
            }));

            var panel = new StackPanel();
            panel.Children.Add(PhUi.Help(L.T("PH.Set.RolesHelp")));
            Combo("DefaultRole", "PH.Set.DefaultRole", PhOption.Of<PhRole>("PH.Role.", new[] { default(PhRole) }.Concat(PhRoles.Assignable)), _settings.DefaultRole, panel);
            Check("VaultAdminsAreAdmins", "PH.Set.VaultAdmins", _settings.VaultAdminsAreAdmins, panel);
            panel.Children.Add(bar);
            var page = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(panel, Dock.Top);
            page.Children.Add(panel);
            page.Children.Add(grid);
            return page;
        }

        // ---------------------------------------------------------------- Outputs
        private UIElement OutputsTab()
        {
            var formats = Grid(_formats);
            // Given a fixed height, so the grid scrolls its own rows instead of stretching inside
            // the scrolling stack of the page.
            formats.Height = 190;
            formats.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("Common.Enabled"), Binding = new Binding("Enabled"), Width = 60 });
            formats.Columns.Add(new DataGridTextColumn { Header = L.T("Common.Name"), Binding = new Binding("Name"), Width = 90 });
            formats.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.Extension"), Binding = new Binding("Extension"), Width = 80 });
            formats.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.AltExt"), Width = 110,
                Binding = new Binding("AlternateExtensions") { Converter = new PhListConverter() } });
            formats.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.SourceExt"), Width = 160,
                Binding = new Binding("SourceExtensions") { Converter = new PhListConverter() } });
            formats.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.OutSubfolder"), Binding = new Binding("Subfolder"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

            var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            panel.Children.Add(PhUi.Help(L.T("PH.Set.OutputsHelp")));
            panel.Children.Add(Toolbar(_formats, formats));
            panel.Children.Add(formats);

            panel.Children.Add(PhUi.Header(L.T("PH.Set.Status")));
            Combo("OutputMatch", "PH.Set.Match", PhOption.Of<PhOutputMatch>("PH.Set.MatchMode.", null), _settings.OutputMatch, panel);
            // Edited as text and parsed in Collect, where an unparsable or negative value becomes
            // 60.
            Text("StaleToleranceSeconds", "PH.Set.Tolerance", _settings.StaleToleranceSeconds.ToString(), panel, 80);

            panel.Children.Add(PhUi.Header(L.T("PH.Set.Publish")));
            Check("LinkOutputsToSource", "PH.Set.Link", _settings.LinkOutputsToSource, panel);
            // Shown joined with "; " and split back by SplitList in Collect, which also accepts
            // line breaks as separators.
            Text("CopyVariablesToOutput", "PH.Set.CopyVars", string.Join("; ", _settings.CopyVariablesToOutput), panel, 480);
            Text("OutputCheckInComment", "PH.Set.OutComment", _settings.OutputCheckInComment, panel, 480);
            Text("SolidWorksProgId", "PH.Set.ProgId", _settings.SolidWorksProgId, panel, 260);
            return PhUi.Scroll(panel);
        }

        // ---------------------------------------------------------------- BOM
        private UIElement BomTab()
        {
            var grid = Grid(_bom);
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.Variable"), Binding = new Binding("Variable"), Width = 240 });
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.Label"), Binding = new Binding("Label"), Width = 240 });

            var panel = new StackPanel();
            panel.Children.Add(PhUi.Help(L.T("PH.Set.BomHelp")));
            // Joined with "; " and split on ';' in Collect, keeping empty entries, so ["@", ""]
            // shows as "@; " and comes back as ["@", ""].
            Text("ConfigFallbacks", "PH.Set.Configs", string.Join("; ", _settings.ConfigFallbacks), panel, 360);
            panel.Children.Add(Toolbar(_bom, grid));
            var page = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(panel, Dock.Top);
            page.Children.Add(panel);
            page.Children.Add(grid);
            return page;
        }

        // ---------------------------------------------------------------- SQL
        private UIElement SqlTab()
        {
            // The stored SQL block is only read here. SqlFromForm and Collect build a new block
            // from the controls.
            var sql = _settings.Sql;
            var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            panel.Children.Add(PhUi.Help(L.T("PH.Set.SqlHelp")));
            Check("SqlEnabled", "PH.Set.SqlEnabled", sql.Enabled, panel);
            Text("SqlServer", "PH.Set.SqlServer", sql.Server, panel, 320);
            Text("SqlDatabase", "PH.Set.SqlDatabase", sql.Database, panel, 320);
            Check("SqlIntegrated", "PH.Set.SqlIntegrated", sql.IntegratedSecurity, panel);
            Text("SqlUser", "PH.Set.SqlUser", sql.User, panel, 320);
            // The password box always opens empty. The stored value is sealed, and only a newly
            // typed password replaces it.
            _sqlPassword = new PasswordBox { Width = 320, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            panel.Children.Add(PhUi.Row(L.T("PH.Set.SqlPassword"), _sqlPassword, 220));
            // The hint below the box depends only on whether a sealed password is already stored.
            panel.Children.Add(new TextBlock { Text = L.T(string.IsNullOrEmpty(sql.PasswordProtected) ? "PH.Set.SqlPwdNone" : "PH.Set.SqlPwdKeep"),
                Foreground = PhUi.Brush("TextSubtle"), FontSize = 11, Margin = new Thickness(220, 0, 0, 4) });
            Check("SqlUsesPassphrase", "PH.Set.SqlUsesPassphrase", sql.UsesPassphrase, panel);
            _sqlPassphrase = new PasswordBox { Width = 320, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            panel.Children.Add(PhUi.Row(L.T("PH.Set.SqlPassphrase"), _sqlPassphrase, 220));
            panel.Children.Add(new TextBlock { Text = L.T("PH.Set.SqlSecretHelp"), Foreground = PhUi.Brush("TextSubtle"),
                TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(220, 0, 0, 6) });
            Check("SqlRegister", "PH.Set.SqlRegister", sql.RegisterOnCreate, panel);
            Check("SqlSaveScans", "PH.Set.SqlSaveScans", sql.SaveScans, panel);
            // Parsed back by SqlFromForm, where anything that is not a positive integer becomes
            // 10.
            Text("SqlTimeout", "PH.Set.SqlTimeout", sql.ConnectTimeout.ToString(), panel, 80);

            var bar = new WrapPanel { Margin = new Thickness(220, 8, 0, 0) };
            bar.Children.Add(PhUi.Button(L.T("PH.Set.SqlTest"), delegate { SqlRun(false); }));
            bar.Children.Add(PhUi.Button(L.T("PH.Set.SqlSchema"), delegate { SqlRun(true); }));
            bar.Children.Add(PhUi.Button(L.T("PH.Set.SqlInstall"), delegate { SqlInstall(); }));
            panel.Children.Add(bar);
            return PhUi.Scroll(panel);
        }

        // ---------------------------------------------------------------- SolidWorks
        private UIElement SwTab()
        {
            var grid = Grid(_templates);
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("Common.Name"), Binding = new Binding("Name"), Width = 120 });
            // Restricted to three file kinds, matching the three template extensions offered by
            // the browse filter below.
            grid.Columns.Add(EnumColumn(L.T("Common.Type"), "Kind", PhOption.Of<PhFileKind>("PH.Kind.", new[] { PhFileKind.Part, PhFileKind.Assembly, PhFileKind.Drawing }), 100));
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.TemplatePath"), Binding = new Binding("TemplatePath"), Width = 220 });
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.TargetSubfolder"), Binding = new Binding("TargetSubfolder"), Width = 150 });
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.NameTemplate"), Binding = new Binding("NameTemplate"), Width = 160 });
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PH.Set.DescProperty"), Binding = new Binding("DescriptionProperty"), Width = 120 });
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("PH.Set.AddToVault"), Binding = new Binding("AddToVault"), Width = 80 });

            var panel = new StackPanel();
            panel.Children.Add(PhUi.Help(L.T("PH.Set.SwHelp")));
            Text("CheckInComment", "PH.Set.CheckInComment", _settings.CheckInComment, panel, 320);
            var bar = Toolbar(_templates, grid);
            bar.Children.Add(PhUi.Tool(L.T("PH.Set.BrowseTemplate"), delegate
            {
                // Needs a selected template row. The chosen path is written into the row, and the
                // grid is refreshed so the cell shows it.
                var t = grid.SelectedItem as PhNewFileTemplate; if (t == null) return;
                var path = FormDialog.PickOpen(t.TemplatePath, "SOLIDWORKS|*.prtdot;*.asmdot;*.drwdot|*.*|*.*");
                if (path != null) { t.TemplatePath = path; grid.Items.Refresh(); }
            }));
            panel.Children.Add(bar);
            var page = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(panel, Dock.Top);
            page.Children.Add(panel);
            page.Children.Add(grid);
            return page;
        }

        // ------------------------------------------------------------------ SQL actions
        private PhSqlSettings SqlFromForm()
        {
            // Builds SQL settings from the current controls without touching the working copy. The
            // sealed password is carried over from it, and a timeout of "abc", 0 or -5 becomes 10.
            int timeout; int.TryParse(TextOf("SqlTimeout"), out timeout);
            return new PhSqlSettings
            {
                Enabled = IsChecked("SqlEnabled"), Server = TextOf("SqlServer").Trim(), Database = TextOf("SqlDatabase").Trim(),
                IntegratedSecurity = IsChecked("SqlIntegrated"), User = TextOf("SqlUser").Trim(),
                PasswordProtected = _settings.Sql.PasswordProtected,
                UsesPassphrase = IsChecked("SqlUsesPassphrase"),
                RegisterOnCreate = IsChecked("SqlRegister"), SaveScans = IsChecked("SqlSaveScans"),
                ConnectTimeout = timeout > 0 ? timeout : 10
            };
        }

        /// <summary>
        /// Resolves the plain password for connecting from the unsaved form. It returns null with
        /// integrated security and prefers a password typed into the box.
        /// </summary>
        private string FormPassword(PhSqlSettings sql)
        {
            if (sql.IntegratedSecurity) return null;
            if (_sqlPassword.Password.Length > 0) return _sqlPassword.Password;
            // Only with passphrase mode on is a key used: the typed passphrase, or, if none is
            // typed, the one cached on this machine for the vault.
            var key = sql.UsesPassphrase
                ? (_sqlPassphrase.Password.Length > 0 ? _sqlPassphrase.Password : PhSecret.MachineCache.Read(_env.VaultName))
                : null;
            // Unsealing the stored secret with the vault name and key. A null result throws, so a
            // wrong or missing passphrase is reported instead of connecting with no password.
            return PhSecret.Unprotect(sql.PasswordProtected, _env.VaultName, key)
                ?? throw new PhException(L.T("PH.Err.SecretUnreadable"));
        }

        /// <summary>
        /// Tests the connection built from the form and, when schema is true, also ensures the
        /// schema, then reports the version string that Test returned.
        /// </summary>
        private void SqlRun(bool schema)
        {
            var sql = SqlFromForm();
            // Both server and database are required. Otherwise a warning is shown and nothing
            // connects.
            if (string.IsNullOrWhiteSpace(sql.Server) || string.IsNullOrWhiteSpace(sql.Database))
            { Msg.Warn(L.T("PH.Set.SqlIncomplete")); return; }
            // The password is resolved, and may throw, before the wait cursor is set. Only Test
            // and EnsureSchema run inside WithWaitCursor.
            var repo = new PhRepository(PhSql.ConnectionString(sql, FormPassword(sql)));
            WithWaitCursor(delegate
            {
                var version = repo.Test();
                if (schema) repo.EnsureSchema();
                Msg.Info(L.F(schema ? "PH.Set.SqlSchemaOk" : "PH.Set.SqlTestOk", version));
            });
        }

        // Creates the database / schema / role using a separate admin login, then points the form at
        // the application login it created so saving the window keeps the app on that login.
        private void SqlInstall()
        {
            // The same server and database checks as SqlRun. The target database name comes from
            // the form, while the admin connection below goes to master.
            var sql = SqlFromForm();
            if (string.IsNullOrWhiteSpace(sql.Server) || string.IsNullOrWhiteSpace(sql.Database))
            { Msg.Warn(L.T("PH.Set.SqlIncomplete")); return; }

            // Asks for the admin login, defaulting to integrated with "sa" as the user name, the
            // application login to create, and whether to reset it. A null answer means cancel.
            var ask = FormDialog.Ask(L.T("PH.Set.SqlInstall"), L.T("PH.Set.SqlInstallHelp"), 560,
                new FormField { Key = "integrated", Label = L.T("PH.Set.SqlAdminIntegrated"), Kind = FieldKind.Toggle, Checked = true },
                new FormField { Key = "user", Label = L.T("PH.Set.SqlAdminUser"), Value = "sa" },
                new FormField { Key = "password", Label = L.T("PH.Set.SqlAdminPassword") },
                new FormField { Key = "login", Label = L.T("PH.Set.SqlAppLogin"), Value = "projecthub_app",
                    Hint = L.T("PH.Set.SqlAppLoginHint") },
                new FormField { Key = "reset", Label = L.T("PH.Set.SqlResetLogin"), Kind = FieldKind.Toggle });

            if (ask == null) return;
            // The admin settings reuse only the server and timeout from the form. Credentials come
            // from the dialog, and the database is master.
            var admin = new PhSqlSettings
            {
                Server = sql.Server, Database = "master",
                IntegratedSecurity = ask.Checked("integrated"), User = ask["user"],
                ConnectTimeout = sql.ConnectTimeout
            };
            WithWaitCursor(delegate
            {
                // Install returns a generated password when it created or reset the application
                // login. An empty result leaves the form's login fields as they were.
                var generated = PhRepository.Install(PhSql.ConnectionString(admin, ask["password"], "master"),
                    sql.Database, ask["login"].Trim(), ask.Checked("reset"));

                // A generated password switches the form to that SQL login and places the password
                // in the box, so the next Save seals it. SQL is enabled in either case.
                if (!string.IsNullOrEmpty(generated))
                {
                    ((CheckBox)_controls["SqlIntegrated"]).IsChecked = false;
                    ((TextBox)_controls["SqlUser"]).Text = ask["login"].Trim();
                    _sqlPassword.Password = generated;
                }
                ((CheckBox)_controls["SqlEnabled"]).IsChecked = true;
                Msg.Info(L.T(string.IsNullOrEmpty(generated) ? "PH.Set.SqlInstalled" : "PH.Set.SqlInstalledLogin"));
            });
        }

        // Shows the busy pointer while the work runs and reports any failure.
        private void WithWaitCursor(Action work)
        {
            // The previous cursor is restored in finally, even if the work fails. Failures are
            // shown as a SQL error rather than thrown to the caller.
            var previous = Cursor;
            Cursor = Cursors.Wait;
            try { work(); }
            catch (Exception ex) { Msg.Error(L.T("PH.Set.SqlFailed"), ex); }
            finally { Cursor = previous; }
        }

        // ---------------------------------------------------------------- profile io
        private void ExportProfile()
        {
            // Collects without secret checks. The collection runs on a clone, so exporting leaves
            // the working copy unchanged and does not require a passphrase.
            var s = Collect(false);
            if (s == null) return;
            var path = FormDialog.PickSave("ProjectHub-profile.json", L.T("Common.ProfileFilter") + "|*.json");
            if (path == null) return;
            // The export gets its own clone so the sealed password can be blanked in the file.
            var export = s.Clone();
            export.Sql.PasswordProtected = ""; // a secret sealed to this machine + vault
            Sofa.Core.Settings.SettingsStore.Export(export, path);
        }

        /// <summary>
        /// Replaces all settings with the imported profile and closes the window. Form edits are
        /// not collected.
        /// </summary>
        private void ImportProfile()
        {
            var path = FormDialog.PickOpen(null, L.T("Common.ProfileFilter") + "|*.json");
            if (path == null) return;
            var imported = PhSettings.Normalize(Sofa.Core.Settings.SettingsStore.Import<PhSettings>(path));
            // A profile without a sealed password, such as one produced by ExportProfile, keeps
            // the current machine's stored secret.
            if (string.IsNullOrEmpty(imported.Sql.PasswordProtected)) imported.Sql.PasswordProtected = _settings.Sql.PasswordProtected;
            Result = imported;
            Msg.Info(L.T("PH.Set.Imported"));
            DialogResult = true;
        }

        // ---------------------------------------------------------------- collect
        private PhSettings Collect(bool validateSecrets = true)
        {
            // Splits on both line-break characters, trims each entry and drops empty ones, so
            // "a\r\n  b \r\n\r\n" gives ["a", "b"].
            List<string> Lines(string text)
            {
                return (text ?? "").Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            }

            // Writes pending rules into the selected preset before the presets are copied out
            // below.
            CommitRules();
            // On Save, the working copy itself is updated. Without secret validation, a clone is
            // filled instead, leaving the working copy as it was.
            var s = validateSecrets ? _settings : _settings.Clone();
            s.ProjectRoots = Lines(TextOf("ProjectRoots"));
            s.RootChildrenAreProjects = IsChecked("RootChildrenAreProjects");
            s.RestrictCreateToRoots = IsChecked("RestrictCreateToRoots");
            s.FolderNameTemplate = TextOf("FolderNameTemplate").Trim();
            s.CodeTemplate = TextOf("CodeTemplate").Trim();
            s.SubFolders = Lines(TextOf("SubFolders"));
            s.ProjectSource = ValueOf("ProjectSource");
            s.DashboardExePath = TextOf("DashboardExePath").Trim();

            // Each list keeps only rows with a non-blank identifying column: Key, Name, Owner,
            // Variable or Name again, so empty new rows are not saved.
            s.CardFields = _fields.Where(f => !string.IsNullOrWhiteSpace(f.Key)).ToList();
            s.PermissionPresets = _presets.Where(p => !string.IsNullOrWhiteSpace(p.Name)).ToList();
            s.DefaultPreset = (_defaultPreset.SelectedItem as PhOption)?.Value ?? "";
            s.Roles = _roles.Where(r => !string.IsNullOrWhiteSpace(r.Owner)).ToList();
            s.DefaultRole = ValueOf("DefaultRole");
            s.VaultAdminsAreAdmins = IsChecked("VaultAdminsAreAdmins");

            s.OutputFormats = _formats.Where(f => !string.IsNullOrWhiteSpace(f.Name)).ToList();
            // Extensions are normalized by PhOutputRules.NormalizeExt, and alternate or source
            // extensions that normalize to empty are dropped.
            foreach (var f in s.OutputFormats)
            {
                f.Extension = PhOutputRules.NormalizeExt(f.Extension);
                f.AlternateExtensions = f.AlternateExtensions.Select(PhOutputRules.NormalizeExt).Where(x => x.Length > 0).ToList();
                f.SourceExtensions = f.SourceExtensions.Select(PhOutputRules.NormalizeExt).Where(x => x.Length > 0).ToList();
            }
            s.OutputMatch = ValueOf("OutputMatch");
            // An empty, unparsable or negative value falls back to 60. Zero is kept.
            int stale; s.StaleToleranceSeconds = int.TryParse(TextOf("StaleToleranceSeconds"), out stale) && stale >= 0 ? stale : 60;
            s.LinkOutputsToSource = IsChecked("LinkOutputsToSource");
            s.CopyVariablesToOutput = SplitList(TextOf("CopyVariablesToOutput"));
            s.OutputCheckInComment = TextOf("OutputCheckInComment");
            s.SolidWorksProgId = TextOf("SolidWorksProgId").Trim();

            s.BomColumns = _bom.Where(b => !string.IsNullOrWhiteSpace(b.Variable)).ToList();
            // Empty entries are kept on purpose: "Default;;@" gives ["Default", "", "@"].
            s.ConfigFallbacks = TextOf("ConfigFallbacks").Split(';').Select(x => x.Trim()).ToList();
            // If every entry is empty, as with a blank box giving [""], the list becomes ["@",
            // ""].
            if (s.ConfigFallbacks.All(x => x.Length == 0)) s.ConfigFallbacks = new List<string> { "@", "" };

            s.NewFileTemplates = _templates.Where(t => !string.IsNullOrWhiteSpace(t.Name)).ToList();
            s.CheckInComment = TextOf("CheckInComment");

            // The new SQL block starts with the stored sealed password from SqlFromForm, and the
            // steps below replace or clear it.
            var sql = SqlFromForm();
            var password = _sqlPassword.Password;
            var passphrase = _sqlPassphrase.Password;
            // Sealing counts as changed when passphrase mode was toggled, or when passphrase mode
            // is on and a new passphrase was typed.
            var authMethodChanged = sql.UsesPassphrase != _settings.Sql.UsesPassphrase
                || (sql.UsesPassphrase && passphrase.Length > 0);
            if (!sql.IntegratedSecurity && validateSecrets)
            {
                // A new password in passphrase mode with no passphrase typed falls back to the
                // passphrase cached on this machine for the vault.
                if (sql.UsesPassphrase && passphrase.Length == 0 && password.Length > 0)
                    passphrase = PhSecret.MachineCache.Read(_env.VaultName);
                // In passphrase mode, a new password or a changed method requires some passphrase.
                // Without one, the save is refused and the window stays open.
                if (sql.UsesPassphrase && string.IsNullOrEmpty(passphrase) && (password.Length > 0 || authMethodChanged))
                {
                    Msg.Warn(L.T("PH.Set.SqlPassphraseNeeded")); return null;
                }
                if (password.Length == 0 && authMethodChanged && !string.IsNullOrEmpty(_settings.Sql.PasswordProtected))
                {
                    // The secret was sealed with the old method; the password must be retyped so
                    // it can be sealed again.
                    Msg.Warn(L.T("PH.Set.SqlReenterPassword")); return null;
                }
                // Only a typed password is sealed, keyed to the vault name and, in passphrase
                // mode, to the passphrase. Otherwise the previously sealed value stays.
                if (password.Length > 0)
                    sql.PasswordProtected = PhSecret.Protect(password, _env.VaultName, sql.UsesPassphrase ? passphrase : null);
                // The passphrase used is cached for the vault on this machine, which lets
                // FormPassword and later saves find it without retyping.
                if (sql.UsesPassphrase && !string.IsNullOrEmpty(passphrase))
                    PhSecret.MachineCache.Write(_env.VaultName, passphrase);
            }
            if (sql.IntegratedSecurity) sql.PasswordProtected = ""; // stale credential must not linger
            s.Sql = sql;
            return PhSettings.Normalize(s);
        }

        // ----------------------------------------------------------------- helpers
        private bool IsChecked(string key) { var cb = _controls[key] as CheckBox; return cb != null && cb.IsChecked == true; }
        /// <summary>
        /// A key registered with a non-TextBox control yields "". An unregistered key throws from
        /// the dictionary indexer.
        /// </summary>
        private string TextOf(string key) { var tb = _controls[key] as TextBox; return tb == null ? "" : tb.Text; }
        /// <summary>
        /// Gives the PhOption Value of the selection, or "" when nothing is selected or the control
        /// is not a ComboBox.
        /// </summary>
        private string ValueOf(string key) { var cb = _controls[key] as ComboBox; return cb == null ? "" : ((cb.SelectedItem as PhOption) == null ? "" : ((PhOption)cb.SelectedItem).Value); }

        /// <summary>
        /// Creates a labelled checkbox, registers it under key, so a repeated key replaces the
        /// earlier entry, and adds it to host.
        /// </summary>
        private CheckBox Check(string key, string label, bool value, Panel host)
        {
            var cb = new CheckBox { Content = L.T(label), IsChecked = value, Margin = new Thickness(0, 4, 0, 4) };
            _controls[key] = cb; host.Children.Add(cb);
            return cb;
        }

        /// <summary>
        /// Adds a labelled text box in a row with a 220-wide label column. A null value shows as
        /// empty.
        /// </summary>
        private TextBox Text(string key, string label, string value, Panel host, double width = 320)
        {
            var tb = new TextBox { Text = value ?? "", Width = width, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            _controls[key] = tb;
            host.Children.Add(PhUi.Row(L.T(label), tb, 220));
            return tb;
        }

        /// <summary>
        /// A multi-line box with one entry per line. A null sequence shows as empty, and Collect
        /// splits the text back with Lines.
        /// </summary>
        private TextBox Multi(string key, string label, IEnumerable<string> lines, Panel host, double height)
        {
            var tb = new TextBox { Text = string.Join(Environment.NewLine, lines ?? new string[0]),
                Width = 480, Height = height, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Top };
            _controls[key] = tb;
            // The row's first child is cast to TextBlock and aligned to the top, so the label
            // lines up with the first line of the tall box.
            var row = PhUi.Row(L.T(label), tb, 220);
            ((TextBlock)row.Children[0]).VerticalAlignment = VerticalAlignment.Top;
            host.Children.Add(row);
            return tb;
        }

        /// <summary>
        /// Options are shown by PhOption, and ValueOf reads the selected Value back.
        /// </summary>
        private ComboBox Combo(string key, string label, List<PhOption> options, string value, Panel host)
        {
            var cb = new ComboBox { ItemsSource = options, Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            // The case-insensitive match falls back to the first option. An empty options list
            // leaves nothing selected, and ValueOf then gives "".
            cb.SelectedItem = options.FirstOrDefault(o => string.Equals(o.Value, value, StringComparison.OrdinalIgnoreCase)) ?? options.FirstOrDefault();
            _controls[key] = cb;
            host.Children.Add(PhUi.Row(L.T(label), cb, 220));
            return cb;
        }

        /// <summary>
        /// Shared grid setup. Columns are added by each caller, and single full-row selection lets
        /// SelectedItem return the whole row item.
        /// </summary>
        private static DataGrid Grid(IEnumerable items)
        {
            return new DataGrid
            {
                ItemsSource = items, CanUserAddRows = true, AutoGenerateColumns = false,
                SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow,
                Margin = new Thickness(0, 4, 0, 0), MinHeight = 120
            };
        }

        // The drop-down columns come from the same PhOption lists the forms use.
        private static DataGridComboBoxColumn EnumColumn(string header, string path, List<PhOption> options, double width)
        {
            // The column writes the chosen PhOption's Value into the bound property and shows its
            // Text.
            return new DataGridComboBoxColumn
            {
                Header = header, ItemsSource = options, SelectedValuePath = "Value", DisplayMemberPath = "Text",
                SelectedValueBinding = new Binding(path), Width = width
            };
        }

        /// <summary>
        /// Up, Down and Delete for a grid and its source collection. Up and Down pass -1 and +1 to
        /// PhUi.Move.
        /// </summary>
        private static WrapPanel Toolbar<T>(ObservableCollection<T> items, DataGrid grid)
        {
            return new WrapPanel
            {
                Margin = new Thickness(0, 4, 0, 0),
                Children =
                {
                    PhUi.Tool(L.T("Common.Up"), delegate { PhUi.Move(items, grid, -1); }),
                    PhUi.Tool(L.T("Common.Down"), delegate { PhUi.Move(items, grid, 1); }),
                    PhUi.Tool(L.T("Common.Delete"), delegate { var x = grid.SelectedItem; if (x is T) items.Remove((T)x); })
                }
            };
        }

        /// <summary>
        /// The help text and toolbar are docked on top, and the grid, added last, fills the rest of
        /// the page.
        /// </summary>
        private static UIElement Page(string help, UIElement toolbar, UIElement grid)
        {
            var page = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            var head = new StackPanel();
            head.Children.Add(PhUi.Help(help));
            head.Children.Add(toolbar);
            DockPanel.SetDock(head, Dock.Top);
            page.Children.Add(head);
            page.Children.Add(grid);
            return page;
        }

        // Known vault owners go through the shared list picker; with none known, the owner is
        // typed in a plain prompt.
        private string Pick(IList<string> names)
        {
            // The typed answer is returned as is, with no check against any list.
            if (names == null || names.Count == 0)
                return PhUi.Ask(L.T("PH.Set.Owner"), L.T("Common.Name"), "");
            // The picker is owned by this window through its native handle. A cancelled or
            // non-string result comes back as null, which callers treat as no pick.
            return PhListPicker.Pick(L.T("PH.Set.Owner"), null, names.ToList(),
                new System.Windows.Interop.WindowInteropHelper(this).Handle) as string;
        }

        /// <summary>
        /// Splits on semicolons and line breaks, trims each entry and drops blanks, so "a; b;\n;c"
        /// gives ["a", "b", "c"].
        /// </summary>
        internal static List<string> SplitList(string s)
        {
            return (s ?? "").Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }
    }
}
