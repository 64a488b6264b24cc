/*
 * WPF building blocks for the SerialForge designer pages. SfEnumItem turns enum values into
 * localized combo items. SfListConverter shows a string list in a single text cell and splits the
 * edited text back into a list. SfUi creates themed controls whose bindings use property paths
 * resolved against the inherited DataContext, lays them out in rows and label grids, and offers a
 * modal multi-select picker. SfPreviewRow flattens one SfPlan into display strings for the preview
 * table. Its status is chosen in priority order: error, then skip, then rename, then variables
 * only.
 */
#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EPDM.Interop.epdm;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Pdm;

namespace LorriTix.Modules.SerialForge
{
    // ==========================================================
    //  View models and small WPF helpers
    // ==========================================================

    internal sealed class SfEnumItem
    {
        public object Value { get; set; }

        public string Text { get; set; }

        public override string ToString() { return Text; }

        public static List<SfEnumItem> Of<T>() where T : struct
        {
            // Each value keeps its boxed enum as Value, so the "Value" selected-value path writes
            // the enum itself back to the bound property. The text key is
            // "SF.Enum.<TypeName>.<ValueName>"; for an enum Mode with value Auto, the key is
            // "SF.Enum.Mode.Auto".
            return Enum.GetValues(typeof(T)).Cast<object>().Select(v => new SfEnumItem
            {
                Value = v,
                Text = L.T("SF.Enum." + typeof(T).Name + "." + (v != null ? v.ToString() : ""))
            }).ToList();
        }
    }

    /// <summary>Joins / splits a list of values with "; " for one-line table cells.</summary>
    internal sealed class SfListConverter : System.Windows.Data.IValueConverter
    {
        public static readonly SfListConverter Instance = new SfListConverter();

        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        {
            IEnumerable<string> list = value as IEnumerable<string>;
            // Anything other than a string sequence, null included, displays as an empty string.
            // ["A", "B"] displays as "A; B".
            return list == null ? "" : string.Join("; ", list);
        }

        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
        {
            // Splitting is done by SfRuleMatcher.SplitList, and a new List is built on each call.
            // A non-string value is passed on as null.
            return SfRuleMatcher.SplitList(value as string).ToList();
        }
    }

    /// <summary>Constructors and layout helpers shared by all the designer pages.</summary>
    internal static class SfUi
    {
        public static ResourceDictionary Theme { get { return SofaWindow.Theme; } }

        public static Button Tool(string text, System.Action a, string tip = null)
        {
            Button b = new Button { Content = text, Style = (Style)Theme["ToolButton"], ToolTip = tip };
            // The action is run through Msg.Guard rather than called directly from the click
            // event.
            b.Click += (s, e) => Msg.Guard(a);
            return b;
        }

