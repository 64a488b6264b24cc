/*
 * Writes a workbook with XlsxWriter, saves it to a temporary file and reopens it as an Open
 * Packaging zip to check the saved XML. The checks cover sheet names, the header row, cell types,
 * cell references, number and date values, and where a value lands after a null cell. The file is
 * deleted even when an assertion fails.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;
using Sofa.Core.Excel;
using Xunit;

namespace LorriTix.Tests
{
    public class ExcelTests
    {
        /// <summary>
        /// Every element queried below is in the SpreadsheetML main namespace.
        /// </summary>
        private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        [Fact]
        public void SavedWorkbookHoldsHeaderRowsNumbersAndDates()
        {
            string path = Path.Combine(Path.GetTempPath(), "ExcelTests_" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                var wb = new XlsxWriter();
                // The name holds colon, slash and brackets; the saved workbook shows each replaced
                // by an underscore.
                var sheet = wb.AddSheet("Log: a/b [1]");
                sheet.Header("Time", "Item", "Count");
                var when = new DateTime(2024, 3, 5, 14, 30, 0);
                sheet.AppendRow(new object[] { when, "Part <1> & co", 42 });
                sheet.AppendRow(new object[] { null, "only text" }, default(XlsxStyle));
                sheet.AutoFit(60);
                // A second sheet with the same name is saved with " (2)" appended.
                wb.AddSheet("Log: a/b [1]").AppendRow(new object[] { 2.5 }, XlsxStyle.Normal);
                wb.Save(path);

                // Opened as an Open Packaging file, which also checks the content types and relationships.
                using (var zip = Package.Open(path, FileMode.Open, FileAccess.Read))
                {
                    Assert.True(zip.PartExists(new Uri("/xl/styles.xml", UriKind.Relative)));
                    var book = Load(zip, "xl/workbook.xml");
                    Assert.Equal(new[] { "Log_ a_b _1_", "Log_ a_b _1_ (2)" },
                        book.Descendants(S + "sheet").Select(e => (string)e.Attribute("name")).ToArray());

                    var rows = Load(zip, "xl/worksheets/sheet1.xml").Descendants(S + "row").ToList();
                    // The header plus two appended rows make three rows.
                    Assert.Equal(3, rows.Count);
                    Assert.Equal(new[] { "Time", "Item", "Count" }, rows[0].Elements(S + "c").Select(c => c.Value).ToArray());

                    var cells = rows[1].Elements(S + "c").ToList();
                    Assert.Equal("A2", (string)cells[0].Attribute("r"));
                    // The date cell has no type attribute, so it is a number, with a style index;
                    // its value converts back through FromOADate to the same date and time.
                    Assert.Null(cells[0].Attribute("t"));
                    Assert.NotNull(cells[0].Attribute("s"));
                    Assert.Equal(when, DateTime.FromOADate(double.Parse(cells[0].Value, System.Globalization.CultureInfo.InvariantCulture)));
                    Assert.Equal("inlineStr", (string)cells[1].Attribute("t"));
                    // Text is written as an inline string, escaped in the XML and read back
                    // unescaped.
                    Assert.Equal("Part <1> & co", cells[1].Value);
                    Assert.Null(cells[2].Attribute("t"));
                    Assert.Equal("42", cells[2].Value);

                    // A null cell is left out; the next value keeps its column.
                    Assert.Equal("B3", (string)rows[2].Elements(S + "c").Single().Attribute("r"));
                    // The double on the second sheet is written as 2.5, with a dot as decimal
                    // separator.
                    Assert.Equal("2.5", Load(zip, "xl/worksheets/sheet2.xml").Descendants(S + "v").Single().Value);
                }
            }
            finally { File.Delete(path); }
        }

        private static XDocument Load(Package zip, string name)
        {
            using (var s = zip.GetPart(new Uri("/" + name, UriKind.Relative)).GetStream(FileMode.Open, FileAccess.Read))
                return XDocument.Load(s);
        }
    }
}
