/*
 * Writes a scanned PhBomNode tree to an xlsx workbook with two sheets. The BOM sheet has one row
 * per node, depth first and indented by depth. Its columns are the fixed file data, then the card
 * columns, then one output-state column per active format, then location and path. The second
 * sheet lists the project folder path and the card fields. Header order and row order must stay in
 * step.
 */
using System.Collections.Generic;
using System.Linq;
using Sofa.Core.Excel;
using Sofa.Core.Localization;

namespace Sofa.ProjectHub
{
    /// <summary>Taranmış ağacın Excel dökümü: proje kartı ve girintili BOM, biçim başına çıktı durumu.</summary>
    internal static class PhExcel
    {
        public static void Export(string path, PhProject project, PhBomNode root, PhSettings settings)
        {
            var formats = settings.ActiveFormats.ToList();
            // Blank variables are dropped here, as in the scanner, so headers and values line up.
            var columns = settings.BomColumns.Where(c => !string.IsNullOrWhiteSpace(c.Variable)).ToList();
            var xlsx = new XlsxWriter();

            var bom = xlsx.AddSheet("BOM");
            bom.Header(new[] { L.T("PH.Col.File"), L.T("Common.Type"), L.T("PH.Col.Qty"), L.T("PH.Col.Config"), L.T("PH.Col.State"),
                               L.T("PH.Col.Rev"), L.T("PH.Col.Version"), L.T("PH.Col.VersionDate"), L.T("PH.Col.CheckedOut") }
                .Concat(columns.Select(c => c.Display)).Concat(formats.Select(f => f.Name))
                .Concat(new[] { L.T("PH.Col.Location"), L.T("Common.Path") }).ToArray());
            // Add is a local function declared below; the BOM rows are written before the folder
            // sheet is added.
            Add(root, 0);
            bom.AutoFit(80);

            void Add(PhBomNode n, int depth)
            {
                // Three spaces per level, so a grandchild's name starts with six. Quantity is left
                // blank for drawings and for zero.
                var row = new List<object>
                {
                    new string(' ', depth * 3) + n.Name, L.T("PH.Kind." + n.Kind),
                    n.Kind != PhFileKind.Drawing && n.Quantity > 0 ? (object)n.Quantity : "",
                    n.Configuration ?? "", n.State ?? "", n.Revision ?? "", n.Version,
                    n.VersionDate.HasValue ? (object)n.VersionDate.Value : "", n.CheckedOutBy ?? ""
                };
                row.AddRange(columns.Select(c => n.Value(c.Variable)));
                row.AddRange(formats.Select(f => StateText(n.GetOutput(f.Name))));
                // The location column is blank for files under the project folder.
                row.Add(n.InProject ? "" : L.T("PH.OutsideProject"));
                row.Add(n.Path ?? "");
                bom.AppendRow(row.ToArray());
                foreach (var c in n.Children) Add(c, depth + 1);
            }

            var card = xlsx.AddSheet(L.T("Common.Folder"));
            card.Header(L.T("Common.Name"), L.T("Common.Value"));
            card.AppendRow(new object[] { L.T("Common.Path"), project.FolderPath ?? "" });
            foreach (var f in settings.CardFields.Where(f => !string.IsNullOrWhiteSpace(f.Key)))
                card.AppendRow(new object[] { f.Display, project.Get(f.Key) });
            card.AutoFit(80);

            xlsx.Save(path);
        }

        /// <summary>The state's text; a dash when no output is expected.</summary>
        public static string StateText(PhOutputInfo info)
        {
            // Also a dash when the format was never resolved, as after a scan without outputs.
            if (info == null || info.State == PhOutputState.NotApplicable) return "—";
            return L.T("PH.Out." + info.State);
        }
    }
}
