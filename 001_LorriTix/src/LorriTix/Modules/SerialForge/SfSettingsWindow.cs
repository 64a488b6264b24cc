/*
 * Builds a WPF dialog that edits a SerialForge settings object. The constructor normalizes the
 * incoming settings and copies its schemes, folder patterns, templates, rules and state triggers
 * into observable collections. It then builds seven tabs and a footer of actions. Grids and detail
 * forms edit those collections and the bound sub-objects (triggers, store, options). Collect
 * copies the collections back into the settings, drops unusable rows and normalizes the result.
 * Validation, save, export, seeding, counter refresh and loading the example all run Collect
 * before they act. Save, import and load-example hand a settings object to the admin services and
 * set DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.UI;
using Sofa.Core.Util;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>SerialForge ayarlari penceresi.</summary>
    internal sealed class SfSettingsWindow : SofaWindow
    {
        /// <summary>
        /// Working settings. Not readonly because Collect replaces it with the normalized result,
        /// so code must read the field at the time of use.
        /// </summary>
        private SfSettings _s;
        private readonly ISfAdminServices _svc;
        /// <summary>
        /// Non-blank scheme ids, shared as the choices of the editable Scheme combos on the
        /// Templates and Rules tabs. It is refilled in place so the bound combos keep the same
        /// collection instance.
        /// </summary>
        private readonly ObservableCollection<string> _schemeIds = new ObservableCollection<string>();
        /// <summary>
        /// Editable copies of the settings lists. Grid and master/detail actions that add, remove
        /// or reorder items change only these collections until Collect assigns them back to _s.
        /// </summary>
        private readonly ObservableCollection<SfScheme> _schemes;
        private readonly ObservableCollection<SfFolderPattern> _patterns;
        private readonly ObservableCollection<SfFolderTemplate> _templates;
        private readonly ObservableCollection<SfRule> _rules;
        private readonly ObservableCollection<SfStateTrigger> _states;
        /// <summary>
        /// Read-only counter listing from the store, filled only by RefreshCounters.
        /// </summary>
        private ObservableCollection<SfCounterInfo> _counters = new ObservableCollection<SfCounterInfo>();
        /// <summary>
        /// Created by StorageTab during construction. Save and TestSql read its Password directly,
        /// because the password text is not bound to the settings.
        /// </summary>
        private PasswordBox _pw;

        public SfSettingsWindow(SfSettings settings, ISfAdminServices services)
        {
            // Runs before any title or tab text is built below.
            SerialForgeModule.RegisterTexts();
            // A null argument is replaced by an empty settings object before normalization.
            _s = SfDefaults.Normalize(settings ?? new SfSettings(), L.IsTurkish);
            _svc = services;
            // The vault name is added only when services exist. SafeVault turns a throwing getter
            // into "?", so the window still opens.
            Title = "SerialForge — " + L.T("Common.Settings") + (_svc != null ? " (" + SafeVault() + ")" : "");
            Width = 1120;
            Height = 720;
            MinWidth = 860;
            MinHeight = 520;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            _schemes = new ObservableCollection<SfScheme>(_s.Schemes);
            _patterns = new ObservableCollection<SfFolderPattern>(_s.FolderPatterns);
            _templates = new ObservableCollection<SfFolderTemplate>(_s.FolderTemplates);
            _rules = new ObservableCollection<SfRule>(_s.Rules);
            _states = new ObservableCollection<SfStateTrigger>(_s.Triggers.StateTriggers);
            // Seeds the id list so the Scheme combos built by the tab methods start with the
            // current ids.
            RefreshSchemeIds();

            TabControl tabs = new TabControl { Margin = new Thickness(16, 10, 16, 0) };
            tabs.Items.Add(new TabItem { Header = L.T("SF.Tab.Schemes"), Content = SchemesTab() });
            tabs.Items.Add(new TabItem { Header = L.T("SF.Tab.FolderValues"), Content = PatternsTab() });
            tabs.Items.Add(new TabItem { Header = L.T("SF.Tab.Templates"), Content = TemplatesTab() });
            tabs.Items.Add(new TabItem { Header = L.T("SF.Tab.Rules"), Content = RulesTab() });
            tabs.Items.Add(new TabItem { Header = L.T("SF.Tab.Triggers"), Content = TriggersTab() });
            tabs.Items.Add(new TabItem { Header = L.T("SF.Tab.Storage"), Content = StorageTab() });
            tabs.Items.Add(new TabItem { Header = L.T("SF.Tab.Options"), Content = OptionsTab() });
            // SelectionChanged bubbles up from inner selectors such as grids, combos and list
            // boxes, so the Source check limits the refresh to real tab switches. Ids typed on the
            // Schemes tab reach the combos once another tab is selected.
            tabs.SelectionChanged += delegate(object s, SelectionChangedEventArgs e) { if (e.Source == tabs) RefreshSchemeIds(); };

            DockPanel footer = new DockPanel { Margin = new Thickness(16, 10, 16, 14), LastChildFill = false };
            Button export = SfUi.Btn(L.T("Common.ExportProfile"), ExportProfile, false);
            Button import = SfUi.Btn(L.T("Common.ImportProfile"), ImportProfile, false);
            Button validate = SfUi.Btn(L.T("SF.Validate"), delegate { ShowValidation(false); }, false);
            Button example = SfUi.Btn(L.T("SF.LoadExample"), LoadExample, false);
            // Save is not IsDefault, so pressing Enter inside a grid or text box does not start
            // saving. Cancel is IsCancel, so Escape triggers it.
            Button save = new Button { Content = L.T("Common.Save"), Style = (Style)Theme["PrimaryButton"], IsDefault = false };
            save.Click += delegate { Msg.Guard(Save); };
            Button cancel = new Button { Content = L.T("Common.Cancel"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            DockPanel.SetDock(cancel, Dock.Right);
            DockPanel.SetDock(save, Dock.Right);
            footer.Children.Add(export);
            footer.Children.Add(import);
            footer.Children.Add(validate);
            footer.Children.Add(example);
            // Right-docked children stack inward from the edge in the order they are added, so
            // Cancel sits at the far right with Save just left of it. LastChildFill false keeps
            // Save from stretching, and the other four buttons stay on the left.
            footer.Children.Add(cancel);
            footer.Children.Add(save);

            DockPanel root = new DockPanel();
            DockPanel.SetDock(footer, Dock.Bottom);
            // The footer is added before the tabs so the tab control, as the last child, fills the
            // remaining space.
            root.Children.Add(footer);
            root.Children.Add(tabs);
            Content = root;
        }

        /// <summary>
        /// Returns "?" when reading VaultName throws. It is only called when _svc is non-null.
        /// </summary>
        private string SafeVault() { try { return _svc.VaultName; } catch { return "?"; } }

        /// <summary>
        /// Rebuilds the shared id list from the current scheme rows, skipping blank ids and keeping
        /// duplicates. For example, ids "A", " " and "B" give the list A, B.
        /// </summary>
        private void RefreshSchemeIds()
        {
            List<string> ids = _schemes.Select(x => x.Id).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            _schemeIds.Clear();
            foreach (string x in ids) _schemeIds.Add(x);
        }

        /// <summary>
        /// Runs a service query for a picker. Without services it returns an empty list. If the
        /// query throws, it shows the innermost exception message and returns an empty list, so the
        /// picker still opens.
        /// </summary>
        private List<string> Safe(Func<List<string>> f)
        {
            if (_svc == null) return new List<string>();
            try { return f(); } catch (Exception e) { Msg.Warn(e.GetBaseException().Message); return new List<string>(); }
        }

        /// <summary>
        /// Horizontal scrolling is disabled so wrapped content follows the window width. The right
        /// padding keeps content clear of the vertical scrollbar.
        /// </summary>
        private static ScrollViewer Scroll(UIElement content)
        {
            return new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new Thickness(0, 0, 8, 0) };
        }

        /// <summary>Metin kutusu + (Vault'tan sec) dugmesi; sonuc '; ' ile ayrilmis metin.</summary>
        private UIElement ListPick(string path, Func<List<string>> options, string title)
        {
            TextBox tb = SfUi.ListText(path);
            Button pick = new Button { Content = L.T("SF.Pick"), Margin = new Thickness(6, 0, 0, 0) };
            pick.Click += delegate
            {
                Msg.Guard(delegate
                {
                    // Existing entries are handed to the picker as the current selection.
                    List<string> cur = SfRuleMatcher.SplitList(tb.Text).ToList();
                    List<string> sel = SfUi.PickMany(title, Safe(options), cur);
                    // A null result means the picker was cancelled, and the text is left
                    // unchanged.
                    if (sel == null) return;
                    tb.Text = string.Join("; ", sel);
                    // Metin bu pencerenin koduyla degistiginde binding kaynagi otomatik guncellenmez.
                    BindingExpression be = tb.GetBindingExpression(TextBox.TextProperty);
                    if (be != null) be.UpdateSource();
                });
            };
            // The button is docked first so the text box, added last, fills the remaining width.
            DockPanel d = new DockPanel();
            DockPanel.SetDock(pick, Dock.Right);
            d.Children.Add(pick);
            d.Children.Add(tb);
            return d;
        }

        // ---------- Semalar ----------

        private UIElement SchemesTab()
        {
            // Columns bind by property name to SfScheme members. Mode and Source are edited as
            // enum columns.
            DataGrid grid = SfUi.Table(_schemes, true);
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Id"), "Id", 90));
            grid.Columns.Add(SfUi.TextColumn(L.T("Common.Name"), "Name", 130));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Pattern"), "Pattern", 210));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.CounterName"), "CounterName", 90));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Scope"), "CounterScope", 120));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Start"), "Start", 60));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Step"), "Step", 50));
            grid.Columns.Add(SfUi.EnumColumn<SfAllocMode>(L.T("SF.Mode"), "Mode", 110));
            grid.Columns.Add(SfUi.EnumColumn<SfCounterSource>(L.T("SF.Source"), "Source", 110));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.PdmSerial"), "PdmSerialName", 110));
            grid.Columns.Add(SfUi.TextColumn(L.T("Common.Description"), "Description", 160));

            // Secili semayi ornek captures ile test et.
            TextBox sample = new TextBox { Text = "Project=PRJ-001; Product=PRJ-001.003; Var:AssemblyType=Main; Input:Title=Demo; Ext=sldprt" };
            TextBlock result = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), FontFamily = new FontFamily("Consolas") };
            // After each move the moved row is selected again, so repeated clicks keep moving the
            // same scheme.
            StackPanel tools = SfUi.Row(
                SfUi.Tool(L.T("Common.Up"), delegate { SfScheme x = grid.SelectedItem as SfScheme; if (x != null) { SfUi.Move(_schemes, x, -1); grid.SelectedItem = x; } }),
                SfUi.Tool(L.T("Common.Down"), delegate { SfScheme x = grid.SelectedItem as SfScheme; if (x != null) { SfUi.Move(_schemes, x, 1); grid.SelectedItem = x; } }),
                SfUi.Tool(L.T("Common.Delete"), delegate { SfScheme x = grid.SelectedItem as SfScheme; if (x != null && Msg.Confirm(L.T("Common.ConfirmDelete"))) _schemes.Remove(x); }),
                SfUi.Tool(L.T("SF.SerialNames"), delegate
                {
                    // Only the first picked serial name is used. It switches the selected scheme
                    // to the PdmSerial source with MaxPlusOne mode. If no row is selected, the
                    // pick has no effect.
                    List<string> names = Safe(() => _svc.SerialNames());
                    List<string> sel = SfUi.PickMany(L.T("SF.PdmSerial"), names, null);
                    if (sel != null && sel.Count > 0)
                    {
                        SfScheme x = grid.SelectedItem as SfScheme;
                        // The properties are set in code, so Items.Refresh redraws the rows to
                        // show the new values.
                        if (x != null) { x.PdmSerialName = sel[0]; x.Source = SfCounterSource.PdmSerial; x.Mode = SfAllocMode.MaxPlusOne; grid.Items.Refresh(); }
                    }
                }));

            DockPanel holder = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            TextBlock help = SfUi.Help(L.T("SF.SchemesHelp"));
            TextBlock tokens = new TextBlock { Text = L.T("SF.TokensHelp"), TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Theme["TextMuted"], FontSize = 11, Margin = new Thickness(0, 0, 0, 6) };
            StackPanel test = new StackPanel();
            test.Children.Add(SfUi.Header(L.T("SF.TestHeader")));
            test.Children.Add(SfUi.Form(new ValueTuple<string, UIElement>(L.T("SF.SampleValues"), sample)));
            test.Children.Add(SfUi.Row(SfUi.Btn(L.T("SF.Test"), delegate
            {
                // The test runs on the grid's selected row and shows a prompt when no row is
                // selected.
                SfScheme sc = grid.SelectedItem as SfScheme;
                if (sc == null) { result.Text = L.T("SF.SelectRow"); return; }
                result.Text = TestScheme(sc, sample.Text);
            })));
            test.Children.Add(result);

            DockPanel.SetDock(help, Dock.Top);
            DockPanel.SetDock(tokens, Dock.Top);
            DockPanel.SetDock(tools, Dock.Top);
            DockPanel.SetDock(test, Dock.Bottom);
            holder.Children.Add(help);
            holder.Children.Add(tokens);
            holder.Children.Add(tools);
            holder.Children.Add(test);
            // Help, tokens and tools are docked top and the test panel bottom. The grid, added
            // last, takes the space between them.
            holder.Children.Add(grid);
            return holder;
        }

        /// <summary>
        /// Bir semayi ornek verilerle dener. sample satirlari:
        /// "Project=PRJ-001; Var:AssemblyType=Main; Input:Title=Demo; Ext=sldprt; &lt;ozel&gt; = deger"
        /// </summary>
        internal static string TestScheme(SfScheme sc, string samples)
        {
            // Time and user name are taken live from this machine, so the preview reflects the
            // moment it is run.
            SfContext ctx = new SfContext { Now = DateTime.Now, User = Environment.UserName };
            Dictionary<string, string> vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each sample key is routed by prefix. Var: keys become variables, Input: keys go to
            // Inputs, Ext sets the extension, and any other key becomes a capture. Prefix checks
            // ignore case, and a repeated key keeps its last value.
            foreach (KeyValuePair<string, string> kv in SfContext.ParseMap(samples))
            {
                // Substring(4) and Substring(6) strip "Var:" and "Input:". For example,
                // "Var:AssemblyType=Main" stores AssemblyType=Main, and "Ext=.SLDPRT" becomes the
                // extension "sldprt".
                if (kv.Key.StartsWith("Var:", StringComparison.OrdinalIgnoreCase)) vars[kv.Key.Substring(4)] = kv.Value;
                else if (kv.Key.StartsWith("Input:", StringComparison.OrdinalIgnoreCase)) ctx.Inputs[kv.Key.Substring(6)] = kv.Value;
                else if (string.Equals(kv.Key, "Ext", StringComparison.OrdinalIgnoreCase)) ctx.Extension = kv.Value.TrimStart('.').ToLowerInvariant();
                else ctx.Captures[kv.Key] = kv.Value;
            }
            // File and folder lookups both read the same sample variable map, and the file lookup
            // ignores its second argument. Lookup ignores case, and an unknown name yields null.
            ctx.FileVar = (n, c) => { string v; return vars.TryGetValue(n, out v) ? v : null; };
            ctx.FolderVar = n => { string v; return vars.TryGetValue(n, out v) ? v : null; };
            // Type codes come from a new SfOptions, i.e. its default value, not from the Options
            // tab being edited.
            ctx.TypeCodes = SfContext.ParseMap(new SfOptions().TypeCodes);
            // Missing-value and template-format errors become a one-line message. Exceptions of
            // other types are not caught here.
            try
            {
                SfTemplate t = SfTemplate.Parse(sc.Pattern);
                // A null scope is parsed as empty text. An empty rendered scope is reported as the
                // global scope below.
                string scope = SfTemplate.Parse(sc.CounterScope ?? "").Render(ctx, null, true);
                // Two consecutive allocations are previewed: Start and Start plus Step, with a
                // step of zero or less treated as 1. For example, Start 100 with Step 0 gives 100
                // and 101, and with Step 5 gives 100 and 105.
                SfAllocated a = new SfAllocated { Number = sc.Start };
                SfAllocated b = new SfAllocated { Number = sc.Start + (sc.Step <= 0 ? 1 : sc.Step) };
                // For PDM serial sources both allocations get the same bracketed serial name as
                // their Text.
                if (sc.Source == SfCounterSource.PdmSerial) { a.Text = "[" + sc.PdmSerialName + "]"; b.Text = a.Text; }
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // The second rendering and the counter line are added only when the pattern
                // contains a counter. The regex line is always added.
                sb.AppendLine(t.Render(ctx, a, true) + (t.HasCounter ? "   →   " + t.Render(ctx, b, true) : ""));
                if (t.HasCounter)
                    sb.AppendLine(L.F("SF.TestCounter", sc.EffectiveCounter, scope.Length == 0 ? L.T("SF.GlobalScope") : scope, L.T("SF.Enum.SfAllocMode." + sc.Mode)));
                sb.Append("Regex: " + t.ToRegex(null));
                return sb.ToString();
            }
            catch (SfMissingValueException e) { return L.F("SF.Err.MissingValue", e.Token); }
            catch (FormatException e) { return L.F("SF.Err.BadTemplate", e.Message); }
        }

        // ---------- Klasor degerleri ----------

        private UIElement PatternsTab()
        {
            DataGrid grid = SfUi.Table(_patterns, true);
            // The Enabled checkbox column binds directly, and the remaining columns are text.
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("Common.Enabled"), Binding = new System.Windows.Data.Binding("Enabled"), Width = 70 });
            grid.Columns.Add(SfUi.TextColumn(L.T("Common.Name"), "Name", 160));
            grid.Columns.Add(SfUi.TextColumn("Regex", "Regex", 420));

            TextBox path = new TextBox { Text = @"Projects\PRJ-001\PRJ-001.003\CAD" };
            TextBlock result = new TextBlock { TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 4, 0, 0) };
            StackPanel test = new StackPanel();
            test.Children.Add(SfUi.Header(L.T("SF.TestHeader")));
            test.Children.Add(SfUi.Form(new ValueTuple<string, UIElement>(L.T("SF.SamplePath"), path)));
            test.Children.Add(SfUi.Row(SfUi.Btn(L.T("SF.Test"), delegate
            {
                ISfFolder f = null;
                // Splits the sample path on either slash kind and drops empty segments. Each new
                // virtual folder receives the previous one as its second argument, so f ends as
                // the last segment. For example, "Projects\PRJ-001\CAD" ends at CAD, built after
                // PRJ-001 and Projects. An empty path leaves f null.
                foreach (string p in (path.Text ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)) f = new SfVirtualFolder(p.Trim(), f);
                // Passes the current, unsaved pattern rows, so edits can be tested before saving.
                Dictionary<string, string> caps = SfCaptures.FromFolders(f, _patterns.ToList());
                // Each capture is shown on its own line as "{Key} = value".
                result.Text = caps.Count == 0 ? L.T("SF.NoCaptures") : string.Join("\n", caps.Select(kv => "{" + kv.Key + "} = " + kv.Value));
            })));
            test.Children.Add(result);

            DockPanel holder = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            TextBlock help = SfUi.Help(L.T("SF.PatternsHelp"));
            DockPanel.SetDock(help, Dock.Top);
            DockPanel.SetDock(test, Dock.Bottom);
            holder.Children.Add(help);
            holder.Children.Add(test);
            holder.Children.Add(grid);
            return holder;
        }

        // ---------- Klasor Sablonlari / Kurallar ----------

        /// <summary>Ustta liste, altta secili ogenin ayar alani.</summary>
        private UIElement MasterDetail<T>(ObservableCollection<T> items, string displayPath, Func<T> create,
            Func<T, T> clone, FrameworkElement detail, string help) where T : class
        {
            // The detail panel's DataContext follows the list selection, so every binding inside
            // it targets the selected item. With no selection the panel is disabled.
            ListBox list = new ListBox { ItemsSource = items, DisplayMemberPath = displayPath, MinWidth = 220 };
            // The panel starts empty and disabled until an item is selected.
            detail.DataContext = null;
            detail.IsEnabled = false;
            list.SelectionChanged += delegate
            {
                detail.DataContext = list.SelectedItem;
                detail.IsEnabled = list.SelectedItem != null;
            };
            // Ad degisince listedeki gorunen metin de guncellensin.
            detail.LostFocus += delegate (object s, RoutedEventArgs e)
            {
                // LostFocus bubbles from inner controls, so one handler covers the whole panel.
                // Only a text box whose binding path equals displayPath (MenuTitle for templates,
                // Name for rules) triggers the refresh.
                TextBox tb = e.OriginalSource as TextBox;
                if (tb != null && tb.GetBindingExpression(TextBox.TextProperty)?.ParentBinding?.Path?.Path == displayPath) list.Items.Refresh();
            };

            WrapPanel tools = new WrapPanel();
            // A new item is appended and selected so its form opens immediately.
            tools.Children.Add(SfUi.Tool(L.T("Common.Add"), delegate { T x = create(); items.Add(x); list.SelectedItem = x; }));
            // The clone is inserted right after the original and selected.
            tools.Children.Add(SfUi.Tool(L.T("Common.Copy"), delegate { T x = list.SelectedItem as T; if (x == null) return; T c = clone(x); items.Insert(items.IndexOf(x) + 1, c); list.SelectedItem = c; }));
            // Removing the selected item clears the list selection, which disables the detail
            // panel through the handler above.
            tools.Children.Add(SfUi.Tool(L.T("Common.Delete"), delegate { T x = list.SelectedItem as T; if (x != null && Msg.Confirm(L.T("Common.ConfirmDelete"))) items.Remove(x); }));
            tools.Children.Add(SfUi.Tool("▲", delegate { T x = list.SelectedItem as T; if (x != null) { SfUi.Move(items, x, -1); list.SelectedItem = x; } }, L.T("Common.Up")));
            tools.Children.Add(SfUi.Tool("▼", delegate { T x = list.SelectedItem as T; if (x != null) { SfUi.Move(items, x, 1); list.SelectedItem = x; } }, L.T("Common.Down")));

            DockPanel left = new DockPanel { Width = 250, Margin = new Thickness(0, 0, 12, 0) };
            DockPanel.SetDock(tools, Dock.Top);
            left.Children.Add(tools);
            left.Children.Add(list);

            DockPanel body = new DockPanel();
            DockPanel.SetDock(left, Dock.Left);
            body.Children.Add(left);
            body.Children.Add(Scroll(detail));

            DockPanel holder = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            TextBlock h = SfUi.Help(help);
            DockPanel.SetDock(h, Dock.Top);
            holder.Children.Add(h);
            holder.Children.Add(body);
            // Selecting the first item after the handlers are attached makes the SelectionChanged
            // handler fill the detail panel.
            if (items.Count > 0) list.SelectedIndex = 0;
            return holder;
        }

        /// <summary>
        /// Deep copy by a JSON round trip, so the clone gets its own nested lists rather than
        /// sharing the original's. A null result falls back to a new default instance.
        /// </summary>
        private static T CloneJson<T>(T x) where T : new()
        {
            T a = Json.Deserialize<T>(Json.Serialize(x));
            return a == null ? new T() : a;
        }

        /// <summary>
        /// ItemsSource is bound by path against the detail DataContext, so the grid shows the
        /// variable list of the selected template or rule. The Scope column is added only when
        /// withScope is true.
        /// </summary>
        private DataGrid VarGrid(string path, bool withScope)
        {
            DataGrid grid = SfUi.Table(null, true);
            grid.SetBinding(ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding(path));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Variable"), "Variable", 180));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Template"), "Template", 300));
            if (withScope) grid.Columns.Add(SfUi.EnumColumn<SfVarScope>(L.T("SF.Scope"), "Scope", 170));
            return grid;
        }

        private Button AddVariablesButton(DataGrid varGrid, Func<object> owner, Func<object, List<SfVarAssign>> list, string defaultTemplate)
        {
            return SfUi.Tool(L.T("SF.AddVaultVars"), delegate
            {
                // With nothing selected in the list, the button does nothing.
                object o = owner();
                if (o == null) return;
                List<string> vars = SfUi.PickMany(L.T("SF.Variable"), Safe(() => _svc.Variables()), null);
                if (vars == null) return;
                List<SfVarAssign> cur = list(o);
                // Appends an assignment for each picked variable not already in the list,
                // comparing names without case. The Where is evaluated lazily while cur grows, so
                // a name picked twice in different case is also added only once. For example,
                // existing "Title" plus picks "title", "Rev", "REV" adds only Rev, using the
                // default template.
                foreach (string v in vars.Where(v => !cur.Any(x => string.Equals(x.Variable, v, StringComparison.OrdinalIgnoreCase))))
                    cur.Add(new SfVarAssign { Variable = v, Template = defaultTemplate });
                // The owner's list is a plain List changed in code, so the grid needs
                // Items.Refresh to show the new rows.
                varGrid.Items.Refresh();
            });
        }

        private UIElement TemplatesTab()
        {
            StackPanel detail = new StackPanel();
            // Template variables are edited without a scope column.
            DataGrid vars = VarGrid("FolderVariables", false);
            detail.Children.Add(SfUi.Form(
                new ValueTuple<string, UIElement>(L.T("SF.Id"), SfUi.Text("Id")),
                new ValueTuple<string, UIElement>(L.T("SF.MenuTitle"), SfUi.Text("MenuTitle")),
                new ValueTuple<string, UIElement>(L.T("SF.Scheme"), SfUi.EditableCombo("SchemeId", _schemeIds)),
                new ValueTuple<string, UIElement>(L.T("SF.ParentNameRegex"), SfUi.Text("ParentNameRegex")),
                new ValueTuple<string, UIElement>(L.T("SF.ParentPathRegex"), SfUi.Text("ParentPathRegex")),
                new ValueTuple<string, UIElement>(L.T("SF.InputFields"), SfUi.Text("InputFields")),
                new ValueTuple<string, UIElement>(L.T("SF.SubFolders"), SfUi.Text("SubFolders", true, 110)),
                new ValueTuple<string, UIElement>(null, SfUi.Check("Confirm", L.T("SF.ConfirmBeforeCreate"))),
                new ValueTuple<string, UIElement>(null, SfUi.Check("Enabled", L.T("Common.Enabled"))),
                new ValueTuple<string, UIElement>(L.T("SF.Users"), ListPick("Users", () => _svc.Users(), L.T("SF.Users"))),
                new ValueTuple<string, UIElement>(L.T("SF.Groups"), ListPick("Groups", () => _svc.Groups(), L.T("SF.Groups")))));
            detail.Children.Add(SfUi.Header(L.T("SF.FolderVariables")));
            detail.Children.Add(SfUi.Help(L.T("SF.FolderVariablesHelp")));
            // Added variables start with the "{NewName}" template.
            detail.Children.Add(SfUi.Row(AddVariablesButton(vars, () => detail.DataContext, o => ((SfFolderTemplate)o).FolderVariables, "{NewName}")));
            detail.Children.Add(vars);
            // New templates get the id "template-" plus the count after adding, e.g. "template-3"
            // when two exist, and default to the first known scheme id or "". Copies append
            // "-copy" to the id.
            return MasterDetail(_templates, "MenuTitle",
                () => new SfFolderTemplate { Id = "template-" + (_templates.Count + 1), MenuTitle = L.T("SF.NewTemplate"), SchemeId = _schemeIds.FirstOrDefault() ?? "" },
                x => { SfFolderTemplate c = CloneJson(x); c.Id += "-copy"; return c; },
                detail, L.T("SF.TemplatesHelp"));
        }

        private UIElement RulesTab()
        {
            StackPanel detail = new StackPanel();
            DataGrid conds = SfUi.Table(null, true);
            // Conditions bind by path to the selected rule, in the same way as VarGrid.
            conds.SetBinding(ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding("Conditions"));
            conds.Columns.Add(SfUi.EnumColumn<SfCondField>(L.T("SF.Field"), "Field", 170));
            conds.Columns.Add(SfUi.TextColumn(L.T("SF.CondName"), "Name", 150));
            conds.Columns.Add(SfUi.EnumColumn<SfCondOp>(L.T("SF.Operator"), "Op", 150));
            conds.Columns.Add(SfUi.TextColumn(L.T("Common.Value"), "Value", 260));
            // Rule variables include the Scope column.
            DataGrid vars = VarGrid("Variables", true);

            detail.Children.Add(SfUi.Form(
                new ValueTuple<string, UIElement>(L.T("SF.Id"), SfUi.Text("Id")),
                new ValueTuple<string, UIElement>(L.T("Common.Name"), SfUi.Text("Name")),
                new ValueTuple<string, UIElement>(null, SfUi.Check("Enabled", L.T("Common.Enabled"))),
                new ValueTuple<string, UIElement>(L.T("SF.Scheme"), SfUi.EditableCombo("SchemeId", _schemeIds)),
                new ValueTuple<string, UIElement>(null, SfUi.Check("RenameFile", L.T("SF.RenameFile"))),
                new ValueTuple<string, UIElement>(L.T("SF.Drawings"), SfUi.EnumCombo<SfDrawingMode>("Drawings")),
                new ValueTuple<string, UIElement>(L.T("SF.Collision"), SfUi.EnumCombo<SfCollision>("Collision")),
                new ValueTuple<string, UIElement>(L.T("SF.SkipSource"), SfUi.Text("SkipSource")),
                new ValueTuple<string, UIElement>(L.T("SF.SkipRegex"), SfUi.Text("SkipRegex")),
                new ValueTuple<string, UIElement>(null, SfUi.Check("UpdateVariablesIfNamed", L.T("SF.UpdateVarsIfNamed")))));
            detail.Children.Add(SfUi.Header(L.T("SF.Conditions")));
            // MatchAll is edited as a two-entry combo. SelectedValuePath maps the chosen entry
            // back to true (all conditions) or false (any condition).
            ComboBox all = new ComboBox { MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = new[] { new SfEnumItem { Value = true, Text = L.T("SF.MatchAll") }, new SfEnumItem { Value = false, Text = L.T("SF.MatchAny") } }, DisplayMemberPath = "Text", SelectedValuePath = "Value" };
            all.SetBinding(Selector.SelectedValueProperty, new System.Windows.Data.Binding("MatchAll"));
            detail.Children.Add(all);
            detail.Children.Add(SfUi.Help(L.T("SF.ConditionsHelp")));
            detail.Children.Add(conds);
            detail.Children.Add(SfUi.Header(L.T("SF.SetVariables")));
            detail.Children.Add(SfUi.Help(L.T("SF.SetVariablesHelp")));
            detail.Children.Add(SfUi.Row(AddVariablesButton(vars, () => detail.DataContext, o => ((SfRule)o).Variables, "{NewName}")));
            detail.Children.Add(vars);

            // Copies append "-copy" to the id and " (2)" to the name. For example, rule-1
            // "Drawings" becomes rule-1-copy "Drawings (2)".
            return MasterDetail(_rules, "Name",
                () => new SfRule { Id = "rule-" + (_rules.Count + 1), Name = L.T("SF.NewRule"), SchemeId = _schemeIds.FirstOrDefault() ?? "" },
                x => { SfRule c = CloneJson(x); c.Id += "-copy"; c.Name += " (2)"; return c; },
                detail, L.T("SF.RulesHelp"));
        }

        // ---------- Tetikleyiciler ----------

        private UIElement TriggersTab()
        {
            StackPanel holder = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            holder.Children.Add(SfUi.Header(L.T("SF.MenuAuth")));
            holder.Children.Add(SfUi.Help(L.T("SF.MenuAuthHelp")));
            Grid menu = SfUi.Form(
                new ValueTuple<string, UIElement>(L.T("SF.Users"), ListPick("MenuUsers", () => _svc.Users(), L.T("SF.Users"))),
                new ValueTuple<string, UIElement>(L.T("SF.Groups"), ListPick("MenuGroups", () => _svc.Groups(), L.T("SF.Groups"))));
            // The menu form binds MenuUsers and MenuGroups on the Triggers object held by _s when
            // this tab is built.
            menu.DataContext = _s.Triggers;
            holder.Children.Add(menu);

            holder.Children.Add(SfUi.Header(L.T("SF.StateTriggers")));
            holder.Children.Add(SfUi.Help(L.T("SF.StateTriggersHelp")));
            DataGrid grid = SfUi.Table(_states, true);
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("Common.Enabled"), Binding = new System.Windows.Data.Binding("Enabled"), Width = 60 });
            grid.Columns.Add(SfUi.EnumColumn<SfHookEvent>(L.T("SF.Event"), "Event", 150));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.TargetStates"), "TargetStates", 200, true));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.RuleIds"), "RuleIds", 140, true));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Users"), "Users", 130, true));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Groups"), "Groups", 130, true));
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("SF.CancelOnFailure"), Binding = new System.Windows.Data.Binding("CancelOnFailure"), Width = 110 });
            // Each pick button edits one list of the selected trigger row. Rule choices come from
            // the rules being edited in this window, including unsaved ones.
            holder.Children.Add(SfUi.Row(
                SfUi.Tool(L.T("SF.PickStates"), delegate { PickList(grid, t => t.TargetStates, (t, v) => t.TargetStates = v, () => _svc.States(), L.T("SF.TargetStates")); }),
                SfUi.Tool(L.T("SF.PickRules"), delegate { PickList(grid, t => t.RuleIds, (t, v) => t.RuleIds = v, () => _rules.Select(r => r.Id).ToList(), L.T("SF.RuleIds")); }),
                SfUi.Tool(L.T("SF.PickUsers"), delegate { PickList(grid, t => t.Users, (t, v) => t.Users = v, () => _svc.Users(), L.T("SF.Users")); }),
                SfUi.Tool(L.T("SF.PickGroups"), delegate { PickList(grid, t => t.Groups, (t, v) => t.Groups = v, () => _svc.Groups(), L.T("SF.Groups")); }),
                SfUi.Tool(L.T("Common.Delete"), delegate { SfStateTrigger t = grid.SelectedItem as SfStateTrigger; if (t != null) _states.Remove(t); })));
            holder.Children.Add(grid);

            holder.Children.Add(SfUi.Header(L.T("SF.PostAdd")));
            holder.Children.Add(SfUi.Help(L.T("SF.PostAddHelp")));
            Grid post = SfUi.Form(
                new ValueTuple<string, UIElement>(null, SfUi.Check("Enabled", L.T("SF.PostAddEnabled"))),
                new ValueTuple<string, UIElement>(L.T("SF.RuleIds"), ListPick("RuleIds", () => _rules.Select(r => r.Id).ToList(), L.T("SF.RuleIds"))),
                new ValueTuple<string, UIElement>(L.T("SF.Users"), ListPick("Users", () => _svc.Users(), L.T("SF.Users"))),
                new ValueTuple<string, UIElement>(L.T("SF.Groups"), ListPick("Groups", () => _svc.Groups(), L.T("SF.Groups"))));
            // The post-add form binds Enabled, RuleIds, Users and Groups on the PostAdd object
            // held at build time.
            post.DataContext = _s.Triggers.PostAdd;
            holder.Children.Add(post);
            return Scroll(holder);
        }

        private void PickList(DataGrid grid, Func<SfStateTrigger, List<string>> get, Action<SfStateTrigger, List<string>> set, Func<List<string>> opts, string title)
        {
            // Shared by the four pick buttons: without a selected row it only shows a prompt.
            SfStateTrigger t = grid.SelectedItem as SfStateTrigger;
            if (t == null) { Msg.Info(L.T("SF.SelectRow")); return; }
            // The current list is preselected. A null result (cancel) changes nothing, while an
            // empty result clears the list.
            List<string> sel = SfUi.PickMany(title, Safe(opts), get(t));
            // The list is replaced in code, so the grid is refreshed to show it.
            if (sel != null) { set(t, sel); grid.Items.Refresh(); }
        }

        // ---------- Depolama ----------

        private UIElement StorageTab()
        {
            // st is the Store object present when the tab is built. The radio buttons, dictionary
            // form and SQL form all edit it.
            SfStoreSettings st = _s.Store;
            StackPanel holder = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            holder.Children.Add(SfUi.Help(L.T("SF.StorageHelp")));
            RadioButton dict = new RadioButton { Content = L.T("SF.Enum.SfBackend.VaultDictionary"), GroupName = "be", IsChecked = st.Backend == SfBackend.VaultDictionary, Margin = new Thickness(0, 4, 0, 2) };
            RadioButton sql = new RadioButton { Content = L.T("SF.Enum.SfBackend.SqlServer"), GroupName = "be", IsChecked = st.Backend == SfBackend.SqlServer, Margin = new Thickness(0, 2, 0, 4) };
            // Only Checked is handled. Checking one radio unchecks the other in group "be", so one
            // handler per button sets Backend.
            dict.Checked += delegate { st.Backend = SfBackend.VaultDictionary; };
            sql.Checked += delegate { st.Backend = SfBackend.SqlServer; };
            holder.Children.Add(dict);

            Grid dictForm = SfUi.Form(new ValueTuple<string, UIElement>(L.T("SF.DictName"), SfUi.Text("DictionaryName")));
            dictForm.DataContext = st;
            dictForm.Margin = new Thickness(22, 0, 0, 6);
            holder.Children.Add(dictForm);
            holder.Children.Add(SfUi.Help(L.T("SF.DictHelp")));
            holder.Children.Add(sql);

            _pw = new PasswordBox();
            // The saved password is never shown. The hint only tells whether an encrypted one is
            // already kept.
            TextBlock pwInfo = new TextBlock { Text = string.IsNullOrEmpty(st.Sql.PasswordEnc) ? L.T("SF.St.NoPassword") : L.T("SF.St.PasswordKept"), Foreground = (Brush)Theme["TextMuted"], FontSize = 11 };
            // Vault bilinmiyorsa makine sifrelemesi calismaz; bunu baslamadan bildir.
            string decInfo = _svc != null && _svc.HasMachinePassphrase() ? pwInfo.Text : L.T("SF.St.NoVaultWarn");
            Grid form = SfUi.Form(
                new ValueTuple<string, UIElement>(L.T("SF.St.Server"), SfUi.Text("Server")),
                new ValueTuple<string, UIElement>(L.T("SF.St.Database"), SfUi.Text("Database")),
                new ValueTuple<string, UIElement>(L.T("SF.St.Schema"), SfUi.Text("Schema")),
                new ValueTuple<string, UIElement>(null, SfUi.Check("WindowsAuth", L.T("SF.St.WindowsAuth"))),
                new ValueTuple<string, UIElement>(L.T("SF.St.User"), SfUi.Text("User")),
                new ValueTuple<string, UIElement>(L.T("SF.St.Password"), _pw),
                new ValueTuple<string, UIElement>(null, pwInfo),
                new ValueTuple<string, UIElement>(null, SfUi.Check("UseMachinePassphrase", L.T("SF.St.UseMachine"))),
                new ValueTuple<string, UIElement>(null, new TextBlock { Text = decInfo, Foreground = (Brush)Theme["TextMuted"], FontSize = 11, TextWrapping = TextWrapping.Wrap }),
                new ValueTuple<string, UIElement>(null, SfUi.Check("Encrypt", L.T("SF.St.Encrypt"))),
                new ValueTuple<string, UIElement>(null, SfUi.Check("TrustServerCertificate", L.T("SF.St.TrustCert"))),
                new ValueTuple<string, UIElement>(L.T("SF.St.Timeout"), SfUi.Text("TimeoutSec")));
            form.DataContext = st.Sql;
            form.Margin = new Thickness(22, 0, 0, 0);
            holder.Children.Add(form);

            holder.Children.Add(SfUi.Row(
                SfUi.Btn(L.T("SF.St.Test"), () => TestSql(false), false),
                SfUi.Btn(L.T("SF.St.CreateSchema"), () => TestSql(true), false),
                SfUi.Btn(L.T("SF.St.ShowDdl"), delegate
                {
                    // The DDL is built from the schema currently typed in the form. A clipboard
                    // failure is ignored so the DDL is still shown in the message.
                    string ddl = SfSqlCounterStore.Ddl(st.Sql.Schema);
                    try { System.Windows.Clipboard.SetText(ddl); } catch { }
                    Msg.Info(L.T("SF.St.DdlCopied") + "\n\n" + ddl);
                }, false)));
            holder.Children.Add(SfUi.Help(L.T("SF.St.SecurityHelp")));

            holder.Children.Add(SfUi.Header(L.T("SF.Counters")));
            holder.Children.Add(SfUi.Help(L.T("SF.CountersHelp")));
            // The grid is read-only and shows what RefreshCounters loaded.
            DataGrid counters = SfUi.Table(_counters, false);
            counters.IsReadOnly = true;
            counters.MaxHeight = 260;
            counters.Columns.Add(SfUi.TextColumn(L.T("SF.CounterName"), "Counter", 160));
            counters.Columns.Add(SfUi.TextColumn(L.T("SF.Scope"), "Scope", 260));
            counters.Columns.Add(SfUi.TextColumn(L.T("SF.Max"), "Max", 90));
            counters.Columns.Add(SfUi.TextColumn(L.T("SF.Count"), "Count", 80));
            holder.Children.Add(SfUi.Row(
                SfUi.Btn(L.T("Common.Refresh"), RefreshCounters, false),
                SfUi.Btn(L.T("SF.Cmd.Seed") + "…", delegate
                {
                    // Collect runs first so the seed window receives the current edits. Counters
                    // are reloaded after it closes.
                    Collect();
                    new SfSeedWindow(_s, _svc, "").ShowDialogOwned(IntPtr.Zero);
                    RefreshCounters();
                }, false)));
            holder.Children.Add(counters);
            return Scroll(holder);
        }

        private void TestSql(bool create)
        {
            // Without services nothing is tested.
            if (_svc == null) { Msg.Info(L.T("SF.NeedVault")); return; }
            SfSqlSettings sql = _s.Store.Sql;
            // Validates only the SQL part by wrapping it in a minimal settings object with the SQL
            // backend.
            List<string> probs = SfDefaults.Validate(new SfSettings { Version = SfSettings.CurrentVersion, Store = new SfStoreSettings { Backend = SfBackend.SqlServer, Sql = sql } });
            // Only schema and missing-field problems block the test; other validation messages are
            // ignored here.
            string fatal = probs.FirstOrDefault(x => x.StartsWith("SF.Val.BadSchema") || x.StartsWith("SF.Val.SqlMissing"));
            if (fatal != null) { Msg.Warn(SfCommands.Describe(fatal)); return; }
            if (create && !Msg.Confirm(L.F("SF.St.CreateConfirm", sql.Schema, sql.Database))) return;
            // An empty password box is passed as null rather than an empty string.
            string plain = string.IsNullOrEmpty(_pw.Password) ? null : _pw.Password;
            // The service call runs under the wait cursor, and a failure is reported by
            // WithWaitCursor.
            WithWaitCursor(() => Msg.Info(L.T("SF.St.TestOk") + "\n\n" + _svc.TestSql(sql, plain, create)));
        }

        /// <summary>Islemi bekleme imleciyle yurutur; hata olursa bildirir.</summary>
        private static void WithWaitCursor(Action a)
        {
            // Saves the previous override cursor so nested or outer overrides are restored, not
            // reset to the default.
            Cursor old = System.Windows.Input.Mouse.OverrideCursor;
            System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;
            // The cursor is restored before the error dialog so the message box is not under the
            // wait cursor. The finally block restores it on success too.
            try { a(); }
            catch (Exception e) { System.Windows.Input.Mouse.OverrideCursor = old; Msg.Error(L.T("SF.St.TestFailed"), e); }
            finally { System.Windows.Input.Mouse.OverrideCursor = old; }
        }

        private void RefreshCounters()
        {
            if (_svc == null) { Msg.Info(L.T("SF.NeedVault")); return; }
            // Collect runs first so the store is created from the storage settings currently in
            // the form.
            Collect();
            WithWaitCursor(delegate
            {
                // The listing replaces the collection's contents in place, so the bound grid
                // updates.
                ISfCounterStore store = _svc.CreateStore(_s);
                _counters.Clear();
                foreach (SfCounterInfo c in store.List()) _counters.Add(c);
            });
        }

        // ---------- Secenekler / kaydet ----------

        private UIElement OptionsTab()
        {
            StackPanel holder = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            Grid form = SfUi.Form(
                new ValueTuple<string, UIElement>(L.T("SF.Opt.TypeCodes"), SfUi.Text("TypeCodes")),
                new ValueTuple<string, UIElement>(L.T("SF.Opt.Comment"), SfUi.Text("CheckInComment")),
                new ValueTuple<string, UIElement>(L.T("SF.Opt.Retries"), SfUi.Text("LockRetries")),
                new ValueTuple<string, UIElement>(L.T("SF.Opt.RetryDelay"), SfUi.Text("RetryDelayMs")),
                new ValueTuple<string, UIElement>(L.T("SF.Opt.MaxCollisions"), SfUi.Text("MaxCollisionAttempts")),
                new ValueTuple<string, UIElement>(null, SfUi.Check("ReleaseOnFailure", L.T("SF.Opt.Release"))),
                new ValueTuple<string, UIElement>(null, SfUi.Check("GetLocalCopyBeforeRename", L.T("SF.Opt.LocalCopy"))),
                new ValueTuple<string, UIElement>(null, SfUi.Check("ShowSummary", L.T("SF.Opt.ShowSummary"))));
            // Every field binds to _s.Options. Numeric values such as retries and delays are typed
            // as text and converted by the bindings.
            form.DataContext = _s.Options;
            holder.Children.Add(form);
            holder.Children.Add(SfUi.Help(L.T("SF.Opt.Help")));
            return Scroll(holder);
        }

        private void Collect()
        {
            // Drops rows that cannot be used: schemes without an id, and folder patterns with
            // neither regex nor name. For example, a pattern named "" with regex "^x" is kept.
            _s.Schemes = _schemes.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id)).ToList();
            _s.FolderPatterns = _patterns.Where(x => x != null && (!string.IsNullOrWhiteSpace(x.Regex) || !string.IsNullOrWhiteSpace(x.Name))).ToList();
            // Templates and rules are kept whole. Only their inner lists are cleaned below.
            _s.FolderTemplates = _templates.ToList();
            _s.Rules = _rules.ToList();
            // Only null trigger rows are removed.
            _s.Triggers.StateTriggers = _states.Where(x => x != null).ToList();
            foreach (SfRule r in _s.Rules)
            {
                // Null conditions are removed, and variable rows without a variable name are
                // dropped.
                r.Conditions = r.Conditions.Where(c => c != null).ToList();
                r.Variables = r.Variables.Where(v => v != null && !string.IsNullOrWhiteSpace(v.Variable)).ToList();
            }
            foreach (SfFolderTemplate t in _s.FolderTemplates)
                t.FolderVariables = t.FolderVariables.Where(v => v != null && !string.IsNullOrWhiteSpace(v.Variable)).ToList();
            // The normalized result replaces _s, so callers read _s only after Collect returns.
            _s = SfDefaults.Normalize(_s, L.IsTurkish);
        }

        /// <summary>Doğrulama sonucunu gösterir; true = kayıt yapılabilir.</summary>
        private bool ShowValidation(bool forSave)
        {
            // Validates the collected settings and turns each problem key into text with
            // SfCommands.Describe.
            Collect();
            List<string> problems = SfDefaults.Validate(_s).Select(SfCommands.Describe).ToList();
            // With no problems, a plain check shows a success message and a save proceeds
            // silently.
            if (problems.Count == 0) { if (!forSave) Msg.Info(L.T("SF.Val.Ok")); return true; }
            // At most 25 problems are listed, with "…" when more exist. For example, 30 problems
            // show the first 25 and then the ellipsis.
            string text = string.Join("\n", problems.Take(25)) + (problems.Count > 25 ? "\n…" : "");
            if (!forSave) { Msg.Warn(text); return false; }
            // On save, problems do not block by themselves; the user's answer to the confirmation
            // decides.
            return Msg.Confirm(text + "\n\n" + L.T("SF.Val.SaveAnyway"));
        }

        private void Save()
        {
            if (!ShowValidation(true)) return;
            SfSqlSettings sql = _s.Store.Sql;
            // Windows authentication clears the stored encrypted password. Otherwise a non-empty
            // box is encrypted and replaces it, and an empty box keeps the existing value.
            if (sql.WindowsAuth) sql.PasswordEnc = "";
            else if (!string.IsNullOrEmpty(_pw != null ? _pw.Password : null))
            {
                // Encrypting needs services, so this throws before anything is saved.
                if (_svc == null) throw new InvalidOperationException(L.T("SF.NeedVault"));
                sql.PasswordEnc = _svc.EncryptPassword(_pw.Password, sql.UseMachinePassphrase);
            }
            // Without services the settings are not saved here. DialogResult is set to true in
            // both cases.
            if (_svc != null)
            {
                _svc.Save(_s);
                Msg.Info(L.T("SF.Saved"));
            }
            DialogResult = true;
        }

        private void ExportProfile()
        {
            Collect();
            string path = FormDialog.PickSave("SerialForge-profile.json", L.T("Common.ProfileFilter") + "|*.json");
            // A null path means the save dialog was cancelled.
            if (path == null) return;
            // The clone is blanked and versioned, so _s keeps its encrypted password.
            SfSettings x = SfDefaults.Clone(_s);
            x.Store.Sql.PasswordEnc = "";     // sifre disari cikmaz
            x.Version = SfSettings.CurrentVersion;
            SettingsStore.Export(x, path);
            Msg.Info(L.T("SF.Exported"));
        }

        private void ImportProfile()
        {
            string path = FormDialog.PickOpen(null, L.T("Common.ProfileFilter") + "|*.json");
            if (path == null) return;
            // Import does not call Collect. The file's settings, after normalization, replace
            // everything edited in this window.
            SfSettings x = SfDefaults.Normalize(SettingsStore.Import<SfSettings>(path), L.IsTurkish);
            // Ice aktarilan dosyadaki (bos) sifre bu cihaza ait kaydedilmis sifreyi silmesin.
            if (string.IsNullOrEmpty(x.Store.Sql.PasswordEnc)) x.Store.Sql.PasswordEnc = _s.Store.Sql.PasswordEnc;
            // The confirmation comes after the file is read. Declining leaves everything
            // unchanged.
            if (!Msg.Confirm(L.T("SF.ImportConfirm"))) return;
            x.Version = SfSettings.CurrentVersion;
            // The imported settings are saved directly rather than loaded into the grids, and the
            // dialog then reports success.
            _svc?.Save(x);
            Msg.Info(L.T("SF.Imported"));
            DialogResult = true;
        }

        private void LoadExample()
        {
            if (!Msg.Confirm(L.T("SF.LoadExampleConfirm"))) return;
            // Collect runs so the kept sub-objects below reflect the current form values.
            Collect();
            SfSettings s = SfDefaults.Example(L.IsTurkish);
            s.Store = _s.Store;             // depolama ayarlari korunur
            // Triggers and options are carried over like the storage settings; only schemes,
            // patterns, templates and rules come from the example.
            s.Triggers = _s.Triggers;
            s.Options = _s.Options;
            // The example is saved immediately instead of being shown in the grids for review.
            _svc?.Save(s);
            Msg.Info(L.T("SF.Imported"));
            DialogResult = true;
        }
    }
}
