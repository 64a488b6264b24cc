/*
 * Hosts the ProjectHub dashboard: a text-filtered project list on the left and, for the selected
 * project, a header card, a BOM grid and output-state badges. The constructor builds the visual
 * tree in code, adds the settings-driven columns and hides commands by access role. Projects are
 * fetched from SQL or the vault only after the window has loaded. Selecting a project refreshes it
 * and can scan its main assembly into a PhBomNode tree, which is wrapped in PhBomRow objects and
 * flattened into the observable list the grid shows. Commands write through PhProjects, PhCommands
 * or the generator, then reload or rescan so the list, header and grid stay in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Sofa.Core.UI;
using static Sofa.Core.Localization.L;

namespace Sofa.ProjectHub
{
    /// <summary>
    /// Proje merkezi. Bağımsız (standalone) pencere olarak da açılabilir.
    /// </summary>
    internal sealed class PhDashboardWindow : SofaWindow
    {
        /// <summary>
        /// Null when there is no vault connection. ApplyAccess then collapses every tracked
        /// command, and LoadProjects only shows a status text.
        /// </summary>
        private readonly PhContext _ctx;
        /// <summary>
        /// Output generator. Generate warns and stops when it is null.
        /// </summary>
        private readonly IPhGenerator _generator;
        /// <summary>
        /// The currently selected project. SelectProject compares against it by reference, so it
        /// must be the same object that is stored in _all and shown in the list.
        /// </summary>
        private PhProject _project;
        /// <summary>
        /// The last scanned BOM tree. It and _rootRow are reset to null on a project change and
        /// rebuilt by Scan. Generate and ExportExcel refuse to run while it is null.
        /// </summary>
        private PhBomNode _root;
        private PhBomRow _rootRow;
        /// <summary>
        /// Set while ApplyFilter replaces the list items and selection, so that the list's
        /// SelectionChanged handler does not re-enter SelectProject.
        /// </summary>
        private bool _suppress;
        private readonly int _initialFolderId;
        /// <summary>
        /// Loaded once at construction, changed by the checkboxes and saved when the window closes.
        /// </summary>
        private readonly PhDashboardPrefs _prefs = PhDashboardPrefs.Load();
        /// <summary>
        /// The rows currently shown in the grid, refilled in depth-first order by RebuildVisible.
        /// </summary>
        private readonly ObservableCollection<PhBomRow> _visible = new ObservableCollection<PhBomRow>();
        /// <summary>
        /// Columns created from settings. They are kept here so BuildDynamicColumns can remove
        /// exactly these before adding the new set.
        /// </summary>
        private readonly List<DataGridColumn> _dynamicColumns = new List<DataGridColumn>();

        private readonly ListBox _projects = new ListBox();
        private readonly TextBox _filter = new TextBox();
        private readonly TextBlock _sourceText = new TextBlock { FontSize = 11, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _title = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _meta = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        private readonly TextBlock _folder = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 2, 0, 0) };
        private readonly TextBlock _mainAsm = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(12, 6, 12, 6), TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly WrapPanel _summary = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
        private readonly WrapPanel _formatChecks = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        private readonly DataGrid _grid = new DataGrid();
        private readonly CheckBox _onlyProblems = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
        private readonly CheckBox _autoScan = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
        private readonly Grid _detail = new Grid();
        private readonly TextBlock _empty = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 14 };
        /// <summary>
        /// Visibility groups. Track fills them during Build and ApplyAccess applies them. One
        /// element can belong to more than one group.
        /// </summary>
        private readonly List<FrameworkElement> _manage = new List<FrameworkElement>();
        private readonly List<FrameworkElement> _generate = new List<FrameworkElement>();
        private readonly List<FrameworkElement> _adminOnly = new List<FrameworkElement>();
        private readonly List<FrameworkElement> _sqlOnly = new List<FrameworkElement>();

        /// <summary>
        /// The order matters. Build runs ConfigureGrid, which sets _revColumn before
        /// BuildDynamicColumns positions format columns relative to it. ApplyAccess needs the
        /// groups that Track filled during Build.
        /// </summary>
        public PhDashboardWindow(PhContext ctx, int folderId = 0, IPhGenerator generator = null, bool standalone = false)
        {
            _ctx = ctx;
            _generator = generator;
            _initialFolderId = folderId;
            Title = "ProjectHub" + (ctx != null ? "  ·  " + ctx.VaultName : "");
            Width = 1360;
            Height = 820;
            MinWidth = 980;
            MinHeight = 560;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            if (standalone)
            {
                ShowInTaskbar = true;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            Content = Build();
            BuildDynamicColumns();
            ApplyAccess();
            ShowDetail(false);
            // Projects are loaded at background priority after Loaded, so the window can render
            // before the possibly long read. Msg.Guard wraps the call.
            Loaded += (_, __) => Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                Msg.Guard(delegate { LoadProjects(_initialFolderId); })));
            Closed += (_, __) => _prefs.Save();
        }

        /// <summary>
        /// Falls back to a normalized default settings object when there is no context, so the
        /// column and header code can still run unconnected.
        /// </summary>
        private PhSettings Settings { get { return _ctx?.Settings ?? PhSettings.Normalize(new PhSettings()); } }

        /// <summary>
        /// Builds the shell top-down: a header with title and tools, a left project list, a right
        /// detail area stacked over an empty-state message, and a status bar. Each command button
        /// is registered into its access groups through Track as it is created.
        /// </summary>
        private UIElement Build()
        {
            DockPanel header = new DockPanel { Background = PhUi.Brush("Surface"), LastChildFill = false };

            StackPanel titleBox = new StackPanel { Margin = new Thickness(16, 10, 16, 10) };
            titleBox.Children.Add(new TextBlock { Text = "ProjectHub", FontSize = 18, FontWeight = FontWeights.SemiBold,
                Foreground = PhUi.Brush("Primary") });
            // When connected, the subtitle shows vault, user and role, with the access source as
            // its tooltip. Otherwise it shows only the not-connected text.
            string desc = _ctx == null ? T("PH.Dash.NotConnected") : _ctx.VaultName + "  ·  " + _ctx.UserName + "  ·  " + _ctx.Access.RoleText;
            titleBox.Children.Add(new TextBlock { Text = desc, Foreground = PhUi.Brush("TextMuted"), ToolTip = (_ctx != null ? _ctx.Access.SourceText : null) });
            header.Children.Add(titleBox);

            WrapPanel toolBox = new WrapPanel { Margin = new Thickness(0, 12, 12, 6), VerticalAlignment = VerticalAlignment.Center };
            toolBox.Children.Add(Track(_manage, PhUi.Button(T("PH.Dash.NewProject"), NewProject, "PrimaryButton")));
            toolBox.Children.Add(Track(_manage, PhUi.Button(T("PH.Dash.Adopt"), AdoptFolder)));
            // Refresh reloads and tries to keep the current project selected. With no project, 0
            // means no selection.
            toolBox.Children.Add(PhUi.Button(T("Common.Refresh"), delegate { LoadProjects(_project != null ? _project.FolderId : 0); }));
            toolBox.Children.Add(Track(_adminOnly, PhUi.Button(T("Common.Settings"), OpenSettings)));
            DockPanel.SetDock(toolBox, Dock.Right);
            header.Children.Add(toolBox);

            DockPanel left = new DockPanel { Width = 320, Margin = new Thickness(12, 12, 6, 12) };
            StackPanel leftHead = new StackPanel();
            leftHead.Children.Add(new TextBlock { Text = T("PH.Dash.Projects"), Style = PhUi.Style("SectionHeader") });
            _filter.ToolTip = T("PH.Dash.FilterHint");
            // Each text change re-filters the list while keeping the current project selected.
            _filter.TextChanged += delegate { ApplyFilter(_project); };
            leftHead.Children.Add(_filter);
            DockPanel.SetDock(leftHead, Dock.Top);
            left.Children.Add(leftHead);
            _sourceText.Foreground = PhUi.Brush("TextSubtle");
            DockPanel.SetDock(_sourceText, Dock.Bottom);
            left.Children.Add(_sourceText);
            _projects.Margin = new Thickness(0, 6, 0, 0);
            // The item template is parsed from XAML text at runtime and binds to each PhProject's
            // DisplayName and Customer.
            _projects.ItemTemplate = (DataTemplate)XamlReader.Parse(
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
                  "<StackPanel Margin='2,4,2,4'>" +
                    "<TextBlock Text='{Binding DisplayName}' FontWeight='SemiBold' TextTrimming='CharacterEllipsis'/>" +
                    "<TextBlock Text='{Binding Customer}' FontSize='11' Opacity='0.7' TextTrimming='CharacterEllipsis'/>" +
                  "</StackPanel></DataTemplate>");
            // Selections made by ApplyFilter are ignored through _suppress, so only user-driven
            // changes reach SelectProject.
            _projects.SelectionChanged += delegate
            {
                if (_suppress) return;
                Msg.Guard(delegate { SelectProject(_projects.SelectedItem as PhProject); });
            };
            left.Children.Add(_projects);

            Border infoCard = new Border { Style = PhUi.Style("Card"), Margin = new Thickness(0, 0, 0, 8) };
            DockPanel info = new DockPanel();
            StackPanel infoText = new StackPanel();
            infoText.Children.Add(_title);
            _meta.Foreground = PhUi.Brush("TextMuted");
            infoText.Children.Add(_meta);
            _folder.Foreground = PhUi.Brush("TextSubtle");
            infoText.Children.Add(_folder);
            infoText.Children.Add(_mainAsm);
            WrapPanel commands = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            commands.Children.Add(Track(_manage, PhUi.Button(T("PH.Dash.EditCard"), EditProject)));
            commands.Children.Add(Track(_manage, PhUi.Button(T("PH.Dash.MainAssembly"), PickMainAssembly)));
            commands.Children.Add(PhUi.Button(T("PH.Dash.Scan"), Scan, "PrimaryButton"));
            commands.Children.Add(Track(_manage, PhUi.Button(T("PH.Dash.ApplyPermissions"), ApplyPermissions)));
            commands.Children.Add(PhUi.Button(T("PH.Dash.OpenFolder"), OpenFolder));
            // Remove belongs to both the SQL-only and the manage groups, so it shows only with
            // management rights and an SQL source.
            commands.Children.Add(Track(_sqlOnly, Track(_manage, PhUi.Button(T("PH.Dash.Remove"), RemoveProject))));
            infoText.Children.Add(commands);
            info.Children.Add(infoText);
            infoCard.Child = info;

            DockPanel gridBar = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            _onlyProblems.Content = T("PH.Dash.OnlyProblems");
            _onlyProblems.IsChecked = _prefs.OnlyProblems;
            // Toggling the problem filter stores the choice and rebuilds the grid rows at once.
            // The auto-scan box only stores its flag for the next SelectProject.
            _onlyProblems.Click += delegate { _prefs.OnlyProblems = _onlyProblems.IsChecked == true; RebuildVisible(); };
            _autoScan.Content = T("PH.Dash.AutoScan");
            _autoScan.IsChecked = _prefs.AutoScan;
            _autoScan.Click += delegate { _prefs.AutoScan = _autoScan.IsChecked == true; };
            StackPanel gridLeft = new StackPanel { Orientation = Orientation.Horizontal };
            gridLeft.Children.Add(_onlyProblems);
            gridLeft.Children.Add(_autoScan);
            gridLeft.Children.Add(PhUi.Tool(T("PH.Dash.ExpandAll"), delegate { SetExpanded(true); }));
            gridLeft.Children.Add(PhUi.Tool(T("PH.Dash.CollapseAll"), delegate { SetExpanded(false); }));
            gridLeft.Children.Add(PhUi.Tool(T("PH.Dash.Excel"), ExportExcel));
            gridBar.Children.Add(gridLeft);
            StackPanel generate = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            generate.Children.Add(Track(_generate, new TextBlock { Text = T("PH.Dash.Formats"), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0), Foreground = PhUi.Brush("TextMuted") }));
            generate.Children.Add(Track(_generate, _formatChecks));
            generate.Children.Add(Track(_generate, PhUi.Tool(T("PH.Dash.GenerateChecked"), delegate { Generate(false); })));
            generate.Children.Add(Track(_generate, PhUi.Button(T("PH.Dash.GenerateProblems"), delegate { Generate(true); }, "PrimaryButton")));
            DockPanel.SetDock(generate, Dock.Right);
            // Inserted at position 0 so the right-docked generate bar comes first and the left
            // tools, as the last DockPanel child, fill the remaining width.
            gridBar.Children.Insert(0, generate);
            ConfigureGrid();

            DockPanel right = new DockPanel { Margin = new Thickness(6, 12, 12, 12) };
            DockPanel.SetDock(infoCard, Dock.Top);
            right.Children.Add(infoCard);
            DockPanel.SetDock(gridBar, Dock.Top);
            right.Children.Add(gridBar);
            DockPanel.SetDock(_summary, Dock.Bottom);
            right.Children.Add(_summary);
            // Added last so the grid fills the space between the docked card, bar and summary.
            right.Children.Add(_grid);

            _empty.Text = T("PH.Dash.SelectProject");
            _empty.Foreground = PhUi.Brush("TextSubtle");
            // The detail panel must stay the first child of _detail, because ShowDetail addresses
            // it as Children[0].
            _detail.Children.Add(right);
            _detail.Children.Add(_empty);

            Border statusBar = new Border { Background = PhUi.Brush("SurfaceAlt"), BorderBrush = PhUi.Brush("Border"),
                BorderThickness = new Thickness(0, 1, 0, 0), Child = _status };
            DockPanel content = new DockPanel();
            DockPanel.SetDock(left, Dock.Left);
            content.Children.Add(left);
            content.Children.Add(_detail);

            DockPanel shell = new DockPanel { Background = PhUi.Brush("SurfaceMuted") };
            DockPanel.SetDock(header, Dock.Top);
            shell.Children.Add(header);
            DockPanel.SetDock(statusBar, Dock.Bottom);
            shell.Children.Add(statusBar);
            shell.Children.Add(content);
            return shell;
        }

        /// <summary>
        /// Adds the element to an access group and returns it, so creation and registration fit in
        /// one expression. Nested calls register one element in several groups.
        /// </summary>
        private static T Track<T>(List<FrameworkElement> list, T e) where T : FrameworkElement
        {
            list.Add(e);
            return e;
        }

        /// <summary>
        /// Grid editing is enabled only so the checkbox column can write IsChecked; every other
        /// column is created read-only. The fixed columns in order are check, file, quantity,
        /// state, revision, version, version date, checked-out by and configuration.
        /// </summary>
        private void ConfigureGrid()
        {
            _grid.ItemsSource = _visible;
            _grid.AutoGenerateColumns = false;
            _grid.CanUserAddRows = false;
            _grid.CanUserDeleteRows = false;
            _grid.IsReadOnly = false;
            _grid.HeadersVisibility = DataGridHeadersVisibility.Column;
            _grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
            _grid.HorizontalGridLinesBrush = PhUi.Brush("Border");
            _grid.SelectionMode = DataGridSelectionMode.Extended;
            _grid.RowHeight = 26;
            _grid.EnableRowVirtualization = true;
            Style rowStyle = new Style(typeof(DataGridRow));
            // Each row's opacity is bound to the PhBomRow's RowOpacity property.
            rowStyle.Setters.Add(new Setter(OpacityProperty, new Binding("RowOpacity")));
            _grid.RowStyle = rowStyle;
            // A double-click opens Explorer on the selected row's file. ShowInExplorer ignores
            // paths that do not exist on disk.
            _grid.MouseDoubleClick += delegate
            {
                PhBomRow row = _grid.SelectedItem as PhBomRow;
                if (row != null) ShowInExplorer(row.Node.Path);
            };

            // The PropertyChanged trigger pushes a tick to the row immediately instead of waiting
            // for the cell edit to commit, so Generate sees the current ticks.
            _grid.Columns.Add(new DataGridCheckBoxColumn
            {
                Binding = new Binding("IsChecked") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = 32
            });
            // The file cell indents by depth through Indent. It shows an expander button bound to
            // the row's Toggle command, a coloured kind badge, and the name with the full path as
            // its tooltip.
            _grid.Columns.Add(TemplateColumn(T("PH.Col.File"),
                "<StackPanel Orientation='Horizontal' Margin='{Binding Indent}'>" +
                  "<Button Content='{Binding Glyph}' Command='{Binding Toggle}' Visibility='{Binding ExpanderVisibility}' " +
                    "Width='18' Padding='0' BorderThickness='0' Background='Transparent' Cursor='Hand' Focusable='False'/>" +
                  "<Border Background='{Binding KindBrush}' CornerRadius='3' Width='18' Height='16' Margin='2,0,6,0' ToolTip='{Binding KindText}'>" +
                    "<TextBlock Text='{Binding KindBadge}' Foreground='White' FontSize='10' FontWeight='Bold' HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                  "</Border>" +
                  "<TextBlock Text='{Binding Name}' VerticalAlignment='Center' ToolTip='{Binding Node.Path}'/>" +
                "</StackPanel>", 270));
            _grid.Columns.Add(Text(T("PH.Col.Qty"), "Quantity", 44));
            _grid.Columns.Add(Text(T("PH.Col.State"), "State", 105));
            // Kept in a field because BuildDynamicColumns places the output-format columns
            // directly after it.
            _revColumn = Text(T("PH.Col.Rev"), "Revision", 44);
            _grid.Columns.Add(_revColumn);
            _grid.Columns.Add(Text(T("PH.Col.Version"), "Version", 44));
            _grid.Columns.Add(Text(T("PH.Col.VersionDate"), "VersionDate", 120));
            _grid.Columns.Add(Text(T("PH.Col.CheckedOut"), "CheckedOutBy", 100));
            _grid.Columns.Add(Text(T("PH.Col.Config"), "Configuration", 110));
        }

        /// <summary>
        /// Builds a one-way, read-only text column bound to a row property path.
        /// </summary>
        private static DataGridTextColumn Text(string header, string path, double width)
        {
            return new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path) { Mode = BindingMode.OneWay },
                Width = width,
                IsReadOnly = true
            };
        }

        /// <summary>
        /// Wraps the XAML fragment in a DataTemplate root that declares the WPF presentation
        /// namespace, so callers pass only the cell body.
        /// </summary>
        private static DataGridTemplateColumn TemplateColumn(string header, string body, double width)
        {
            return new DataGridTemplateColumn
            {
                Header = header,
                Width = width,
                IsReadOnly = true,
                CellTemplate = (DataTemplate)XamlReader.Parse(
                    "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" + body + "</DataTemplate>")
            };
        }

        private DataGridColumn _revColumn;

        /// <summary>Ayarlar değişince (liste veya sütun ayarı) bütün dinamik sütunları yeniden kur.</summary>
        private void BuildDynamicColumns()
        {
            // The previous dynamic columns and format checkboxes are removed first, so repeated
            // calls after a settings change do not duplicate them.
            foreach (DataGridColumn c in _dynamicColumns) _grid.Columns.Remove(c);
            _dynamicColumns.Clear();
            _formatChecks.Children.Clear();

            // vi counts only columns with a non-blank Variable. Scan filters BomColumns the same
            // way, so Vals[vi] lines up with the values list passed to PhBomRow.
            int vi = 0;
            foreach (PhBomColumn c in Settings.BomColumns.Where(delegate(PhBomColumn x) { return !string.IsNullOrWhiteSpace(x.Variable); }))
            {
                DataGridTextColumn col = Text(c.Display, "Vals[" + vi + "]", 110);
                _dynamicColumns.Add(col);
                // Value columns go right after the file column. With two variables they land at
                // indexes 2 and 3, which pushes Quantity to 4. Math.Min keeps the index within the
                // column count.
                _grid.Columns.Insert(Math.Min(2 + vi, _grid.Columns.Count), col);
                vi++;
            }

            int oi = 0;
            foreach (PhOutputFormat f in Settings.ActiveFormats)
            {
                // i is the zero-based format index used in the Cells binding. oi is already
                // incremented, so IndexOf(_revColumn) + oi places the first format directly after
                // Revision and each further one after the previous. For example, with Revision at
                // index 6 two formats land at 7 and 8.
                int i = oi++;
                string path = "Cells[" + i + "]";
                // The badge binds to Background, Foreground, Text and ToolTip of Cells[i], which
                // follows the order of Settings.ActiveFormats that Scan also uses. The tooltip
                // stays up for 30 seconds.
                DataGridTemplateColumn col = TemplateColumn(f.Name,
                    "<Border Background='{Binding " + path + ".Background}' CornerRadius='9' Padding='8,1' HorizontalAlignment='Left' VerticalAlignment='Center' ToolTip='{Binding " + path + ".ToolTip}' ToolTipService.ShowDuration='30000'>" +
                      "<TextBlock Text='{Binding " + path + ".Text}' Foreground='{Binding " + path + ".Foreground}' FontSize='12' FontWeight='SemiBold'/>" +
                    "</Border>", 92);
                _dynamicColumns.Add(col);
                _grid.Columns.Insert(_grid.Columns.IndexOf(_revColumn) + oi, col);

                CheckBox cb = new CheckBox
                {
                    Content = f.Name,
                    Tag = f,
                    IsChecked = !_prefs.UncheckedFormats.Contains(f.Name, StringComparer.OrdinalIgnoreCase),
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Each click rewrites the whole unchecked list from the current checkboxes, so
                // names of formats that are no longer active drop out of the preferences.
                cb.Click += delegate
                {
                    _prefs.UncheckedFormats = _formatChecks.Children.OfType<CheckBox>().Where(
                        delegate(CheckBox x) { return x.IsChecked != true; }).Select(
                        delegate(CheckBox x) { return ((PhOutputFormat)x.Tag).Name; }).ToList();
                };
                _formatChecks.Children.Add(cb);
            }

            // Location is added after all other columns, so it is always last.
            DataGridTextColumn locationCol = Text(T("PH.Col.Location"), "Location", 90);
            _dynamicColumns.Add(locationCol);
            _grid.Columns.Add(locationCol);
        }

        private void ApplyAccess()
        {
            PhAccess a = _ctx == null ? null : _ctx.Access;
            bool bound = _ctx != null;
            // bound is tested first in each condition, so a is never read when there is no
            // context.
            foreach (FrameworkElement e in _manage) e.Visibility = bound && a.CanManage ? Visibility.Visible : Visibility.Collapsed;
            foreach (FrameworkElement e in _generate) e.Visibility = bound && a.CanGenerate ? Visibility.Visible : Visibility.Collapsed;
            // Settings show for role admins and also for users that PdmVault.IsAdmin reports as
            // vault admins.
            foreach (FrameworkElement e in _adminOnly) e.Visibility = bound && (a.IsAdmin || Pdm.PdmVault.IsAdmin(_ctx.Vault)) ? Visibility.Visible : Visibility.Collapsed;
            // This group is only ever collapsed, never made visible. It runs after the manage
            // loop, so it can hide an element that loop has just shown.
            foreach (FrameworkElement e in _sqlOnly) if (!bound || !_ctx.UseSql) e.Visibility = Visibility.Collapsed;
        }

        private void ShowDetail(bool show)
        {
            // Switches between the detail panel and the select-a-project message.
            _detail.Children[0].Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            _empty.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// A null text is shown as an empty status.
        /// </summary>
        private void SetStatus(string text) { _status.Text = text ?? ""; }

        /// <summary>Veri kaynağından listeyi alır. SQL varsa istemciden okunmaz.</summary>
        private void LoadProjects(int selectFolderId)
        {
            if (_ctx == null)
            {
                SetStatus(T("PH.Dash.NotConnected"));
                return;
            }
            List<PhProject> loaded = null;
            // With SQL in use and a repository available, the list is read directly. Otherwise it
            // is read from the vault under JobRunner, which shows each project name as progress
            // and checks for cancellation through job.Check.
            if (_ctx.UseSql && _ctx.Repository != null)
                loaded = PhProjects.List(_ctx, null);
            else
                JobRunner.Run(T("PH.Dash.Loading"), delegate(JobContext job)
                {
                    loaded = PhProjects.List(_ctx, delegate(string name) { job.SetCurrent(name); job.Check(); });
                }, true, Handle());
            // A null result becomes an empty list, so the later lookup, filter and count still
            // work.
            _all = loaded ?? new List<PhProject>();

            // The source line shows the SQL description when the repository is in use. If SQL is
            // configured but there is no repository, it shows the repository error, then the vault
            // roots on a new line. Otherwise it shows just the vault roots.
            _sourceText.Text = (_ctx.UseSql && _ctx.Repository != null ? F("PH.Dash.SourceSql", PhSql.Describe(_ctx.Settings.Sql))
                : (_ctx.UseSql ? F("PH.Dash.SourceSqlFailed", _ctx.RepositoryError) + "\n" : "")
                  + F("PH.Dash.SourceVault", string.Join(", ", _ctx.Settings.ProjectRoots)));

            PhProject select = null;
            // A folder id above zero asks for that project to be selected. If the project is not
            // in the list, it is loaded alone and inserted at the top, as happens after NewProject
            // or AdoptFolder.
            if (selectFolderId > 0)
            {
                select = _all.FirstOrDefault(delegate(PhProject p) { return p.FolderId == selectFolderId; });
                if (select == null)
                {
                    PhProject loadedOne = PhProjects.Load(_ctx, selectFolderId);
                    if (loadedOne != null) { _all.Insert(0, loadedOne); select = loadedOne; }
                }
            }
            // ApplyFilter sets the selection silently, so SelectProject is called explicitly to
            // fill the detail area.
            ApplyFilter(select);
            if (select != null) SelectProject(select);
            SetStatus(F("PH.Dash.ProjectCount", _all.Count));
        }

        /// <summary>
        /// The full loaded project list. The list box shows a filtered copy of it.
        /// </summary>
        private List<PhProject> _all = new List<PhProject>();

        private void ApplyFilter(PhProject select)
        {
            _suppress = true;
            // A new filtered list is built on each call, with PhProject.Matches deciding against
            // the filter text.
            _projects.ItemsSource = _all.Where(delegate(PhProject p) { return p.Matches(_filter.Text); }).ToList();
            _projects.SelectedItem = select;
            _suppress = false;
        }

        private void SelectProject(PhProject p)
        {
            // Re-selecting the object that is already current does nothing. This also ends the
            // loop when ApplyFilter reselects it.
            if (p == null || ReferenceEquals(p, _project)) return;
            // The refreshed object replaces the clicked one in _all, and ApplyFilter reselects it.
            // Later reference checks therefore compare against the new object.
            _project = PhProjects.Refresh(_ctx, p);
            int i = _all.IndexOf(p);
            if (i >= 0) _all[i] = _project;
            ApplyFilter(_project);
            // The previous project's BOM rows and summary are cleared before the new header is
            // shown.
            _root = null;
            _rootRow = null;
            _visible.Clear();
            _summary.Children.Clear();
            ShowDetail(true);
            ShowHeader();
            // Auto-scan runs only when a main assembly is set. Otherwise the status tells whether
            // a scan is possible.
            if (_project.MainAssemblyFileId > 0 && _prefs.AutoScan) Scan();
            else SetStatus(_project.MainAssemblyFileId > 0 ? T("PH.Dash.ReadyScan") : T("PH.Dash.NoMainAssembly"));
        }

        private void ShowHeader()
        {
            PhProject p = _project;
            _title.Text = p.DisplayName;

            // The meta line lists card fields flagged ShowInList, except Code and Name, whose
            // values are non-empty, each as Display: value. Date fields use the culture's short
            // date when PhDates.Parse succeeds and the raw text when it does not.
            IEnumerable<string> parts = Settings.CardFields
                .Where(delegate(PhCardField f) { return f.ShowInList && !string.Equals(f.Key, "Code", StringComparison.OrdinalIgnoreCase) && !string.Equals(f.Key, "Name", StringComparison.OrdinalIgnoreCase); })
                .Select(delegate(PhCardField f) { return (f: f, v: p.Get(f.Key)); })
                .Where(delegate((PhCardField f, string v) x) { return !string.IsNullOrEmpty(x.v); })
                .Select(delegate((PhCardField f, string v) x) { return x.f.Display + ": " + (x.f.KindEnum == PhFieldKind.Date ? (PhDates.Parse(x.v) == null ? x.v : ((DateTime)PhDates.Parse(x.v)).ToString("d", Sofa.Core.Localization.L.Culture)) : x.v); });
            // These four keys are appended only when their field exists and is not already listed
            // through ShowInList, so no value appears twice.
            foreach (string key in new[] { "Manager", "StartDate", "DueDate", "Status" })
            {
                PhCardField f = Settings.Field(key);
                if (f == null || f.ShowInList) continue;
                string v = p.Get(key);
                if (!string.IsNullOrEmpty(v)) parts = parts.Concat(new[] { f.Display + ": " + (f.KindEnum == PhFieldKind.Date ? (PhDates.Parse(v) == null ? v : ((DateTime)PhDates.Parse(v)).ToString("d", Sofa.Core.Localization.L.Culture)) : v) });
            }
            _meta.Text = string.Join("   ·   ", parts);
            _folder.Text = p.FolderPath;
            // Only the file name of the main assembly path is shown, or the not-selected text when
            // the path is empty.
            _mainAsm.Text = T("PH.Field.MainAssembly") + ": " + (string.IsNullOrEmpty(p.MainAssemblyPath) ? T("PH.Dash.NotSelected") : Path.GetFileName(p.MainAssemblyPath));
            // Redraws the list items so a changed DisplayName or Customer appears without
            // resetting the list.
            _projects.Items.Refresh();
        }

        /// <summary>Seçili projenin ana montajını yeniden okur ve listeyi kurar.</summary>
        private void Scan()
        {
            if (_project == null) return;
            if (string.IsNullOrEmpty(_project.MainAssemblyPath))
            {
                Msg.Info(T("PH.Err.NoMainAssembly"));
                return;
            }
            PhBomNode root = null;
            int count = 0;
            // The project is captured before the job, so the scanner and SaveScan work on the
            // project that was selected when the scan began.
            PhProject project = _project;
            JobRunner.Run(F("PH.Dash.Scanning", project.DisplayName), delegate(JobContext job)
            {
                // The scanner reports each file name as progress and uses job.Check for
                // cancellation.
                PhBomScanner scanner = new PhBomScanner(_ctx.Vault, Settings, project,
                    delegate(string name) { job.SetCurrent(name); }, job.Check, true);
                root = scanner.Build();
                count = scanner.FileCount;
                job.Info(F("PH.Dash.ScanDone", count));
            }, true, Handle());
            // Without a tree nothing is saved, and the grid keeps the rows it had.
            if (root == null) return;
            _root = root;
            // The scan result is saved before the row tree is built.
            PhProjects.SaveScan(_ctx, project, root);

            // Formats and value columns are taken in the same order and with the same filter as in
            // BuildDynamicColumns, so the Cells[i] and Vals[i] bindings line up.
            List<PhOutputFormat> formats = Settings.ActiveFormats.ToList();
            List<PhBomColumn> values = Settings.BomColumns.Where(delegate(PhBomColumn c) { return !string.IsNullOrWhiteSpace(c.Variable); }).ToList();
            // The callback passed to each row rebuilds the visible list unless _bulkToggle is set.
            _rootRow = new PhBomRow(root, null, formats, values, delegate(PhBomRow _) { if (!_bulkToggle) RebuildVisible(); });
            RebuildVisible();
            ShowSummary();
            SetStatus(F("PH.Dash.ScanDone", count) + "  ·  " + DateTime.Now.ToString("t", Sofa.Core.Localization.L.Culture));
        }

        /// <summary>
        /// True while SetExpanded runs, so per-row callbacks skip rebuilding the grid once for
        /// every row.
        /// </summary>
        private bool _bulkToggle;

        /// <summary>
        /// Walks the row tree depth-first, parents before children. Normally a collapsed row hides
        /// its children. With only-problems on, expansion is ignored, and a row whose subtree has
        /// no problem is skipped together with its children. Example: root is expanded, child A is
        /// collapsed, and A's child B has a problem. Normally root and A show; with only-problems,
        /// root, A and B show.
        /// </summary>
        private void RebuildVisible()
        {
            _visible.Clear();
            // With no scan yet, the grid stays empty.
            if (_rootRow == null) return;
            bool only = _onlyProblems.IsChecked == true;

            AddRow(_rootRow);

            void AddRow(PhBomRow r)
            {
                if (only && !r.SubtreeHasProblem) return;
                _visible.Add(r);
                if (!r.IsExpanded && !only) return;
                foreach (PhBomRow c in r.Children) AddRow(c);
            }
        }

        private void SetExpanded(bool expanded)
        {
            if (_rootRow == null) return;
            _bulkToggle = true;
            // try/finally resets _bulkToggle even if setting a row throws, so later single toggles
            // still rebuild.
            try
            {
                // Root and every descendant are set first, then one rebuild follows.
                foreach (PhBomRow r in new[] { _rootRow }.Concat(_rootRow.Descendants())) r.IsExpanded = expanded;
            }
            finally { _bulkToggle = false; }
            RebuildVisible();
        }

        private void ShowSummary()
        {
            _summary.Children.Clear();
            // The badges count every node in the flattened tree, not just the visible rows.
            List<PhBomNode> nodes = PhBomNode.Flatten(_root);
            _summary.Children.Add(new TextBlock
            {
                Text = F("PH.Dash.Files", nodes.Count),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Foreground = PhUi.Brush("TextMuted")
            });
            (int current, int stale, int missing) = PhOutputRules.Summarize(nodes);
            (Brush bg, Brush fg) c = PhUi.StateBrushes(PhOutputState.Current);
            (Brush bg, Brush fg) s = PhUi.StateBrushes(PhOutputState.Stale);
            (Brush bg, Brush fg) m = PhUi.StateBrushes(PhOutputState.Missing);
            _summary.Children.Add(PhUi.Badge(T("PH.Out.Current") + ": " + current, c.bg, c.fg));
            _summary.Children.Add(PhUi.Badge(T("PH.Out.Stale") + ": " + stale, s.bg, s.fg));
            _summary.Children.Add(PhUi.Badge(T("PH.Out.Missing") + ": " + missing, m.bg, m.fg));
            int held = nodes.Count(delegate(PhBomNode n) { return !string.IsNullOrEmpty(n.CheckedOutBy); });
            // The checked-out badge appears only when at least one file has a CheckedOutBy user.
            if (held > 0)
                _summary.Children.Add(PhUi.Badge(F("PH.Dash.CheckedOutCount", held), PhUi.Brush("Primary"), PhUi.Brush("PrimarySoft")));
            _summary.Children.Add(new TextBlock
            {
                Text = T("PH.Dash.LegendName"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
                FontSize = 11,
                Foreground = PhUi.Brush("TextSubtle")
            });
        }

        private void Generate(bool onlyProblems)
        {
            if (_project == null || _root == null) { Msg.Info(T("PH.Dash.ScanFirst")); return; }
            if (_generator == null) { Msg.Warn(T("PH.Dash.NoGenerator")); return; }
            // Formats come from the ticked checkboxes, each Tag holding its PhOutputFormat.
            List<PhOutputFormat> formats = _formatChecks.Children.OfType<CheckBox>()
                .Where(delegate(CheckBox c) { return c.IsChecked == true; })
                .Select(delegate(CheckBox c) { return (PhOutputFormat)c.Tag; }).ToList();
            if (formats.Count == 0) { Msg.Info(T("PH.Dash.NoFormat")); return; }

            IEnumerable<PhBomNode> work;
            // Problem mode passes every node and lets PhOutputRules.Jobs choose, with onlyProblems
            // set. Checked mode uses the ticked rows, or the grid selection when none are ticked.
            if (onlyProblems)
                work = PhBomNode.Flatten(_root);
            else
            {
                List<PhBomRow> picked = new[] { _rootRow }.Concat(_rootRow.Descendants())
                    .Where(delegate(PhBomRow r) { return r.IsChecked; }).ToList();
                if (picked.Count == 0) picked = _grid.SelectedItems.OfType<PhBomRow>().ToList();
                if (picked.Count == 0) { Msg.Info(T("PH.Dash.NothingChecked")); return; }
                work = picked.Select(delegate(PhBomRow r) { return r.Node; });
            }

            List<PhExportJob> jobs = PhOutputRules.Jobs(work, formats, onlyProblems);
            if (jobs.Count == 0) { Msg.Info(T("PH.Dash.NothingToGenerate")); return; }
            // The confirmation shows the number of jobs computed above.
            if (!Msg.Confirm(F("PH.Dash.ConfirmGenerate", jobs.Count))) return;

            List<PhExportResult> results = null;
            // The project is captured for the job, as in Scan.
            PhProject project = _project;
            JobRunner.Run(F("PH.Dash.Generating", project.DisplayName), delegate(JobContext job)
            {
                results = _generator.Generate(_ctx, project, jobs, job);
            }, false, Handle());
            // Results are logged only when SQL is in use, the project is stored (Id above zero)
            // and at least one result came back. A logging failure is written to the log and does
            // not stop the flow.
            if (results != null && results.Count > 0 && _ctx.UseSql && project.Id > 0)
            {
                try { if (_ctx.Repository != null) _ctx.Repository.LogExports(project, _ctx.UserName, results); }
                catch (Exception ex) { Sofa.Core.Logging.Log.Error("ProjectHub çıktı günlüğü", ex); }
            }
            // A rescan follows so the output states reflect the generated files. It also runs when
            // no results came back.
            Scan();
        }

        // ------------------------------------------------------------------ komutlar

        private void NewProject()
        {
            List<EPDM.Interop.epdm.IEdmFolder5> roots = PhProjects.Roots(_ctx.Vault, Settings);
            // With no configured roots there is nowhere to create a project. One root is used
            // directly, and several are offered in a picker.
            if (roots.Count == 0) { Msg.Warn(T("PH.Err.NoRoots")); return; }
            EPDM.Interop.epdm.IEdmFolder5 parent;
            if (roots.Count == 1)
                parent = roots[0];
            else
            {
                PhVaultItem pick = PhListPicker.Pick(T("PH.Dash.PickRoot"), null,
                    roots.Select(delegate(EPDM.Interop.epdm.IEdmFolder5 r) { return new PhVaultItem { Id = r.ID, FolderId = r.ID, Path = r.LocalPath, IsFolder = true }; }).ToList(),
                    Handle()) as PhVaultItem;
                // The picked item's Id is a folder id and is resolved back to the vault folder. A
                // cancelled pick ends the command.
                parent = pick == null ? null : Pdm.PdmVault.Folder(_ctx.Vault, pick.Id);
            }
            if (parent == null) return;
            PhProject made = PhCommands.CreateProject(_ctx, parent, Handle());
            // Reloads the list and selects the new project's folder.
            if (made != null) LoadProjects(made.FolderId);
        }

        private void AdoptFolder()
        {
            List<EPDM.Interop.epdm.IEdmFolder5> roots = PhProjects.Roots(_ctx.Vault, Settings);
            // Candidates are subfolders of the roots whose folder id is not already a listed
            // project. They are sorted by path, ignoring case.
            HashSet<int> known = new HashSet<int>(_all.Select(delegate(PhProject p) { return p.FolderId; }));
            List<PhVaultItem> items = roots
                .SelectMany(delegate(EPDM.Interop.epdm.IEdmFolder5 r) { return Pdm.PdmFolders.SubFolders(r); })
                .Where(delegate(EPDM.Interop.epdm.IEdmFolder5 f) { return !known.Contains(f.ID); })
                .Select(delegate(EPDM.Interop.epdm.IEdmFolder5 f) { return new PhVaultItem { Id = f.ID, FolderId = f.ID, Path = f.LocalPath, IsFolder = true }; })
                .OrderBy(delegate(PhVaultItem f) { return f.Path; }, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            if (items.Count == 0) { Msg.Info(T("PH.Dash.NoCandidates")); return; }
            PhVaultItem pick = PhListPicker.Pick(T("PH.Dash.PickFolder"), T("PH.Dash.PickFolderHelp"), items, Handle()) as PhVaultItem;
            if (pick == null) return;
            PhProject made = PhCommands.AdoptProject(_ctx, Pdm.PdmVault.Folder(_ctx.Vault, pick.Id), Handle());
            if (made != null) LoadProjects(made.FolderId);
        }

        private void EditProject()
        {
            if (_project == null) return;
            // The dialog edits a clone, so cancelling leaves the current project untouched.
            PhProjectDialog dialog = new PhProjectDialog(Settings, _project.Clone(), PhDialogMode.Edit,
                PhVault.UserNames(_ctx.Vault), null, null);
            if (!dialog.ShowDialogOwned(Handle()).GetValueOrDefault()) return;
            PhProject project = dialog.Project;
            // Save returns warnings. They are shown after the list and header are updated.
            List<string> warnings = PhProjects.Save(_ctx, project, false);
            ReplaceCurrent(project);
            PhCommands.ShowWarnings(T("PH.Msg.Saved"), warnings);
        }

        private void PickMainAssembly()
        {
            if (_project == null) return;
            List<PhVaultItem> assemblies = PhProjects.Assemblies(_ctx, _project);
            if (assemblies.Count == 0) { Msg.Info(T("PH.Dash.NoAssemblies")); return; }
            PhVaultItem pick = PhListPicker.Pick(T("PH.Dash.PickAssembly"), T("PH.Dash.PickAssemblyHelp"), assemblies, Handle()) as PhVaultItem;
            if (pick == null) return;
            // The main assembly is set on a clone, which then replaces the current project. A
            // rescan follows because the BOM root has changed.
            PhProject project = _project.Clone();
            List<string> warnings = PhProjects.SetMainAssembly(_ctx, project, pick);
            ReplaceCurrent(project);
            PhCommands.ShowWarnings(null, warnings);
            Scan();
        }

        private void ApplyPermissions()
        {
            if (_project == null) return;
            // Without presets in the settings there is nothing to pick.
            if (Settings.PermissionPresets.Count == 0) { Msg.Info(T("PH.Dash.NoPresets")); return; }
            PhPermissionPreset preset = PhListPicker.Pick(T("PH.Dash.PickPreset"), T("PH.Dash.PickPresetHelp"),
                Settings.PermissionPresets.ToList(), Handle()) as PhPermissionPreset;
            if (preset == null) return;
            List<string> warnings = PhPermissions.Apply(_ctx.Vault, _project, preset);
            PhCommands.ShowWarnings(T("PH.Msg.PermissionsApplied"), warnings);
        }

        private void RemoveProject()
        {
            // Only a stored project (Id above zero) with a repository can be removed. The record
            // is deleted through Repository.Delete, and the list reloads without a selection.
            if (_project == null || _project.Id <= 0 || _ctx.Repository == null) return;
            if (!Msg.Confirm(F("PH.Dash.ConfirmRemove", _project.DisplayName))) return;
            _ctx.Repository.Delete(_project.Id);
            _project = null;
            ShowDetail(false);
            LoadProjects(0);
        }

        private void OpenFolder()
        {
            // The path is quoted so a folder with spaces reaches Explorer as one argument.
            if (_project != null && Directory.Exists(_project.FolderPath))
                System.Diagnostics.Process.Start("explorer.exe", "\"" + _project.FolderPath + "\"");
        }

        /// <summary>
        /// The /select, switch makes Explorer open the containing folder with the file highlighted.
        /// </summary>
        private static void ShowInExplorer(string path)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
        }

        private void ExportExcel()
        {
            if (_project == null || _root == null) { Msg.Info(T("PH.Dash.ScanFirst")); return; }
            // The suggested name is the sanitized display name plus -BOM.xlsx. A null name falls
            // back to ProjectHub in SafeFileName.
            string path = FormDialog.PickSave(SafeFileName(_project.DisplayName) + "-BOM.xlsx", T("Common.ExcelFilter") + "|*.xlsx");
            if (path == null) return;
            PhExcel.Export(path, _project, _root, Settings);
            // Starting the path opens the file in its associated program.
            if (Msg.Confirm(T("PH.Dash.ExcelDone"))) System.Diagnostics.Process.Start(path);
        }

        private static string SafeFileName(string s)
        {
            return Sofa.Core.Text.TokenTemplate.SafeFileName(s ?? "ProjectHub");
        }

        private void OpenSettings()
        {
            // Only when the settings command returns true are the columns and access rebuilt, the
            // selection cleared and the projects reloaded, because all of these come from the
            // settings.
            if (!PhCommands.OpenSettings(_ctx, Handle())) return;
            BuildDynamicColumns();
            ApplyAccess();
            _project = null;
            ShowDetail(false);
            LoadProjects(0);
        }

        private void ReplaceCurrent(PhProject p)
        {
            // Matches by FolderId rather than by reference, because callers pass a clone or a
            // newly saved object.
            int i = _all.FindIndex(delegate(PhProject x) { return x.FolderId == p.FolderId; });
            if (i >= 0) _all[i] = p;
            _project = p;
            ApplyFilter(p);
            ShowHeader();
        }

        /// <summary>
        /// The Win32 handle of this window, passed to pickers, dialogs and JobRunner.
        /// </summary>
        private IntPtr Handle()
        {
            return new System.Windows.Interop.WindowInteropHelper(this).Handle;
        }
    }
}
