/*
 * Buffers one sheet's header and rows in memory and turns them into worksheet XML in ToXml, which
 * XlsxWriter.Save calls. Null cells are left out. Dates become OLE Automation numbers with style 1
 * or 2, booleans use t="b", numeric types are written in invariant form, and anything else becomes
 * an escaped inline string. The s indices point into the cellXfs list that XlsxWriter writes to
 * styles.xml, so the two must change together. Column widths come from AutoFit's measured text,
 * with explicit ColumnWidth values taking precedence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Sofa.Core.Excel
{
    /// <summary>One worksheet: an optional bold header row, then the appended rows.</summary>
    public sealed class XlsxSheet
    {
        /// <summary>
        /// Row arrays are stored as given and read only when ToXml runs.
        /// </summary>
        private readonly List<object[]> _rows = new List<object[]>();
        /// <summary>
        /// Explicit widths keyed by zero-based column.
        /// </summary>
        private readonly Dictionary<int, int> _widths = new Dictionary<int, int>();
        /// <summary>
        /// Null means no header row. Header(null) sets an empty array, which still takes row 1.
        /// </summary>
        private string[] _header;
        /// <summary>
        /// Zero turns auto-fit off; otherwise it holds the width cap.
        /// </summary>
        private int _autoFit;

        /// <summary>
        /// Only XlsxWriter.AddSheet creates sheets, passing a name already fitted to Excel's rules.
        /// </summary>
        internal XlsxSheet(string name) { Name = name; }

        /// <summary>The sheet name as written to the workbook.</summary>
        internal string Name { get; }

        /// <summary>Sets the header row, written first and in bold.</summary>
        public void Header(params string[] titles) { _header = titles ?? new string[0]; }

        /// <summary>Appends a row. Numbers and dates are written as numbers; null leaves the cell empty.</summary>
        public void AppendRow(object[] values, XlsxStyle style = default)
        {
            // A null row becomes an empty row that still takes a row number.
            _rows.Add(values ?? new object[0]);
        }

        /// <summary>Sizes every column to its longest text, at most <paramref name="maxWidth"/> characters.</summary>
        public void AutoFit(int maxWidth) { _autoFit = maxWidth; }

        /// <summary>Sets the width of a zero-based column, in characters; it wins over <see cref="AutoFit"/>.</summary>
        public void ColumnWidth(int col, int width) { _widths[col] = width; }

        internal string ToXml()
        {
            var sb = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
            var widths = Widths();
            // The cols element is written only when some column has a width.
            if (widths.Count > 0)
            {
                sb.Append("<cols>");
                foreach (var w in widths)
                    sb.Append("<col min=\"").Append(w.Key + 1).Append("\" max=\"").Append(w.Key + 1)
                      .Append("\" width=\"").Append(w.Value).Append("\" customWidth=\"1\"/>");
                sb.Append("</cols>");
            }
            sb.Append("<sheetData>");
            int r = 0;
            // Row numbers are 1-based; the header, when present, is row 1 and data starts at row
            // 2.
            if (_header != null) Row(sb, ++r, _header, true);
            foreach (var row in _rows) Row(sb, ++r, row, false);
            sb.Append("</sheetData></worksheet>");
            return sb.ToString();
        }

        private SortedDictionary<int, int> Widths()
        {
            var result = new SortedDictionary<int, int>();
            if (_autoFit > 0)
            {
                // The header is measured along with the data rows.
                var all = new List<object[]>(_rows);
                if (_header != null) all.Add(_header);
                foreach (var row in all)
                    for (int c = 0; c < row.Length; c++)
                    {
                        // A DateTime counts as a fixed 16 characters. Other values count by their
                        // formatted text, with null as 0.
                        int len = row[c] is DateTime ? 16 : (Text(row[c]) ?? "").Length;
                        // Width is length + 2, at least 8 and at most the cap. Example with a cap
                        // of 80: "abc" gives 8, and a 100-character text gives 80. The widest row
                        // wins.
                        int w = Math.Min(_autoFit, Math.Max(8, len + 2));
                        if (!result.TryGetValue(c, out int old) || old < w) result[c] = w;
                    }
            }
            // Explicit widths replace the measured ones.
            foreach (var w in _widths) result[w.Key] = w.Value;
            return result;
        }

        private static void Row(StringBuilder sb, int r, object[] values, bool header)
        {
            sb.Append("<row r=\"").Append(r).Append("\">");
            for (int c = 0; c < values.Length; c++)
            {
                object v = values[c];
                // A null cell is left out; readers place the next cell by its r reference.
                if (v == null) continue;
                // Example: c = 2 in row 7 gives "C7".
                sb.Append("<c r=\"").Append(Column(c)).Append(r).Append('"');
                // Style 3 is the bold header format in styles.xml.
                if (header) sb.Append(" s=\"3\"");
                switch (v)
                {
                    case DateTime d:
                        // Midnight exactly uses style 1 (date only), any other time style 2 (date
                        // and time). "R" with the invariant culture writes the number exactly,
                        // with '.' as the separator.
                        sb.Append(" s=\"").Append(d.TimeOfDay == TimeSpan.Zero ? 1 : 2).Append("\"><v>")
                          .Append(d.ToOADate().ToString("R", CultureInfo.InvariantCulture)).Append("</v></c>");
                        break;
                    case bool b:
                        sb.Append(" t=\"b\"><v>").Append(b ? 1 : 0).Append("</v></c>");
                        break;
                    case byte _: case sbyte _: case short _: case ushort _: case int _: case uint _:
                    case long _: case ulong _: case float _: case double _: case decimal _:
                        // Invariant formatting keeps '.' as the decimal separator whatever the
                        // current culture is.
                        sb.Append("><v>").Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append("</v></c>");
                        break;
                    default:
                        // xml:space="preserve" keeps leading and trailing spaces. Escaping drops
                        // control characters XML cannot carry.
                        sb.Append(" t=\"inlineStr\"><is><t xml:space=\"preserve\">").Append(XlsxWriter.Escape(Text(v)))
                          .Append("</t></is></c>");
                        break;
                }
            }
            sb.Append("</row>");
        }

        /// <summary>
        /// IFormattable values are formatted in the current culture. Other values use ToString, and
        /// null stays null.
        /// </summary>
        private static string Text(object v) => v is IFormattable f ? f.ToString(null, CultureInfo.CurrentCulture) : v?.ToString();

        /// <summary>Zero-based column index to its letters: 0 → A, 26 → AA.</summary>
        private static string Column(int c)
        {
            string s = "";
            // Bijective base-26. Example: 26 makes c = 27, giving 'A', then c = 1, giving 'A', so
            // "AA". 701 gives "ZZ".
            for (c++; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
            return s;
        }
    }
}
