/*
 * Wraps one BOM tree node as a row for a WPF tree view and builds the row's whole subtree in the
 * constructor, so each row knows its parent, depth and children. Output cells and plain column
 * values are computed once per row from the node, using the same format and column lists passed
 * unchanged to every child. Display properties turn the node's kind and metadata into text,
 * badges, brushes and indentation. Expanding or collapsing goes through IsExpanded, which
 * refreshes Glyph and passes the row to the shared toggled callback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Sofa.Core.Localization;
using Sofa.Core.Util;

namespace Sofa.ProjectHub
{
    /// <summary>Ağacın tek satırı. Alt ağacı bir kez kurulur.</summary>
    internal sealed class PhBomRow : ObservableObject
    {
        private bool _expanded, _checked;
        /// <summary>
        /// The same callback instance is handed to every descendant row, so one owner hears about
        /// expand and collapse changes anywhere in the tree.
        /// </summary>
        private readonly System.Action<PhBomRow> _toggled;

        public PhBomNode Node { get; }
        public PhBomRow Parent { get; }
        public System.Collections.Generic.List<PhBomRow> Children { get; } = new System.Collections.Generic.List<PhBomRow>();
        public int Depth { get; }

        public System.Collections.Generic.List<PhOutputCell> Cells { get; }
        /// <summary>Düz sütunların değerleri.</summary>
        public System.Collections.Generic.List<string> Vals { get; }
        public ICommand Toggle { get; }

        public PhBomRow(PhBomNode node, PhBomRow parent, System.Collections.Generic.IList<PhOutputFormat> formats,
            System.Collections.Generic.IList<PhBomColumn> columns, System.Action<PhBomRow> toggled)
        {
            Node = node;
            Parent = parent;
            // Roots get depth 0 and each level adds one; a grandchild of a root has depth 2.
            Depth = parent == null ? 0 : parent.Depth + 1;
            _toggled = toggled;
            Cells = formats.Select(f => new PhOutputCell(node.GetOutput(f.Name), node)).ToList();
            Vals = columns.Select(c => node.Value(c.Variable)).ToList();
            // Recursion builds the entire subtree at once, so constructing a root walks every node
            // below it.
            foreach (var c in node.Children) Children.Add(new PhBomRow(c, this, formats, columns, toggled));
            // Rows at depth 0 and 1 start expanded and depth 2 onward starts collapsed. The field
            // is set directly, so no callback fires during construction.
            _expanded = Depth < 2;
            // Toggling goes through the property setter, so the glyph notification and the
            // callback both run.
            Toggle = new RelayCommand(() => IsExpanded = !IsExpanded);
        }

        /// <summary>
        /// 16 pixels per level, so a row at depth 3 gets a 48-pixel left margin.
        /// </summary>
        public Thickness Indent => new Thickness(Depth * 16, 0, 0, 0);
        public bool HasChildren => Children.Count > 0;
        /// <summary>
        /// Hidden rather than Collapsed keeps the expander's layout space on leaf rows.
        /// </summary>
        public Visibility ExpanderVisibility => HasChildren ? Visibility.Visible : Visibility.Hidden;
        public string Glyph => _expanded ? "▾" : "▸";

        public string Name => Node.Name;
        public string KindBadge => Node.Kind == PhFileKind.Assembly ? "A"
                                 : Node.Kind == PhFileKind.Part ? "P"
                                 : Node.Kind == PhFileKind.Drawing ? "D" : "•";
        public string KindText => L.T("PH.Kind." + Node.Kind);
        public System.Windows.Media.Brush KindBrush => PhUi.Brush(Node.Kind == PhFileKind.Assembly ? "Primary"
                                 : Node.Kind == PhFileKind.Drawing ? "Warning"
                                 : Node.Kind == PhFileKind.Part ? "TextMuted" : "TextSubtle");

        /// <summary>
        /// Drawings never show a quantity, and a quantity of zero or less shows as blank.
        /// </summary>
        public string Quantity => Node.Kind != PhFileKind.Drawing && Node.Quantity > 0 ? Node.Quantity.ToString() : "";
        public string Configuration => Node.Configuration;
        public string State => Node.State;
        public string Revision => Node.Revision;
        public string RevisionDate => Node.RevisionDate.HasValue
            ? Node.RevisionDate.Value.ToString("d", L.Culture) : "";
        public string Version => Node.Version > 0 ? Node.Version.ToString() : "";
        public string VersionDate => Node.VersionDate.HasValue
            ? Node.VersionDate.Value.ToString("g", L.Culture) : "";
        public string CheckedOutBy => Node.CheckedOutBy;
        public string Location => Node.InProject ? "" : L.T("PH.OutsideProject");
        /// <summary>
        /// Rows outside the project are drawn at 60% opacity and labelled through Location.
        /// </summary>
        public double RowOpacity => Node.InProject ? 1.0 : 0.6;

        /// <summary>Satır kendi başına sorunlu mu?</summary>
        public bool IsProblem => PhOutputRules.IsProblem(Node);

        /// <summary>
        /// Recomputed recursively on every read. Any stops at the first child whose subtree has a
        /// problem.
        /// </summary>
        public bool SubtreeHasProblem => IsProblem || Children.Any(c => c.SubtreeHasProblem);

        public bool IsExpanded
        {
            get => _expanded;
            // Glyph notification and the callback run only when Set reports a change, so assigning
            // the current value does nothing further.
            set { if (Set(ref _expanded, value)) { OnPropertyChanged(nameof(Glyph)); _toggled?.Invoke(this); } }
        }

        public bool IsChecked
        {
            get => _checked;
            set => Set(ref _checked, value);
        }

        /// <summary>
        /// Yields all descendants depth-first in pre-order, each child before its own subtree, and
        /// excludes the row itself.
        /// </summary>
        public System.Collections.Generic.IEnumerable<PhBomRow> Descendants()
        {
            foreach (var c in Children)
            {
                yield return c;
                foreach (var d in c.Descendants()) yield return d;
            }
        }
    }
}
