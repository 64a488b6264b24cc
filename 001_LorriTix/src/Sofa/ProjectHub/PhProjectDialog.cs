/*
 * Shows a fixed-width window that edits a clone of the given project, so the caller's object stays
 * unchanged unless OK is pressed. The constructor builds one editor per card field through Editor,
 * and each editor registers a reader delegate in _readers. Collect later runs every reader and
 * writes the trimmed text back into the draft. Accept collects, keeps the window open while any
 * required field is blank, and otherwise publishes the draft as Project. In create and adopt modes
 * a preset list is added when presets exist, and PresetName reads its selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace Sofa.ProjectHub
{
    /// <summary>
    /// Proje kartı penceresi: her kart alanı türüne göre bir düzenleyiciyle; oluşturma ve
    /// benimsemede erişim şablonu seçimi, oluşturmada üst klasör ve kod önerisi.
    /// </summary>
    internal sealed class PhProjectDialog : SofaWindow
    {
        private readonly PhSettings _settings;
        private readonly PhProject _draft;
        /// <summary>
        /// Holds one reader per field that got an editor, keyed by that field. Collect and the
        /// required check in Accept both walk this map, so a field with no reader is never written
        /// back or validated.
        /// </summary>
        private readonly Dictionary<PhCardField, Func<string>> _readers = new Dictionary<PhCardField, Func<string>>();
        /// <summary>
        /// Stays null in Edit mode or when no presets are configured. PresetName then yields "".
        /// </summary>
        private readonly ComboBox _preset;

        /// <summary>The edited copy of the seed; set when the dialog closes with OK.</summary>
        public PhProject Project { get; private set; }

        /// <summary>The chosen permission preset; "" for none.</summary>
        public string PresetName { get { return (_preset?.SelectedItem as PhOption)?.Value ?? ""; } }

        public PhProjectDialog(PhSettings settings, PhProject seed, PhDialogMode mode, IList<string> users,
                               Func<PhProject, string> proposeCode = null, string parentPath = null)
        {
            _settings = settings;
            // The clone gets its own Values dictionary, so typing and the Propose button never
            // touch the seed. A null seed starts a blank project.
            _draft = (seed ?? new PhProject()).Clone();
            Title = "ProjectHub — " + L.T(mode == PhDialogMode.Create ? "PH.Menu.NewProject"
                                        : mode == PhDialogMode.Adopt ? "PH.Menu.Adopt" : "PH.Menu.EditProject");
            Width = 620;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;

            var panel = new StackPanel { Margin = new Thickness(18) };
            // The title text is taken once at open time and is not refreshed while fields are
            // edited.
            panel.Children.Add(new TextBlock { Text = _draft.DisplayName, Style = PhUi.Style("Title") });
            // A parent path passed in takes the help line. Otherwise the draft's own folder path
            // is shown, and nothing is shown when both are empty.
            if (!string.IsNullOrEmpty(parentPath)) panel.Children.Add(PhUi.Help(L.F("PH.Dlg.Parent", parentPath)));
            else if (!string.IsNullOrEmpty(_draft.FolderPath)) panel.Children.Add(PhUi.Help(_draft.FolderPath));

            // Fields with blank keys and the "MainAssembly" key get no editor, so their values
            // pass through the clone unchanged.
            var fields = _settings.CardFields.Where(f => !string.IsNullOrWhiteSpace(f.Key)
                                                  && !string.Equals(f.Key, "MainAssembly", StringComparison.OrdinalIgnoreCase)).ToList();
            // Without card fields the code and name are still edited, so a project always has an identity.
            if (fields.Count == 0)
                fields = new List<PhCardField> { new PhCardField { Key = "Code" }, new PhCardField { Key = "Name" } };
            // Required fields get a leading "* " on their label. The label column is 170 wide, as
            // in the preset row.
            foreach (var f in fields) panel.Children.Add(PhUi.Row((f.Required ? "* " : "") + f.Display, Editor(f, users, proposeCode), 170));

            if (mode != PhDialogMode.Edit && _settings.PermissionPresets.Count > 0)
            {
                var options = new List<PhOption> { new PhOption { Value = "", Text = L.T("PH.Dlg.NoPreset") } }
                    .Concat(_settings.PermissionPresets.Select(p => new PhOption { Value = p.Name, Text = p.Name })).ToList();
                _preset = new ComboBox { ItemsSource = options, Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
                // For example, DefaultPreset "standard" selects a preset named "Standard", because
                // the match ignores case. An unknown or empty default falls back to the no-preset
                // entry at index 0.
                _preset.SelectedItem = options.FirstOrDefault(o => string.Equals(o.Value, _settings.DefaultPreset, StringComparison.OrdinalIgnoreCase)) ?? options[0];
                panel.Children.Add(PhUi.Row(L.T("PH.Dlg.Preset"), _preset, 170));
            }

            panel.Children.Add(PhUi.OkCancel(Accept, 16));
            Content = panel;
        }

        private UIElement Editor(PhCardField f, IList<string> users, Func<PhProject, string> proposeCode)
        {
            var value = _draft.Get(f.Key);
            switch (f.KindEnum)
            {
                case PhFieldKind.Date:
                    // The picker is read back through PhDates.Format, so the card gets yyyy-MM-dd
                    // text, or "" when the date is cleared.
                    var date = new DatePicker { SelectedDate = PhDates.Parse(value), Width = 160 };
                    _readers[f] = () => PhDates.Format(date.SelectedDate);
                    return date;
                case PhFieldKind.User:
                case PhFieldKind.List:
                    // User fields offer the passed user list, or an empty list when it is null.
                    // List fields offer the field's own values. Both combos are editable, so free
                    // text is kept as typed.
                    var combo = new ComboBox { IsEditable = true, Width = 300,
                        ItemsSource = f.KindEnum == PhFieldKind.User ? (users ?? new List<string>()) : f.Values };
                    combo.Text = value;
                    _readers[f] = () => combo.Text;
                    return combo;
                default:
                    var box = new TextBox { Text = value, Width = 380 };
                    if (f.KindEnum == PhFieldKind.Multiline)
                    {
                        box.AcceptsReturn = true;
                        box.Height = 64;
                        box.TextWrapping = TextWrapping.Wrap;
                    }
                    _readers[f] = () => box.Text;
                    // Only the Code field gets the Propose button, and only when a proposal
                    // function was passed.
                    if (proposeCode == null || !string.Equals(f.Key, "Code", StringComparison.OrdinalIgnoreCase)) return box;
                    // The proposal sees what is typed in the other fields, so templates using them work.
                    var row = new StackPanel { Orientation = Orientation.Horizontal };
                    box.Width = 260;
                    row.Children.Add(box);
                    // Collect runs first so that proposeCode sees what is currently typed in every
                    // field. A null proposal leaves the code box as it was.
                    row.Children.Add(PhUi.Tool(L.T("PH.Dlg.Propose"), delegate { Collect(); box.Text = proposeCode(_draft) ?? box.Text; }));
                    return row;
            }
        }

        private void Collect()
        {
            // Null reader text becomes "" and all text is trimmed. PhProject.Set also trims the
            // key before storing.
            foreach (var kv in _readers) _draft.Set(kv.Key.Key, (kv.Value() ?? "").Trim());
        }

        private void Accept()
        {
            Collect();
            // This check runs after Collect, so whitespace-only input counts as missing. Only
            // fields that have an editor are checked.
            var missing = _readers.Keys.Where(f => f.Required && string.IsNullOrEmpty(_draft.Get(f.Key))).Select(f => f.Display).ToList();
            if (missing.Count > 0)
            {
                Msg.Warn(L.F("PH.Dlg.Required", string.Join(", ", missing)));
                return;
            }
            Project = _draft;
            // Setting DialogResult closes the window. When a required value is missing, the method
            // returns before this line and the dialog stays open.
            DialogResult = true;
        }
    }
}
