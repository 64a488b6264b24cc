/*
 * Turns a run result into reports: it resolves the log folder, builds a time-stamped file name and
 * a localized one-line summary, and writes either a three-sheet Excel workbook or a plain text
 * log. Problems returns the first error and warning lines for a short notification. Every method
 * reads the same result object and none changes it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Sofa.Core.Excel;
using Sofa.Core.Localization;

namespace LorriTix.Modules.AutoPublish
{
    /// <summary>Çalışma raporu: Excel günlüğü + kısa özet.</summary>
    public static class ApReport
    {
        public static string Folder(ApGeneral general)
        {
            // A configured log folder wins. Otherwise a fixed subfolder under common application
            // data is used, and a failure to create it is ignored while the path is still
            // returned.
            string f = !string.IsNullOrWhiteSpace(general?.LogFolder) ? general.LogFolder
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "VeltaVio", "LorriTix", "AutoPublish", "Logs");
            try { Directory.CreateDirectory(f); } catch { }
            return f;
        }

        /// <summary>
        /// Local time to the second in invariant culture keeps names sortable. A null trigger is
        /// written as "run".
        /// </summary>
        public static string NewName(string trigger)
            => "AutoPublish_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + (trigger ?? "run");

        /// <summary>
        /// The "hh" specifier shows only the hours part, so 1 h 2 min 3 s prints as 01:02:03 and
        /// whole days are not shown.
        /// </summary>
        public static string Summary(ApRunResult r)
            => L.F("AP.Report.Summary", r.Sources, r.Produced, r.Skipped, r.Failed, r.Elapsed.ToString(@"hh\:mm\:ss"));

        public static void SaveExcel(ApRunResult r, string path, string title)
        {
            // Sheets are added in this order: log, outputs, summary. Each level is shown through a
            // localization key built from its enum name.
            var xl = new XlsxWriter();
            var log = xl.AddSheet(L.T("AP.Report.Log"));
            log.Header(L.T("AP.Report.Time"), L.T("AP.Report.Level"), L.T("AP.Report.Item"), L.T("AP.Report.Message"));
            foreach (var e in r.Entries) log.AppendRow(new object[] { e.Time, L.T("AP.Level." + e.Level.ToString()), e.Item, e.Message }, XlsxStyle.Normal);
            log.ColumnWidth(0, 18); log.ColumnWidth(1, 12); log.ColumnWidth(2, 50); log.ColumnWidth(3, 90);

            var outs = xl.AddSheet(L.T("AP.Report.Outputs"));
            outs.Header(L.T("Common.Path"));
            foreach (var o in r.Outputs) outs.AppendRow(new object[] { o }, XlsxStyle.Normal);
            outs.ColumnWidth(0, 120);

            var sum = xl.AddSheet(L.T("AP.Report.SummarySheet"));
            sum.Header(L.T("Common.Name"), L.T("Common.Value"));
            // The first summary row pairs the caller's title with the time the report is written.
            sum.AppendRow(new object[] { title, DateTime.Now }, XlsxStyle.Normal);
            sum.AppendRow(new object[] { L.T("AP.Report.Sources"), r.Sources }, XlsxStyle.Normal);
            sum.AppendRow(new object[] { L.T("AP.Report.Produced"), r.Produced }, XlsxStyle.Normal);
            sum.AppendRow(new object[] { L.T("AP.Report.Skipped"), r.Skipped }, XlsxStyle.Normal);
            sum.AppendRow(new object[] { L.T("AP.Report.Failed"), r.Failed }, XlsxStyle.Normal);
            sum.AppendRow(new object[] { L.T("AP.Report.Elapsed"), r.Elapsed.ToString(@"hh\:mm\:ss") }, XlsxStyle.Normal);
            sum.ColumnWidth(0, 30); sum.ColumnWidth(1, 30);

            xl.Save(path);
        }

        public static void SaveText(ApRunResult r, string path, string title)
        {
            var sb = new StringBuilder();
            sb.AppendLine(title + " — " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine(Summary(r));
            sb.AppendLine();
            foreach (var e in r.Entries)
                sb.Append(e.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture)).Append(" [").Append(e.Level).Append("] ")
                  .Append(e.Item).Append(" — ").AppendLine(e.Message);
            // UTF8Encoding(true) writes a byte-order mark, so editors detect the encoding of
            // non-ASCII item names.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>Balon için: ilk hata/uyarı satırları.</summary>
        public static string Problems(ApRunResult r, int max = 8)
            => string.Join("\n", r.Entries.Where(e => e.Level == ApLogLevel.Error || e.Level == ApLogLevel.Warning)
                .Take(max).Select(e => e.Item + ": " + e.Message));
    }
}