        public static Button Btn(string text, System.Action a, bool primary = false)
        {
            // The right margin spaces consecutive buttons placed side by side in a Row.
            Button b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0) };
            if (primary)
            {
                b.Style = (Style)Theme["PrimaryButton"];
            }
            b.Click += (s, e) => Msg.Guard(a);
            return b;
        }

        public static TextBlock Help(string text)
        {
            return new TextBlock
            {
                Text = text,
                Style = (Style)Theme["Subtitle"],
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
        }

        public static TextBlock Header(string text)
        {
            return new TextBlock
            {
                Text = text.ToUpper(L.Culture),
                Style = (Style)Theme["SectionHeader"],
                Margin = new Thickness(0, 12, 0, 4)
            };
        }

        public static StackPanel Row(params UIElement[] items)
        {
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            foreach (UIElement e in items)
            {
                sp.Children.Add(e);
            }
            return sp;
        }

        /// <summary>Two-column label / control grid. A null label puts the control spanning both columns.</summary>
        public static Grid Form(params (string, UIElement)[] rows)
        {
            Grid g = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            // The label column is a fixed 190 units wide, and the control column takes the
            // remaining width.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // r advances once per pair, so each label and control pair sits on its own auto-height
            // row.
            int r = 0;
            foreach ((string, UIElement) row in rows)
            {
                string label = row.Item1;
                UIElement el = row.Item2;
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                if (label != null)
                {
                    TextBlock tb = new TextBlock
                    {
                        Text = label,
                        Style = (Style)Theme["FieldLabel"],
                        Margin = new Thickness(0, 5, 10, 5),
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap
                    };
                    Grid.SetRow(tb, r);
                    g.Children.Add(tb);
                }

                FrameworkElement fe = el as FrameworkElement;
                if (fe != null)
                {
                    // Any margin already set on the control is overwritten so that rows space
                    // evenly.
                    fe.Margin = new Thickness(0, 3, 0, 3);
                }
                Grid.SetRow(el, r);
                // Without a label, the control starts in column 0 and spans both columns.
                Grid.SetColumn(el, label != null ? 1 : 0);
                if (label == null)
                {
                    Grid.SetColumnSpan(el, 2);
                }
                g.Children.Add(el);
                r++;
            }
            return g;
        }

        public static TextBox Text(string path, bool multiline = false, double height = 0)
        {
            TextBox t = new TextBox();
            if (multiline)
            {
                t.AcceptsReturn = true;
                t.TextWrapping = TextWrapping.Wrap;
                t.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                // A multiline box uses 80 as its height whenever the requested height is 0 or
                // negative.
                t.Height = height > 0 ? height : 80;
                t.VerticalContentAlignment = VerticalAlignment.Top;
            }
            if (path != null)
            {
                // The source is updated on every keystroke, not when focus leaves the box.
                t.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(path)
                {
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                });
            }
            return t;
        }

        public static TextBox ListText(string path)
        {
            TextBox t = new TextBox();
            // The source is updated on lost focus, so the text is split into a new list once
            // editing ends rather than on each keystroke.
            t.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(path)
            {
                Converter = SfListConverter.Instance,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus
            });
            return t;
        }

        public static CheckBox Check(string path, string label)
        {
            CheckBox c = new CheckBox { Content = label, Margin = new Thickness(0, 3, 0, 3) };
            c.SetBinding(CheckBox.IsCheckedProperty, new System.Windows.Data.Binding(path));
            return c;
        }

        public static ComboBox EnumCombo<T>(string path) where T : struct
        {
            ComboBox c = new ComboBox
            {
                ItemsSource = SfEnumItem.Of<T>(),
                DisplayMemberPath = "Text",
                SelectedValuePath = "Value",
                MinWidth = 180,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            c.SetBinding(ComboBox.SelectedValueProperty, new System.Windows.Data.Binding(path));
            return c;
        }

        /// <summary>Editable combo for fields with suggested values that still accept free text.</summary>
        public static ComboBox EditableCombo(string path, System.Collections.IEnumerable items)
        {
            ComboBox c = new ComboBox { IsEditable = true, ItemsSource = items, MinWidth = 180 };
            // Binding Text instead of the selected item keeps typed values that are not among the
            // suggestions. The source is updated on lost focus.
            c.SetBinding(ComboBox.TextProperty, new System.Windows.Data.Binding(path)
            {
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus
            });
            return c;
        }

        public static DataGridComboBoxColumn EnumColumn<T>(string header, string path, double width) where T : struct
        {
            // Uses the same Value/Text mapping as EnumCombo, so the cell edits the enum value
            // itself.
            return new DataGridComboBoxColumn
            {
                Header = header,
                ItemsSource = SfEnumItem.Of<T>(),
                DisplayMemberPath = "Text",
                SelectedValuePath = "Value",
                SelectedValueBinding = new System.Windows.Data.Binding(path),
                Width = width
            };
        }

        public static DataGridTextColumn TextColumn(string header, string path, double width, bool list = false)
        {
            return new DataGridTextColumn
            {
                Header = header,
                Binding = list
                    ? new System.Windows.Data.Binding(path) { Converter = SfListConverter.Instance }
                    : new System.Windows.Data.Binding(path),
                Width = width
            };
        }

        public static DataGrid Table(System.Collections.IEnumerable items, bool canAdd = true)
        {
            return new DataGrid
            {
                ItemsSource = items,
                CanUserAddRows = canAdd,
                CanUserDeleteRows = canAdd,
                AutoGenerateColumns = false,
                SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                MinHeight = 90,
                Margin = new Thickness(0, 4, 0, 4)
            };
        }

        public static void Move<T>(IList<T> items, T item, int delta)
        {
            // Nothing moves when the item is null, absent from the list, or would land outside the
            // list. For [A, B, C] with C and delta -1: i = 2, j = 1, giving [A, C, B].
            if (item == null) return;
            int i = items.IndexOf(item);
            int j = i + delta;
            if (i < 0 || j < 0 || j >= items.Count)
            {
                return;
            }
            items.RemoveAt(i);
            items.Insert(j, item);
        }

        /// <summary>Small picker that edits a multi-select list. Returns null when cancelled.</summary>
        public static List<string> PickMany(string title, IList<string> options, IEnumerable<string> current)
        {
            // The empty-options case also returns null, just as a cancel does.
            if (options == null || options.Count == 0)
            {
                Msg.Info(L.T("SF.NoOptions"));
                return null;
            }

            SofaWindow win = new SofaWindow { Title = title, Width = 380, Height = 480, ResizeMode = ResizeMode.CanResizeWithGrip };
            // Current values match options without regard to case, so "abc" preselects the option
            // "ABC"; the result uses the option's own spelling.
            HashSet<string> cur = new HashSet<string>(current ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);

            ListBox lb = new ListBox { SelectionMode = SelectionMode.Multiple, Margin = new Thickness(12) };
            foreach (string o in options)
            {
                lb.Items.Add(o);
                if (cur.Contains(o))
                {
                    lb.SelectedItems.Add(o);
                }
            }

            Button ok = new Button { Content = L.T("Common.Ok"), IsDefault = true, Style = (Style)Theme["PrimaryButton"],
                Margin = new Thickness(0, 0, 8, 0) };
            // Setting DialogResult closes the modal window with true. The cancel button's IsCancel
            // closes it without a true result.
            ok.Click += (s, e) => { win.DialogResult = true; };
            Button cancel = new Button { Content = L.T("Common.Cancel"), IsCancel = true };

            StackPanel bar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(12, 0, 12, 12)
            };
            bar.Children.Add(ok);
            bar.Children.Add(cancel);

            DockPanel root = new DockPanel();
            // The button bar is docked to the bottom and added first, so the list box, as the last
            // child, fills the remaining space.
            DockPanel.SetDock(bar, Dock.Bottom);
            root.Children.Add(bar);
            root.Children.Add(lb);
            win.Content = root;

            // A false or null dialog result both count as cancelled.
            if (win.ShowDialogOwned() != true) return null;
            return lb.SelectedItems.Cast<string>().ToList();
        }
    }

    /// <summary>One row of the preview-all table.</summary>
    internal sealed class SfPreviewRow
    {
        public string File { get; set; }

        public string Folder { get; set; }

        public string Rule { get; set; }

        public string NewName { get; set; }

        public string Variables { get; set; }

        public string Drawings { get; set; }

        public string Status { get; set; }

        public string Detail { get; set; }

        public static SfPreviewRow From(SfPlan p, string folder, string drawings)
        {
            // The rule shows its Name, else its Id, else an empty string. NewName is filled only
            // for plans that rename, and a null drawings value becomes "".
            SfPreviewRow r = new SfPreviewRow
            {
                File = p.OldName,
                Folder = folder,
                Rule = p.Rule != null ? (p.Rule.Name ?? p.Rule.Id ?? "") : "",
                NewName = p.Rename ? p.NewName : "",
                Variables = string.Join("; ", p.Vars.Select(v => v.ToString())),
                Drawings = drawings ?? ""
            };
            // An error outranks a skip reason, which outranks a rename. Only plans with none of
            // these show the variables-only status.
            if (p.Error != null)
            {
                r.Status = L.T("SF.Pv.Error");
                r.Detail = SfCommands.Describe(p.Error);
            }
            else if (p.SkipReason != null)
            {
                r.Status = L.T("SF.Pv.Skip");
                r.Detail = SfCommands.Describe(p.SkipReason);
            }
            else if (p.Rename)
            {
                r.Status = L.T("SF.Pv.Rename");
                // The counter text appears only when a number was allocated; Scheme may be null,
                // and then null is passed for the counter. Skipped numbers are appended after " ·
                // ". For example, with Skipped = [3, 4] the detail ends with the skipped text
                // listing "3, 4".
                r.Detail = (p.Allocated != null ? L.F("SF.Pv.Counter", p.Scheme?.EffectiveCounter, p.Scope, p.Allocated) : "")
                    + (p.Skipped.Count > 0 ? " · " + L.F("SF.Exec.SkippedNumbers", string.Join(", ", p.Skipped)) : "");
            }
            else
            {
                r.Status = L.T("SF.Pv.VarsOnly");
                // A plan that keeps its name shows the already-named note only when AlreadyNamed
                // is set, and otherwise an empty detail.
                r.Detail = p.AlreadyNamed ? L.T("SF.Skip.AlreadyNamed") : "";
            }
            return r;
        }
    }
}
