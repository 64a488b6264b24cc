/*
 * Builds a minimal .xlsx package from the sheets it holds and writes it in one pass on Save. The
 * parts are content types, package relationships, the workbook with its relationships, one
 * worksheet part per sheet and a fixed styles part. Sheet i is stored as worksheets/sheet{i}.xml
 * with sheetId i and relationship rId{i}, and the styles part takes the next ID. The styles part
 * defines cell formats 0 to 3, which XlsxSheet refers to by index. AddSheet makes names valid and
 * unique before any sheet exists, so Save can write them as they are.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Sofa.Core.Excel
{
    /// <summary>
    /// Writes a plain .xlsx workbook (Office Open XML) with no third-party library: inline strings,
    /// numbers, booleans and dates as numbers with a date format, a bold header row and column widths.
    /// </summary>
    public sealed class XlsxWriter
    {
        /// <summary>
        /// Workbook order is the order sheets were added; VtBulkSheet.Read reads back only the
        /// first.
        /// </summary>
        private readonly List<XlsxSheet> _sheets = new List<XlsxSheet>();

        /// <summary>
        /// Adds a sheet. The name is fitted to Excel's rules: at most 31 characters, none of
        /// <c>[]:*?/\</c>, unique in the workbook.
        /// </summary>
        public XlsxSheet AddSheet(string name)
        {
            var sb = new StringBuilder();
            // Each of []:*?/\ becomes '_', so "a/b" gives "a_b".
            foreach (char ch in (name ?? "").Trim()) sb.Append("[]:*?/\\".IndexOf(ch) >= 0 ? '_' : ch);
            // A name that is empty after cleanup gets "Sheet" plus its position, for example
            // "Sheet3" for the third sheet.
            string baseName = sb.Length == 0 ? "Sheet" + (_sheets.Count + 1) : sb.ToString();
            string unique = Cut(baseName, 31);
            // Names are compared ignoring case. Example: a second "Data" becomes "Data (2)". A
            // long name is cut to 27 characters before " (2)", and the cut grows once the suffix
            // reaches " (10)".
            for (int n = 2; _sheets.Any(s => string.Equals(s.Name, unique, System.StringComparison.OrdinalIgnoreCase)); n++)
            {
                string suffix = " (" + n + ")";
                unique = Cut(baseName, 31 - suffix.Length) + suffix;
            }
            var sheet = new XlsxSheet(unique);
            _sheets.Add(sheet);
            return sheet;
        }

        /// <summary>Writes the workbook to <paramref name="path"/>, replacing any file there.</summary>
        public void Save(string path)
        {
            // A workbook needs at least one sheet to open.
            if (_sheets.Count == 0) AddSheet(null);
            // FileMode.Create replaces an existing file.
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
            {
                var types = new StringBuilder("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
                var book = new StringBuilder("<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" "
                    + "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
                var rels = new StringBuilder("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                // Indices start at 1 so the part name, sheetId and rId match for each sheet.
                for (int i = 1; i <= _sheets.Count; i++)
                {
                    types.Append("<Override PartName=\"/xl/worksheets/sheet").Append(i)
                         .Append(".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                    // Names are escaped because they can still contain &, < or ".
                    book.Append("<sheet name=\"").Append(Escape(_sheets[i - 1].Name)).Append("\" sheetId=\"").Append(i)
                        .Append("\" r:id=\"rId").Append(i).Append("\"/>");
                    // The Target is relative to xl/, where workbook.xml sits.
                    rels.Append("<Relationship Id=\"rId").Append(i)
                        .Append("\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet")
                        .Append(i).Append(".xml\"/>");
                    // Each entry is written and closed before the next one is created.
                    Add(zip, "xl/worksheets/sheet" + i + ".xml", _sheets[i - 1].ToXml());
                }
                // The styles relationship takes the first free ID: with two sheets it is rId3.
                rels.Append("<Relationship Id=\"rId").Append(_sheets.Count + 1)
                    .Append("\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>");
                Add(zip, "[Content_Types].xml", types.Append("</Types>").ToString());
                // The package root points to xl/workbook.xml, where readers start.
                Add(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>"
                    + "</Relationships>");
                Add(zip, "xl/workbook.xml", book.Append("</sheets></workbook>").ToString());
                Add(zip, "xl/_rels/workbook.xml.rels", rels.Append("</Relationships>").ToString());
                // Cell formats: 0 normal, 1 date (built-in format 14), 2 date and time (22), 3 bold header.
                Add(zip, "xl/styles.xml", "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
                    + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
                    + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
                    + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
                    + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
                    + "<cellXfs count=\"4\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
                    + "<xf numFmtId=\"14\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>"
                    + "<xf numFmtId=\"22\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>"
                    + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/></cellXfs>"
                    + "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>"
                    + "</styleSheet>");
            }
        }

        /// <summary>Writes one part: the XML declaration, then <paramref name="xml"/>.</summary>
        private static void Add(ZipArchive zip, string name, string xml)
        {
            // UTF-8 without a byte-order mark, matching the declaration. Disposing the writer
            // closes the entry, which must happen before the next entry is created in Create mode.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        }

        /// <summary>
        /// Keeps the first max characters.
        /// </summary>
        private static string Cut(string s, int max) => s.Length <= max ? s : s.Substring(0, max);

        /// <summary>XML-escapes text and drops the control characters XML cannot hold.</summary>
        internal static string Escape(string s)
        {
            var sb = new StringBuilder((s ?? "").Length);
            foreach (char ch in s ?? "")
            {
                switch (ch)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    // The double quote is escaped because escaped text is also used in attribute
                    // values.
                    case '"': sb.Append("&quot;"); break;
                    default: if (ch >= ' ' || ch == '\t' || ch == '\n' || ch == '\r') sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }
    }
}
