/*
 * Exports card variables of the selected files to a workbook and imports edited values back into
 * the vault. Export resolves the selected files and asks for a save path. It then runs Write as a
 * job and offers to open the result. Import asks for a workbook, runs Apply as a job and then
 * refreshes the vault view. Write emits columns in settings.Bulk.Variables order, but Apply reads
 * them back by header name. Apply compares each sheet value with the vault value and sends only
 * the differences for a file to VtPdm.WriteVariables in a single call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EPDM.Interop.epdm;
using LorriTix.Host;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Pdm;

namespace LorriTix.Modules.VaultTools
{
    /// <summary>
    /// Toplu özellik dışa/içe aktarma: seçili dosyaların kart değerleri Excel sayfasına yazılır; sayfa geri okunup
    /// yalnız değişen değerler kasaya yazılır (çıkış, yazma, teslim; hatada çıkış geri alınır).
    /// </summary>
    internal static class VtBulkUpdate
    {
        public static void Export(PdmContext ctx, VtSettings settings)
        {
            VtBulkSettings b = settings.Bulk;
            // Each item pairs a file with the folder ID used to build its local path.
            List<(IEdmFile5, int)> items = Files(ctx.Vault, ctx.Data, b);
            // With nothing to export the user is told so before any file dialog appears.
            if (items.Count == 0) { Msg.Info(L.T("Pdm.NoSelection")); return; }
            // The suggested name carries a minute-resolution timestamp, so repeated exports do not
            // suggest the same name.
            string file = FormDialog.PickSave("VaultTools_Bulk_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".xlsx", L.T("Common.ExcelFilter") + "|*.xlsx");
            // A null result means the dialog was cancelled.
            if (file == null) return;
            JobResult result = JobRunner.Run(L.T("VT.Menu.BulkExport"), j => Write(items, b, file, j), false, ctx.ParentWindow);
            // Opening is offered only after a job that was not cancelled and that left the file on
            // disk.
            if (!result.IsCancelled && File.Exists(file) && Msg.Confirm(L.T("VT.Bulk.OpenNow")))
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }

        public static void Import(PdmContext ctx, VtSettings settings)
        {
            // No suggested file name; only .xlsx files are offered.
            string file = FormDialog.PickOpen(null, L.T("Common.ExcelFilter") + "|*.xlsx");
            if (file == null) return;
            // The parent window handle is handed to Apply for the vault calls that need one.
            JobRunner.Run(L.T("VT.Menu.BulkImport"), j => Apply(ctx.Vault, file, settings.Bulk, ctx.ParentWnd, j), false, ctx.ParentWindow);
            // The root folder is refreshed after the job, whatever its outcome. A failed refresh
            // is ignored.
            try { ctx.Vault.RefreshFolder(ctx.Vault.RootFolderPath); } catch { }
        }

        /// <summary>Seçimdeki (alt klasörler ayara göre) ve uzantısı izinli dosyalar.</summary>
        internal static List<(IEdmFile5, int)> Files(IEdmVault5 v, EdmCmdData[] data, VtBulkSettings b)
        {
            // A blank extension list gives an empty set, and ExtensionAllowed lets every file
            // through.
            HashSet<string> ext = VtRules.Extensions(b.Extensions);
            return VtPdm.ResolveFiles(v, data, b.IncludeSubfolders).Where(f => VtRules.ExtensionAllowed(ext, f.Item1.Name)).ToList();
        }

        /// <summary>Her dosya için kipin konfigürasyonlarında değişken değerlerini sayfaya yazar.</summary>
        internal static void Write(List<(IEdmFile5, int)> items, VtBulkSettings b, string output, JobContext j)
        {
            var rows = new List<object[]>();
            // Progress counts files, though one file can produce several rows.
            j.Total = items.Count;
            foreach ((IEdmFile5 file, int folderId) in items)
            {
                j.Check();
                // The local path is the row key; Apply resolves it with GetFileFromPath, so it
                // must stay a vault path.
                string path = file.GetLocalPath(folderId);
                // One reader per file serves all of its configurations.
                using (var reader = new VtPdm.VarReader(file))
                    foreach (string cfg in Configs(file, b.ConfigMode))
                        rows.Add(new object[] { path, cfg }.Concat(b.Variables.Select(n => reader.Get(n, cfg))).ToArray());
                j.Step(file.Name);
            }
            // The workbook is written once, after every file has been read.
            VtBulkSheet.Write(output, b.Variables, rows);
            // The reported count is rows, for example 3 files × 2 configurations = 6.
            j.Ok(output, L.F("VT.Bulk.Exported", rows.Count));
        }

        /// <summary>"File": yalnız "@"; "Configs": konfigürasyonlar (yoksa "@"); "Both": ikisi.</summary>
        private static List<string> Configs(IEdmFile5 file, string mode)
        {
            // Any mode other than "File" or "Both" behaves like "Configs".
            if (mode == "File") return new List<string> { "@" };
            // Removing "@" here keeps the insert below from listing it twice.
            List<string> configs = PdmVars.Configurations(file).Where(c => c != "@").ToList();
            // Example: with configurations Default and Alt, "Configs" gives [Default, Alt] and
            // "Both" gives [@, Default, Alt]. A file with none gives ["@"] in either mode.
            if (mode == "Both" || configs.Count == 0) configs.Insert(0, "@");
            return configs;
        }

        /// <summary>Sayfadaki değerleri kasadakilerle karşılaştırır; değişenleri dosya başına tek teslimle yazar.</summary>
        internal static void Apply(IEdmVault5 v, string workbook, VtBulkSettings b, int hwnd, JobContext j)
        {
            // Progress counts distinct file paths, not sheet rows.
            var values = VtBulkSheet.ReadValues(workbook);
            j.Total = values.Count;
            foreach (var row in values)
            {
                j.Check();
                // Each file is handled on its own: an exception is logged as that file's error and
                // the loop goes on. The finally step advances progress on every path, including
                // the continue branches.
                try
                {
                    IEdmFile5 file = v.GetFileFromPath(row.Key, out IEdmFolder5 folder);
                    // A path the vault does not know is reported and skipped.
                    if (file == null) { j.Error(row.Key, L.T("Pdm.NotInVault")); continue; }
                    var changed = new Dictionary<string, Dictionary<string, string>>();
                    using (var reader = new VtPdm.VarReader(file))
                        foreach (var cfg in row.Value)
                        {
                            // Only values that differ from the vault are kept. Example: vault "A"
                            // and sheet "A" is dropped, while vault "X" and an emptied cell is
                            // kept, so clearing a cell clears the variable.
                            var diff = cfg.Value.Where(kv => reader.Get(kv.Key, cfg.Key) != (kv.Value ?? "")).ToDictionary(kv => kv.Key, kv => kv.Value);
                            if (diff.Count > 0) changed[cfg.Key] = diff;
                        }
                    // With no differences the file is skipped, so an unchanged file is never
                    // checked out.
                    if (changed.Count == 0) { j.Skip(row.Key, L.T("VT.Bulk.Unchanged")); continue; }
                    // The folder ID comes from the path lookup or, when that gave no folder, from
                    // VtPdm.FolderFor.
                    List<string> errors = VtPdm.WriteVariables(v, file, folder?.ID ?? VtPdm.FolderFor(file), changed, b.Comment, hwnd, null);
                    // The count sums variables over configurations, for example 2 at "@" plus 1 in
                    // Default gives 3.
                    if (errors.Count == 0) j.Ok(row.Key, L.F("VT.Bulk.Updated", changed.Sum(c => c.Value.Count)));
                    else j.Error(row.Key, string.Join("; ", errors));
                }
                catch (Exception ex) { j.Error(row.Key, VtPdm.Describe(ex)); }
                finally { j.Step(row.Key); }
            }
        }
    }
}
