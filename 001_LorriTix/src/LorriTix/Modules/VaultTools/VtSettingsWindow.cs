/*
 * A modal WPF dialog edits a copy of VtSettings across five tabs: bulk, admin, columns, health and
 * users. Each tab sets a section object as its DataContext, so simple fields are bound directly.
 * Multi-line lists, the admin credentials and the rule grid are read back only by Collect. Save
 * runs Collect and sets Result. Import replaces Result with the file's settings but keeps the
 * admin account already stored, and export writes a collected copy with the admin account blanked.
 * Result is assigned only on those two paths, just before DialogResult closes the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.UI;

namespace LorriTix.Modules.VaultTools
{
    /// <summary>
    /// VaultTools settings: one editor with tabs per feature, plus profile export/import.
    /// </summary>
    internal sealed class VtSettingsWindow : SofaWindow
    {
        /// <summary>
        /// May be null. Buttons that need a live vault are then disabled, and the name pickers fall
        /// back to empty lists.
        /// </summary>
        private readonly EPDM.Interop.epdm.IEdmVault5 _vault;
        /// <summary>
        /// The tabs bind to this object's sections. Collect writes the unbound values back into it
        /// before returning a clone.
        /// </summary>
        private VtSettings _settings;

        /// <summary>
        /// These boxes are not bound. They hold one entry per line and are parsed with Lines in
        /// Collect.
        /// </summary>
        private TextBox _vars, _users, _groups, _required;
        private TextBlock _credState;
        private TextBox _adminUser;
        private PasswordBox _adminPassword;
        private DataGrid _rules;
        /// <summary>
        /// Its ItemsSource is replaced when column sets are loaded. Its editing combo is editable,
        /// so names not in the list can still be typed.
        /// </summary>
        private DataGridComboBoxColumn _setColumn;
        /// <summary>
        /// Filled by the load-sets button. The column receives a ToList copy, so ItemsSource gets a
        /// new list instance each time.
        /// </summary>
        private readonly List<string> _setNames = new List<string>();
        /// <summary>
        /// Passed as the second argument to every VtCrypto Protect and TryUnprotect call here. It
        /// is empty when there is no vault or reading Name throws.
        /// </summary>
        private readonly string _vaultName;

        /// <summary>
        /// Stays null unless Save or Import completed, so callers should read it only after a true
        /// dialog result.
        /// </summary>
        public VtSettings Result { get; private set; }

        public VtSettingsWindow(VtSettings settings, EPDM.Interop.epdm.IEdmVault5 vault)
        {
            _vault = vault;
            // Reading Name from the COM vault may throw, and the catch falls back to an empty name
            // instead of failing the dialog.
            try { _vaultName = vault?.Name ?? ""; } catch { _vaultName = ""; }
            // Works on the result of Clone rather than the passed object. A null argument starts
            // from a fresh VtSettings.
            _settings = (settings ?? new VtSettings()).Clone();
            Title = "VaultTools — " + L.T("Common.Settings");
            Width = 980;
            Height = 680;
            MinWidth = 760;
            MinHeight = 480;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            // Each tab builder also assigns the control fields Collect reads, such as _vars,
            // _users and _rules. All five must therefore be built here before Save or Export can
            // run.
            var tabs = new TabControl { Margin = new Thickness(16, 8, 16, 0) };
            tabs.Items.Add(new TabItem { Header = L.T("VT.Set.Bulk"), Content = BulkTab() });
            tabs.Items.Add(new TabItem { Header = L.T("VT.Set.Admin"), Content = AdminTab() });
            tabs.Items.Add(new TabItem { Header = L.T("VT.Set.Columns"), Content = ColumnsTab() });
            tabs.Items.Add(new TabItem { Header = L.T("VT.Set.Health"), Content = HealthTab() });
            tabs.Items.Add(new TabItem { Header = L.T("VT.Set.Users"), Content = UsersTab() });

            // LastChildFill is off so the final button is not stretched. Export and import stay on
            // the left, and the right-docked buttons are added later.
            var bar = new DockPanel { Margin = new Thickness(16, 10, 16, 14), LastChildFill = false };
            Button export = new Button { Content = L.T("Common.ExportProfile") };
            export.Click += (s, e) =>
            {
                // A null path means the save dialog was cancelled, so nothing is written.
                var p = FormDialog.PickSave("VaultTools-profile.json", L.T("Common.ProfileFilter") + "|*.json");
                if (p == null) return;
                Msg.Guard(() =>
                {
                    // Collect runs first, which also commits grid edits and updates _settings. The
                    // exported copy then has both admin fields cleared, so the profile file
                    // carries no admin account.
                    var x = Collect(); x.Admin.User = ""; x.Admin.Password = "";
                    SettingsStore.Export(x, p);
                });
            };
            Button import = new Button { Content = L.T("Common.ImportProfile"), Margin = new Thickness(8, 0, 0, 0) };
            import.Click += (s, e) =>
            {
                var p = FormDialog.PickOpen(null, L.T("Common.ProfileFilter") + "|*.json");
                if (p == null) return;
                Msg.Guard(() =>
                {
                    // The imported profile is normalized and then takes the protected user and
                    // password from the current settings, because exports carry none. Closing
                    // straight away means edits made in the open form are dropped.
                    var x = SettingsStore.Import<VtSettings>(p).Normalize();
                    x.Admin.User = _settings.Admin.User; x.Admin.Password = _settings.Admin.Password;
                    Result = x; DialogResult = true;
                });
            };
            Button ok = new Button
            {
                Content = L.T("Common.Save"),
                Style = (System.Windows.Style)Theme["PrimaryButton"],
                IsDefault = true
            };
            // Save builds Result from the current controls via Collect, and setting DialogResult
            // closes the window.
            ok.Click += (s, e) => Msg.Guard(() => { Result = Collect(); DialogResult = true; });
            Button cancel = new Button { Content = L.T("Common.Cancel"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            // Cancel is added before Save and both dock right, so Cancel sits at the far right
            // with Save to its left.
            DockPanel.SetDock(cancel, Dock.Right);
            DockPanel.SetDock(ok, Dock.Right);
            bar.Children.Add(export);
            bar.Children.Add(import);
            bar.Children.Add(cancel);
            bar.Children.Add(ok);

            var outer = new DockPanel();
            DockPanel.SetDock(bar, Dock.Bottom);
            outer.Children.Add(bar);
            outer.Children.Add(tabs);
            Content = outer;
        }

        // ------------------------------------------------------------------
        // tabs

        private UIElement BulkTab()
        {
            // Stack sets b as the DataContext, so paths like "ConfigMode" and "Extensions" resolve
            // against the bulk section.
            var b = _settings.Bulk;
            var panel = Stack(b);
            panel.Children.Add(Hint(L.T("VT.Set.BulkHelp")));

            // The variables are shown one per line. This box is unbound and is read back with
            // Lines in Collect.
            _vars = new TextBox { Text = string.Join(Environment.NewLine, b.Variables),
                AcceptsReturn = true, Height = 140, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                TextWrapping = TextWrapping.NoWrap };
            panel.Children.Add(Row(L.T("VT.Bulk.Variables"), _vars));

            // SelectedValuePath is "Key", so the bound ConfigMode receives "File", "Configs" or
            // "Both" while the localized label is displayed.
            var mode = new ComboBox { Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                DisplayMemberPath = "Value", SelectedValuePath = "Key",
                ItemsSource = new[]
                {
                    new KeyValuePair<string, string>("File", L.T("VT.Mode.File")),
                    new KeyValuePair<string, string>("Configs", L.T("VT.Mode.Configs")),
                    new KeyValuePair<string, string>("Both", L.T("VT.Mode.Both"))
                }.ToList() };
            mode.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty,
                new System.Windows.Data.Binding("ConfigMode"));
            panel.Children.Add(Row(L.T("VT.Bulk.ConfigMode"), mode));

            panel.Children.Add(Row(L.T("VT.Bulk.Extensions"), Text("Extensions")));
            panel.Children.Add(Check(L.T("VT.Bulk.Subfolders"), "IncludeSubfolders"));
            panel.Children.Add(Row(L.T("VT.Set.Comment"), Text("Comment")));
            return Scroll(panel);
        }

        private UIElement AdminTab()
        {
            var a = _settings.Admin;
            var panel = Stack(a);
            panel.Children.Add(Hint(L.T("VT.Set.AdminHelp")));

            panel.Children.Add(Header(L.T("VT.Set.AllowedWho")));
            _users = Multi(a.AllowedUsers);
            // SafeList turns a failed user lookup, or a null vault that makes it throw, into an
            // empty picker instead of breaking tab construction.
            panel.Children.Add(Row(L.T("VT.Set.AllowedUsers"), WithPicker(_users, SafeList(() => Sofa.Pdm.PdmVault.UserNames(_vault)))));
            _groups = Multi(a.AllowedGroups);
            panel.Children.Add(Row(L.T("VT.Set.AllowedGroups"), WithPicker(_groups, SafeList(() => Sofa.Pdm.PdmVault.GroupNames(_vault)))));
            panel.Children.Add(Hint(L.T("VT.Set.AllowedHint")));

            panel.Children.Add(Header(L.T("VT.Set.AdminAccount")));
            string u = null;
            // The stored user name is kept protected and is decrypted for display. When u comes
            // back null the box shows empty.
            if (!string.IsNullOrEmpty(a.User)) VtCrypto.TryUnprotect(a.User, _vaultName, out u);
            _adminUser = new TextBox { Text = u ?? "", Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            panel.Children.Add(Row(L.T("VT.Set.AdminUser"), _adminUser));
            // The password box is never prefilled. What is stored is reported by _credState, and
            // Collect and TestLogin treat an empty box as "use the stored one".
            _adminPassword = new PasswordBox { Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            panel.Children.Add(Row(L.T("VT.Set.AdminPassword"), _adminPassword));
            _credState = new TextBlock { Foreground = (System.Windows.Media.Brush)Theme["TextMuted"], Margin = new Thickness(230, 0, 0, 4), TextWrapping = TextWrapping.Wrap };
            // The text shows one of three states: nothing stored, stored and decryptable with this
            // vault name, or stored but not decryptable.
            _credState.Text = string.IsNullOrEmpty(a.Password) ? L.T("VT.Set.NoPassword")
                : (VtCrypto.TryUnprotect(a.Password, _vaultName, out string _) ? L.T("VT.Set.PasswordStored") : L.T("VT.Set.PasswordInvalid"));
            panel.Children.Add(_credState);

            // "Test login" logs in with the entered account; an empty password tests the saved one.
            var admBtn = new Button { Content = L.T("VT.Set.TestLogin"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(230, 2, 0, 6),
                IsEnabled = _vault != null };
            // TestLogin runs through Msg.Guard like the other actions here.
            admBtn.Click += (s, e) => Msg.Guard(TestLogin);
            panel.Children.Add(admBtn);

            panel.Children.Add(Hint(L.T("VT.Set.CryptoNote")));

            panel.Children.Add(Header(L.T("VT.Set.Options")));
            panel.Children.Add(Row(L.T("VT.Set.CommentTemplate"), Text("CommentTemplate")));
            panel.Children.Add(Check(L.T("VT.Set.AllowUndo"), "AllowUndoCheckOut"));
            panel.Children.Add(Check(L.T("VT.Set.AuditVault"), "AuditToVault"));
            panel.Children.Add(Check(L.T("VT.Set.AuditFile"), "AuditToFile"));
            panel.Children.Add(Hint(L.F("VT.Set.AuditHint", VtPdm.AuditDict, VtPdm.AuditFolder())));
            return Scroll(panel);
        }

        private void TestLogin()
        {
            var user = _adminUser.Text.Trim();
            var pass = _adminPassword.Password;
            // A typed password takes precedence. If none was typed, the stored one is decrypted,
            // and if that fails pass may end up empty, which leads to the warning below.
            if (string.IsNullOrEmpty(pass) && !string.IsNullOrEmpty(_settings.Admin.Password))
            {
                VtCrypto.TryUnprotect(_settings.Admin.Password, _vaultName, out pass);
            }
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
            {
                Msg.Warn(L.T("VT.Admin.NoCredentials"));
                return;
            }
            EPDM.Interop.epdm.IEdmVault5 v = null;
            try
            {
                // Opens a separate session under the entered account. The finally block always
                // calls Release, with v still null when opening threw.
                v = VtAdminTransition.OpenAdminSession(_vaultName, user, pass);
                var who = ((EPDM.Interop.epdm.IEdmUserMgr5)v).GetLoggedInUser();
                // The account counts as admin if it can edit either the user manager or the cards.
                // A successful login without either right still succeeds but appends a warning
                // line.
                bool admin = who.HasSysRight(EPDM.Interop.epdm.EdmSysRightFlags.EdmSysRight_EditUserMgr)
                             || who.HasSysRight(EPDM.Interop.epdm.EdmSysRightFlags.EdmSysRight_EditCards);
                Msg.Info(L.F("VT.Set.LoginOk", who.Name) + (admin ? "" : "\n\n" + L.T("VT.Set.LoginNotAdmin")));
            }
            catch (Exception ex) { Msg.Error(L.T("VT.Admin.LoginFailed"), ex); }
            finally { VtAdminTransition.Release(v); }
        }

        private UIElement ColumnsTab()
        {
            var c = _settings.Columns;
            var panel = Stack(c);
            panel.Children.Add(Check(L.T("VT.Set.ColumnsEnabled"), "Enabled"));
            panel.Children.Add(Hint(L.T("VT.Set.ColumnsHelp")));

            var loadSets = new Button { Content = L.T("VT.Set.LoadSets"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                IsEnabled = _vault != null, Margin = new Thickness(0, 4, 0, 6) };
            var info = new TextBlock { Foreground = (System.Windows.Media.Brush)Theme["TextMuted"], TextWrapping = TextWrapping.Wrap };
            loadSets.Click += (s, e) => Msg.Guard(() =>
            {
                // A null result is shown as "sets unsupported". Otherwise current receives the
                // name of the active set, and "-" is shown when there is none.
                var names = VtColumnSets.Names(_vault, out var current);
                if (names == null)
                {
                    info.Text = L.T("VT.Set.SetsUnsupported");
                    return;
                }
                _setNames.Clear();
                _setNames.AddRange(names);
                // Assigning a fresh list refreshes the combo column's choices for every row.
                _setColumn.ItemsSource = _setNames.ToList();
                info.Text = L.F("VT.Set.SetsLoaded", names.Count, current ?? "-") + "\n" + string.Join(", ", names);
            });
            panel.Children.Add(loadSets);
            panel.Children.Add(info);

            // The grid edits the live Rules list, so changes and added rows land in
            // _settings.Columns.Rules. Rows added through CanUserAddRows with a blank pattern are
            // removed later in Collect.
            _rules = new DataGrid
            {
                ItemsSource = c.Rules,
                AutoGenerateColumns = false,
                CanUserAddRows = true,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                Margin = new Thickness(0, 6, 0, 0)
            };
            // With the PropertyChanged trigger a checkbox click writes through at once rather than
            // waiting for the row to commit.
            _rules.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("Common.Enabled"),
                Binding = new System.Windows.Data.Binding("Enabled") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 60 });
            _rules.Columns.Add(new DataGridTextColumn { Header = L.T("VT.Set.Pattern"),
                Binding = new System.Windows.Data.Binding("Pattern"), Width = 320 });
            _rules.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("VT.Set.Subfolders"),
                Binding = new System.Windows.Data.Binding("IncludeSubfolders") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 90 });
            _setColumn = new DataGridComboBoxColumn
            {
                Header = L.T("VT.Set.ColumnSet"), Width = 260,
                ItemsSource = new List<string>(), TextBinding = new System.Windows.Data.Binding("ColumnSet")
            };
            // The editable combo, together with TextBinding, lets any typed set name be stored
            // even before sets are loaded.
            _setColumn.EditingElementStyle = new System.Windows.Style(typeof(ComboBox))
            { Setters = { new System.Windows.Setter(ComboBox.IsEditableProperty, true) } };
            _rules.Columns.Add(_setColumn);

            var rulesBar = new WrapPanel();
            var removeRule = new Button { Content = L.T("Common.Delete"), Style = (System.Windows.Style)Theme["ToolButton"] };
            removeRule.Click += (s, e) =>
            {
                if (_rules.SelectedItem is VtColumnRule r)
                {
                    // The pending row edit is committed before removing the row. Items.Refresh is
                    // needed because Rules is a plain List that raises no change notifications.
                    _rules.CommitEdit(DataGridEditingUnit.Row, true);
                    ((System.Collections.IList)_rules.ItemsSource).Remove(r);
                    _rules.Items.Refresh();
                }
            };
            rulesBar.Children.Add(removeRule);
            var layout = new DockPanel();
            // The options panel and button bar dock at the top so the grid fills the remaining
            // height and scrolls itself. This is why this tab is not wrapped in Scroll.
            DockPanel.SetDock(panel, Dock.Top);
            DockPanel.SetDock(rulesBar, Dock.Top);
            layout.Children.Add(panel);
            layout.Children.Add(rulesBar);
            layout.Children.Add(_rules);
            return layout;
        }

        private UIElement HealthTab()
        {
            var h = _settings.Health;
            var panel = Stack(h);
            panel.Children.Add(Check(L.T("VT.Health.CheckedOut"), "CheckedOut"));
            panel.Children.Add(Check(L.T("VT.Health.MissingRefs"), "MissingReferences"));
            panel.Children.Add(Row(L.T("VT.Set.RefExtensions"), Text("ReferenceExtensions")));
            panel.Children.Add(Check(L.T("VT.Health.Duplicates"), "Duplicates"));
            panel.Children.Add(Row(L.T("VT.Set.DupExtensions"), Text("DuplicateExtensions")));
            panel.Children.Add(Check(L.T("VT.Health.EmptyFolders"), "EmptyFolders"));
            panel.Children.Add(Check(L.T("VT.Health.LocalCache"), "LocalCache"));
            panel.Children.Add(Check(L.T("VT.Health.MissingVars"), "MissingVariables"));
            _required = Multi(h.RequiredVariables);
            panel.Children.Add(Row(L.T("VT.Set.RequiredVars"), _required));
            panel.Children.Add(Row(L.T("VT.Set.RequiredExtensions"), Text("RequiredExtensions")));
            return Scroll(panel);
        }

        private UIElement UsersTab()
        {
            var u = _settings.Users;
            var panel = Stack(u);
            panel.Children.Add(Check(L.T("VT.Users.FolderPermsShort"), "FolderPermissions"));
            // FolderDepth is bound as text in a narrow box and updates on each keystroke like the
            // other Text fields.
            panel.Children.Add(Row(L.T("VT.Users.Depth"), Text("FolderDepth", 80)));
            panel.Children.Add(Check(L.T("VT.Users.Explicit"), "OnlyExplicitPermissions"));
            panel.Children.Add(Check(L.T("VT.Users.StatePerms"), "StatePermissions"));
            panel.Children.Add(Check(L.T("VT.Users.TransitionPerms"), "TransitionPermissions"));
            return Scroll(panel);
        }

        private VtSettings Collect()
        {
            try
            {
                // Commits the cell and then the row so an edit still in progress reaches Rules
                // before filtering. Any failure is swallowed so saving can go on.
                _rules.CommitEdit(DataGridEditingUnit.Cell, true);
                _rules.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch { }
            // Lines splits on CR, LF and ';', trims, drops empties and removes duplicates ignoring
            // case. For example "A; b\r\n a" becomes ["A", "b"].
            _settings.Bulk.Variables = Lines(_vars.Text);
            _settings.Admin.AllowedUsers = Lines(_users.Text);
            _settings.Admin.AllowedGroups = Lines(_groups.Text);
            _settings.Health.RequiredVariables = Lines(_required.Text);
            // Admin credentials — a blank username clears the stored pair
            var user = _adminUser.Text.Trim();
            // The user name is stored protected under the vault name. A blank user is stored as an
            // empty string.
            _settings.Admin.User = string.IsNullOrEmpty(user) ? "" : VtCrypto.Protect(user, _vaultName);
            // A blank password box means "keep what is stored" — only overwrite when something was typed.
            if (string.IsNullOrEmpty(user)) _settings.Admin.Password = "";
            else if (_adminPassword.Password.Length > 0) _settings.Admin.Password = VtCrypto.Protect(_adminPassword.Password, _vaultName);
            // Drops null rules and rules whose pattern is blank or whitespace, for example a new
            // grid row that was never filled in.
            _settings.Columns.Rules = _settings.Columns.Rules.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Pattern)).ToList();
            // Rules is now a new list object, so the grid is rebound to it to keep later edits and
            // deletes on the saved list.
            _rules.ItemsSource = _settings.Columns.Rules;
            // Returns a clone of the updated settings rather than _settings itself.
            return _settings.Clone();
        }

        // ------------------------------------------------------------------
        // helpers

        private static List<string> Lines(string s)
            => (s ?? "").Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// Any exception from the lookup yields an empty list, so a missing vault or a failed query
        /// just leaves the picker without choices.
        /// </summary>
        private static List<string> SafeList(Func<List<string>> f)
        {
            try { return f(); } catch { return new List<string>(); }
        }

        /// <summary>
        /// The display counterpart of Lines: values are joined one per line, and null shows an
        /// empty box.
        /// </summary>
        private static TextBox Multi(IEnumerable<string> values)
            => new TextBox
            {
                Text = string.Join(Environment.NewLine, values ?? new string[0]),
                AcceptsReturn = true, Height = 80,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

        // The picker writes a chosen name into the text box beside it, and only if it is not already there.
        private static UIElement WithPicker(TextBox target, List<string> options)
        {
            var dock = new DockPanel();
            var pick = new ComboBox
            {
                Width = 200, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top,
                ItemsSource = options, ToolTip = L.T("VT.Set.PickToAdd")
            };
            pick.SelectionChanged += (s, e) =>
            {
                // The duplicate test runs through Lines and ignores case, so "alice" is not added
                // when "Alice" is listed. The final Trim removes the leading newline when the box
                // was empty.
                if (pick.SelectedItem is string picked && !Lines(target.Text).Contains(picked, StringComparer.OrdinalIgnoreCase))
                    target.Text = (target.Text.TrimEnd() + Environment.NewLine + picked).Trim();
                // Clearing the selection lets the same name be picked again. The SelectionChanged
                // this raises carries a null item, which the string test skips.
                pick.SelectedItem = null;
            };
            // The picker docks right and the text box fills the remaining width.
            DockPanel.SetDock(pick, Dock.Right);
            dock.Children.Add(pick);
            dock.Children.Add(target);
            return dock;
        }

        /// <summary>
        /// The DataContext is set here so every binding in the tab resolves against the given
        /// section object.
        /// </summary>
        private static StackPanel Stack(object dataContext)
            => new StackPanel { Margin = new Thickness(4, 8, 4, 4), DataContext = dataContext };

        private static ScrollViewer Scroll(UIElement content)
            => new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        /// <summary>
        /// Upper-cases the header with the localization culture rather than the thread culture.
        /// </summary>
        private static TextBlock Header(string text)
            => new TextBlock { Text = text.ToUpper(L.Culture), Style = (System.Windows.Style)Theme["SectionHeader"] };

        private static TextBlock Hint(string text)
            => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap,
                Foreground = (System.Windows.Media.Brush)Theme["TextMuted"], Margin = new Thickness(0, 2, 0, 6) };

        /// <summary>
        /// Labels are a fixed 230 wide. The credential state text and Test login button use a left
        /// margin of 230 to line up with the editors.
        /// </summary>
        private static UIElement Row(string label, UIElement editor)
            => new DockPanel
            {
                Margin = new Thickness(0, 3, 0, 3),
                Children = { new TextBlock { Text = label, Width = 230, Style = (System.Windows.Style)Theme["FieldLabel"], VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 0, 0) }, editor }
            };

        private static TextBox Text(string path, double width = double.NaN)
        {
            // A NaN width, the default, stretches the box. An explicit width left-aligns it.
            var t = new TextBox { Width = width, HorizontalAlignment = double.IsNaN(width) ? System.Windows.HorizontalAlignment.Stretch : System.Windows.HorizontalAlignment.Left };
            t.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            return t;
        }

        private static CheckBox Check(string label, string path)
        {
            var c = new CheckBox { Content = label, Margin = new Thickness(0, 3, 0, 3) };
            // The binding has no UpdateSourceTrigger, so it uses the default for IsChecked.
            c.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(path));
            return c;
        }
    }
}
