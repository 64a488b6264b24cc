/*
 * Reads and writes the bulk-property workbook. Write passes the header and rows to XlsxWriter.
 * Read opens the .xlsx as a zip, finds the first worksheet through workbook.xml and its
 * relationships part, and turns each row element into a list of cell texts, padding skipped
 * columns with "". ReadValues builds on Read. It takes the first row as the header and maps every
 * later row to path → configuration → variable → value. It passes configuration names through
 * NormalizeConfig, so a blank cell means the same file-level "@" that the export writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Sofa.Core.Excel;
using Sofa.Core.Localization;

namespace LorriTix.Modules.VaultTools
{
    /// <summary>
    /// Toplu özellik sayfası: 1. satır başlık (Yol, Konfigürasyon, değişken adları), sonraki her satır bir dosya ve
    /// konfigürasyonu ("@" = dosya düzeyi). Yazma Sofa.Core.Excel ile, geri okuma .xlsx'in XML'inden yapılır.
    /// </summary>
    internal static class VtBulkSheet
    {
        /// <summary>
        /// SpreadsheetML main namespace, needed to find sheet, row, c, v, si, is and t elements by
        /// qualified name.
        /// </summary>
        private static readonly XNamespace M = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Relationships namespace that holds the r:id attribute on each sheet element of
        /// workbook.xml.
        /// </summary>
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        /// <summary>Boş konfigürasyon adı dosya düzeyidir: "@".</summary>
        public static string NormalizeConfig(string config)
        {
            // Example: null, "" or "   " gives "@", and " Default " gives "Default", so export and
            // import agree on the file-level key.
            return string.IsNullOrWhiteSpace(config) ? "@" : config.Trim();
        }

        /// <summary>Satırlar: yol, konfigürasyon, ardından <paramref name="variables"/> sırasıyla değerler.</summary>
        public static void Write(string path, List<string> variables, List<object[]> rows)
        {
            // The sheet title is localized text; AddSheet replaces characters Excel forbids and
            // caps it at 31 characters.
            var wb = new XlsxWriter();
            XlsxSheet s = wb.AddSheet(L.T("VT.Set.Bulk"));
            // Column 0 is the path, column 1 the configuration, and column i from 2 on is
            // variables[i-2]. Each row in rows must follow this order.
            s.Header(new[] { L.T("Common.Path"), L.T("VT.Col.Config") }.Concat(variables).ToArray());
            foreach (object[] r in rows) s.AppendRow(r);
            // Columns are sized to their text, but no wider than 80 characters.
            s.AutoFit(80);
            wb.Save(path);
        }

        /// <summary>Dosya yolu → konfigürasyon → değişken → değer; yolu boş satırlar atlanır.</summary>
        public static Dictionary<string, Dictionary<string, Dictionary<string, string>>> ReadValues(string path)
        {
            // All three levels compare keys ignoring case, so rows whose paths differ only in case
            // merge into one file entry.
            var result = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
            List<List<string>> rows = Read(path);
            // An empty sheet has no header, so it yields no files.
            if (rows.Count == 0) return result;
            // Columns 0 and 1 are read as path and configuration whatever their titles say. From
            // column 2 on, the trimmed title is the variable name. Blank titles are ignored, and
            // with a duplicate title the later column wins.
            List<string> head = rows[0];
            foreach (List<string> row in rows.Skip(1))
            {
                // Rows with no cells or a blank first cell are skipped, so trailing blank rows do
                // no harm.
                string file = row.Count > 0 ? row[0].Trim() : "";
                if (file.Length == 0) continue;
                // Several rows for the same path, for example one per configuration, share one
                // configuration dictionary.
                if (!result.TryGetValue(file, out var byConfig))
                    result[file] = byConfig = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                string cfg = NormalizeConfig(row.Count > 1 ? row[1] : "");
                // A repeated path and configuration pair reuses the same variable map, so a later
                // row overwrites earlier values.
                if (!byConfig.TryGetValue(cfg, out var vars))
                    byConfig[cfg] = vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A missing cell at the end of a row is an empty value.
                for (int i = 2; i < head.Count; i++)
                    if (head[i].Trim().Length > 0) vars[head[i].Trim()] = i < row.Count ? row[i] : "";
            }
            // Paths are returned as written in the sheet; the caller resolves them against the
            // vault.
            return result;
        }

        /// <summary>İlk çalışma sayfasının hücre metinleri, satır satır; atlanan hücreler "" olur.</summary>
        public static List<List<string>> Read(string path)
        {
            // Disposing the ZipArchive also closes the file stream it was given.
            using (var zip = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read))
            {
                ZipArchiveEntry ss = zip.GetEntry("xl/sharedStrings.xml");
                // The shared-strings part is optional. Each si entry joins all its t texts, so
                // rich-text runs come back as one string.
                List<string> shared = ss == null ? new List<string>() : Xml(ss).Root.Elements(M + "si").Select(Text).ToList();
                var rows = new List<List<string>>();
                // Only the first sheet in workbook order is read.
                foreach (XElement row in Xml(zip.GetEntry(FirstSheet(zip))).Descendants(M + "row"))
                {
                    var cells = new List<string>();
                    foreach (XElement c in row.Elements(M + "c"))
                    {
                        // The r attribute gives the column. A cell without one takes the next
                        // position. Example: cells A1 and D1 give ["a", "", "", "d"].
                        int col = Column((string)c.Attribute("r"), cells.Count);
                        while (cells.Count < col) cells.Add("");
                        string t = (string)c.Attribute("t"), v = (string)c.Element(M + "v");
                        // With t="s" the value is an index into the shared strings; with inlineStr
                        // the text sits in is/t. Otherwise the raw v text is used, so numbers come
                        // back in their stored invariant form and a valueless cell gives "".
                        cells.Add(t == "s" ? shared[int.Parse(v)] : t == "inlineStr" ? Text(c.Element(M + "is")) : v ?? "");
                    }
                    // Rows are not padded to the header width; ReadValues treats missing trailing
                    // cells as "".
                    rows.Add(cells);
                }
                return rows;
            }
        }

        private static string FirstSheet(ZipArchive zip)
        {
            // The first sheet element's r:id names the relationship whose Target is the worksheet
            // part.
            string id = (string)Xml(zip.GetEntry("xl/workbook.xml")).Descendants(M + "sheet").First().Attribute(R + "id");
            string target = (string)Xml(zip.GetEntry("xl/_rels/workbook.xml.rels")).Root.Elements()
                .First(e => (string)e.Attribute("Id") == id).Attribute("Target");
            // A Target is relative to xl/ unless it starts with "/". Example:
            // "worksheets/sheet1.xml" gives "xl/worksheets/sheet1.xml", and
            // "/xl/worksheets/sheet1.xml" gives the same.
            return target.StartsWith("/") ? target.Substring(1) : "xl/" + target;
        }

        private static XDocument Xml(ZipArchiveEntry e)
        {
            // The entry stream is closed once the document is loaded into memory.
            using (Stream s = e.Open()) return XDocument.Load(s);
        }

        private static string Text(XElement e)
        {
            // A missing element gives "". Otherwise all t descendants are joined in document
            // order.
            return e == null ? "" : string.Concat(e.Descendants(M + "t").Select(t => t.Value));
        }

        /// <summary>"C7" → 2 (sıfır tabanlı); başvuru yoksa <paramref name="next"/>.</summary>
        private static int Column(string cellRef, int next)
        {
            // A blank reference falls back to the next free position.
            if (string.IsNullOrEmpty(cellRef)) return next;
            int col = 0;
            // Letters are read as base-26 with A = 1. Example: "C7" gives 3, returned as 2, and
            // "AA1" gives 1×26+1 = 27, returned as 26.
            foreach (char ch in cellRef.TakeWhile(char.IsLetter)) col = col * 26 + char.ToUpperInvariant(ch) - 'A' + 1;
            return col - 1;
        }
    }
}
