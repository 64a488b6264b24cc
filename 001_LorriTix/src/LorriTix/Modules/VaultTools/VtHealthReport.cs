/*
 * Builds a vault health workbook from one depth-first pass over a PDM folder tree. Run resolves a
 * start folder, asks which checks to run and where to save, then runs Generate as a job through
 * JobRunner and offers to open the file once it exists. Generate's local Walk function fills
 * shared row lists and one FolderStat per folder; only after the walk ends does Save turn them
 * into summary and detail sheets. Extension filters and required variable names come from
 * VtHealthSettings, while the user's ticked checks travel in VtHealthOptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EPDM.Interop.epdm;
using LorriTix.Host;
using Sofa.Core.Excel;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Pdm;

namespace LorriTix.Modules.VaultTools
{
    /// <summary>
    /// Zdravie vaultu jedným prechodom: checked-out (kto/kedy na kandidátoch), chýbajúce referencie, duplicity,
    /// prázdne priečinky, chýbajúce variables, objem lokálnej cache.
    /// </summary>
    internal static class VtHealthReport
    {
        /// <summary>
        /// Filter passed to the first GetHistory call in LockDate; when that query returns nothing,
        /// LockDate queries again with -1.
        /// </summary>
        private const int HistoryLockFile = 134217728;

        public static void Run(PdmContext ctx, VtSettings settings)
        {
            IEdmFolder5 folder = StartFolder(ctx);
            if (folder == null) { Msg.Info(L.T("VT.Health.NoFolder")); return; }
            VtHealthSettings h = settings.Health;
            // Checkbox defaults come from saved settings; the variables box is pre-ticked only
            // when at least one required variable is configured, and its label then lists them,
            // e.g. " (Number, Description)". A null result means the dialog was cancelled.
            FormDialog dlg = FormDialog.Ask(L.T("VT.Health.Title"),
                L.F("VT.Health.Desc", folder.LocalPath), 600d,
                new FormField { Key = "co",    Label = L.T("VT.Health.CheckedOut"),    Kind = FieldKind.Check,  Checked = h.CheckedOut },
                new FormField { Key = "refs",  Label = L.T("VT.Health.MissingRefs"),   Kind = FieldKind.Check,  Checked = h.MissingReferences },
                new FormField { Key = "dup",   Label = L.T("VT.Health.Duplicates"),    Kind = FieldKind.Check,  Checked = h.Duplicates },
                new FormField { Key = "empty", Label = L.T("VT.Health.EmptyFolders"),  Kind = FieldKind.Check,  Checked = h.EmptyFolders },
                new FormField { Key = "vars",  Label = L.T("VT.Health.MissingVars")
                    + (h.RequiredVariables.Count > 0 ? " (" + string.Join(", ", h.RequiredVariables) + ")" : ""), Kind = FieldKind.Check,
                    Checked = h.MissingVariables && h.RequiredVariables.Count > 0 },
                new FormField { Key = "cache", Label = L.T("VT.Health.LocalCache"),    Kind = FieldKind.Check,  Checked = h.LocalCache },
                new FormField { Key = "out",   Label = L.T("VT.Bulk.SaveAs"), Kind = FieldKind.Save,
                    Filter = L.T("Common.ExcelFilter") + "|*.xlsx", Required = true,
                    Value = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        "VaultHealth_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".xlsx") });
            if (dlg == null) return;
            // Guarantees an .xlsx name: "C:\r\health" becomes "C:\r\health.xlsx", while
            // "Report.XLSX" is kept because the check ignores case.
            string output = dlg["out"].EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ? dlg["out"] : dlg["out"] + ".xlsx";
            VtHealthOptions o = new VtHealthOptions
            {
                CheckedOut = dlg.Checked("co"), MissingRefs = dlg.Checked("refs"), Duplicates = dlg.Checked("dup"),
                EmptyFolders = dlg.Checked("empty"), MissingVars = dlg.Checked("vars"), LocalCache = dlg.Checked("cache")
            };
            // The lambda captures folder, settings, options and output fixed here, so Generate
            // sees no later dialog changes.
            JobResult result = JobRunner.Run(L.T("VT.Health.Title"),
                j => Generate(ctx.Vault, folder, h, o, output, j), false, ctx.ParentWindow);
            // The offer to open appears only when the job was not cancelled and the file was
            // actually written; shell execute opens it with the associated application.
            if (!result.IsCancelled && File.Exists(output) && Msg.Confirm(L.T("VT.Bulk.OpenNow")))
                Process.Start(new ProcessStartInfo(output) { UseShellExecute = true });
        }

        internal static void Generate(IEdmVault5 vault, IEdmFolder5 folder, VtHealthSettings h, VtHealthOptions o, string output, JobContext j)
        {
            // Copied into locals that the nested Walk function reads for every file.
            bool optCo = o.CheckedOut, optRefs = o.MissingRefs, optDup = o.Duplicates, optEmpty = o.EmptyFolders, optVars = o.MissingVars, optCache = o.LocalCache;
            HashSet<string> refExt = VtRules.Extensions(h.ReferenceExtensions);
            HashSet<string> dupExt = VtRules.Extensions(h.DuplicateExtensions);
            HashSet<string> varExt = VtRules.Extensions(h.RequiredExtensions);
            // Each row is an object[] whose order matches the sheet headers in Save, e.g.
            // checked-out rows hold path, user, computer, lock path, lock date and version.
            List<object[]> checkedOut = new List<object[]>(), missingRefs = new List<object[]>(), missingVars = new List<object[]>();
            // File names kept for the duplicate check; grouping happens only after the whole walk,
            // in VtRules.Duplicates.
            List<(string Name, string Path)> names = new List<(string, string)>();
            List<FolderStat> stats = new List<FolderStat>();
            int totalFiles = 0;

            // Returns the number of files in fo plus all its descendants. FolderStat entries are
            // added on entry, so stats is in preorder and stats[0] is the start folder.
            int Walk(IEdmFolder5 fo, int depth, FolderStat parent)
            {
                // Runs once per visited folder, before any of its files are read.
                j.Check();
                FolderStat me = new FolderStat { Path = fo.LocalPath, Depth = depth }; stats.Add(me);
                j.SetCurrent(fo.LocalPath);
                foreach ((IEdmFile5 file, int folderId) in VtPdm.FolderFiles(fo, false))
                {
                    // Counted before the try, so files whose checks throw still count toward
                    // folder and overall totals.
                    me.Files++;
                    totalFiles++;
                    // A null LocalPath yields just the file name as the reported path.
                    string path = Path.Combine(fo.LocalPath ?? "", file.Name);
                    try
                    {
                        if (optDup && VtRules.ExtensionAllowed(dupExt, file.Name)) names.Add((file.Name, path));
                        if (optCo && file.IsLocked)
                            checkedOut.Add(new object[] { path, file.LockedByUser?.Name ?? "?", file.LockedOnComputer, file.LockPath,
                                LockDate(vault, file), file.CurrentVersion });
                        if (optRefs && VtRules.ExtensionAllowed(refExt, file.Name))
                            foreach (IEdmReference5 r in PdmRefs.Children(file, folderId, 0))
                            {
                                // A reference is missing when its FileID is zero or negative, its
                                // File is null, or reading either throws.
                                bool missing; try { missing = r.FileID <= 0 || r.File == null; } catch { missing = true; }
                                if (missing) missingRefs.Add(new object[] { path, r.Name, r.ReferencedAs, r.FoundPath });
                            }
                        if (optVars && h.RequiredVariables.Count > 0 && VtRules.ExtensionAllowed(varExt, file.Name))
                        {
                            // A variable counts as absent when SafeVar yields null, empty or
                            // whitespace, which includes any read that throws.
                            List<string> absent = h.RequiredVariables.Where(variable => string.IsNullOrWhiteSpace(SafeVar(file, variable))).ToList();
                            if (absent.Count > 0) missingVars.Add(new object[] { path, string.Join(", ", absent), file.CurrentState?.Name });
                        }
                        // Only files that exist on local disk at the computed path add to the
                        // cache totals of this folder.
                        if (optCache && File.Exists(path))
                        {
                            me.LocalBytes += new FileInfo(path).Length; me.LocalFiles++;
                        }
                    }
                    catch (Exception ex) { j.Warn(path, VtPdm.Describe(ex)); }
                }

                int total = me.Files;
                // The subfolders are materialised into a list before recursing into them.
                foreach (IEdmFolder5 sub in VtPdm.SubFolders(fo).ToList())
                {
                    me.SubFolders++;
                    total += Walk(sub, depth + 1, me);
                }
                // Subtree count: a folder with 2 own files and subfolders holding 3 and 0 gets
                // FilesBelow 5.
                me.FilesBelow = total;
                // Checked when a folder finishes, so the message appears only if the running total
                // happens to be a multiple of 50 then, including 0 while leading folders are
                // empty.
                if (totalFiles % 50 == 0) j.Info(L.F("VT.Health.Progress", stats.Count, totalFiles));
                return total;
            }

            j.Total = 0;
            Walk(folder, 0, null);
            // Passing null for duplicates when the check is off makes Save skip both its summary
            // line and its sheet.
            Save(output, folder.LocalPath, stats, checkedOut, missingRefs,
                optDup ? VtRules.Duplicates(names) : null, optEmpty, missingVars, optCache, totalFiles);
            j.Ok(output, L.F("VT.Health.Done", stats.Count, totalFiles, checkedOut.Count, missingRefs.Count));
        }

        /// <summary>
        /// The checked-out, missing-references and missing-variables sheets are always written,
        /// with headers only when their check was off; duplicates, empty folders and cache sheets
        /// depend on their arguments.
        /// </summary>
        private static void Save(string path, string root, List<FolderStat> stats, List<object[]> checkedOut, List<object[]> missingRefs,
            List<KeyValuePair<string, List<string>>> duplicates, bool empty, List<object[]> missingVars, bool cache, int totalFiles)
        {
            XlsxWriter wb = new XlsxWriter();
            XlsxSheet summary = wb.AddSheet(L.T("VT.Health.Summary"));
            summary.Header(L.T("Common.Name"), L.T("Common.Value"));
            summary.AppendRow(new object[] { L.T("Common.Folder"), root });
            summary.AppendRow(new object[] { L.T("Common.Date"), DateTime.Now });
            summary.AppendRow(new object[] { L.T("VT.Health.Folders"), stats.Count });
            summary.AppendRow(new object[] { L.T("Common.Files"), totalFiles });
            summary.AppendRow(new object[] { L.T("VT.Health.CheckedOut"), checkedOut.Count });
            summary.AppendRow(new object[] { L.T("VT.Health.MissingRefs"), missingRefs.Count });
            if (duplicates != null) summary.AppendRow(new object[] { L.T("VT.Health.Duplicates"), duplicates.Count });
            // A folder counts as empty when its whole subtree has no files, even if it has
            // subfolders.
            if (empty) summary.AppendRow(new object[] { L.T("VT.Health.EmptyFolders"), stats.Count(s => s.FilesBelow == 0) });
            summary.AppendRow(new object[] { L.T("VT.Health.MissingVars"), missingVars.Count });
            // Bytes to mebibytes with one decimal, e.g. 5242880 bytes gives 5.0.
            if (cache) summary.AppendRow(new object[] { L.T("VT.Health.LocalCacheMb"), Math.Round(stats.Sum(s => s.LocalBytes) / 1048576.0, 1) });
            summary.ColumnWidth(0, 36); summary.ColumnWidth(1, 70);

            XlsxSheet s1 = wb.AddSheet(L.T("VT.Health.CheckedOut"));
            s1.Header(L.T("Common.Path"), L.T("Common.User"), L.T("VT.Col.Computer"), L.T("VT.Col.LockPath"), L.T("VT.Col.Since"), L.T("VT.Col.Version"));
            foreach (object[] r in checkedOut) s1.AppendRow(r);
            s1.AutoFit(80);

            XlsxSheet s2 = wb.AddSheet(L.T("VT.Health.MissingRefs"));
            s2.Header(L.T("Common.Path"), L.T("VT.Col.Reference"), L.T("VT.Col.ReferencedAs"), L.T("VT.Col.FoundPath"));
            foreach (object[] r in missingRefs) s2.AppendRow(r);
            s2.AutoFit(80);

            if (duplicates != null)
            {
                XlsxSheet s3 = wb.AddSheet(L.T("VT.Health.Duplicates"));
                s3.Header(L.T("Common.Name"), L.T("VT.Col.Count"), L.T("Common.Path"));
                foreach (KeyValuePair<string, List<string>> kv in duplicates)
                    foreach (string p in kv.Value) s3.AppendRow(new object[] { kv.Key, kv.Value.Count, p });
                s3.AutoFit(90);
            }
            if (empty)
            {
                XlsxSheet s4 = wb.AddSheet(L.T("VT.Health.EmptyFolders"));
                s4.Header(L.T("Common.Folder"), L.T("Common.Type"));
                foreach (FolderStat s in stats.Where(s => s.FilesBelow == 0))
                    s4.AppendRow(new object[] { s.Path, s.SubFolders == 0 ? L.T("VT.Health.Empty") : L.T("VT.Health.NoFilesBelow") });
                s4.AutoFit(100);
            }
            XlsxSheet s5 = wb.AddSheet(L.T("VT.Health.MissingVars"));
            s5.Header(L.T("Common.Path"), L.T("VT.Col.MissingVariables"), L.T("VT.Col.State"));
            foreach (object[] r in missingVars) s5.AppendRow(r);
            s5.AutoFit(80);
            if (cache)
            {
                XlsxSheet s6 = wb.AddSheet(L.T("VT.Health.LocalCache"));
                s6.Header(L.T("Common.Folder"), L.T("VT.Col.LocalFiles"), L.T("VT.Col.LocalMb"), L.T("VT.Col.FilesBelow"));
                // Only the start folder (depth 0) and its direct children are listed, ordered by
                // their own LocalBytes rather than the subtree totals computed below.
                foreach (FolderStat s in stats.Where(s => s.Depth <= 1).OrderByDescending(s => s.LocalBytes))
                {
                    // Sums the folder and every folder under it; the appended backslash keeps
                    // "C:\V\A" from matching "C:\V\AB". The start folder's row therefore covers
                    // the whole walked tree.
                    long bytes = stats.Where(x => x.Path.StartsWith(s.Path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) || x == s).Sum(x => x.LocalBytes);
                    int count = stats.Where(x => x.Path.StartsWith(s.Path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) || x == s).Sum(x => x.LocalFiles);
                    s6.AppendRow(new object[] { s.Path, count, Math.Round(bytes / 1048576.0, 1), s.FilesBelow });
                }
                s6.AutoFit(90);
            }
            wb.Save(path);
        }

        private static string SafeVar(IEdmFile5 file, string variable)
        {
            // Any exception becomes null, which the caller treats as a missing variable.
            try { return PdmVars.ReadFile(file, variable, null, null); } catch { return null; }
        }

        // When the file was locked (best effort via history).
        private static object LockDate(IEdmVault5 v, IEdmFile5 file)
        {
            try
            {
                // Any failure here, including the cast to IEdmVault7, makes LockDate return null.
                IEdmHistory h = (IEdmHistory)((IEdmVault7)v).CreateUtility(EdmUtility.EdmUtil_History);
                h.AddFile(file.ID);
                EdmHistoryItem[] items = null;
                h.GetHistory(ref items, HistoryLockFile);
                // Returns the newest date among the filtered entries; otherwise falls back to the
                // newest entry of the unfiltered history, which may not be a lock event, and to
                // null when there is none.
                if (items != null && items.Length > 0) return items.Max(i => i.moDate);
                h.GetHistory(ref items, -1);
                return items == null || items.Length == 0 ? (object)null : items.Max(i => i.moDate);
            }
            catch { return null; }
        }

        /// <summary>
        /// Tries, in order: the first selected folder, the folder of the first selected file, the
        /// current folder, then the vault root. The file branch returns TryFolder's result directly
        /// without the root fallback.
        /// </summary>
        internal static IEdmFolder5 StartFolder(PdmContext ctx)
        {
            List<IEdmFolder5> folders = VtPdm.ResolveFolders(ctx.Vault, ctx.Data, out List<(IEdmFile5, int)> files);
            if (folders.Count > 0) return folders[0];
            if (files.Count > 0)
                return VtPdm.TryFolder(ctx.Vault, files[0].Item2);
            return VtPdm.TryFolder(ctx.Vault, ctx.CurrentFolderId) ?? ctx.Vault.RootFolder;
        }

        private sealed class FolderStat
        {
            /// <summary>
            /// Files, LocalBytes and LocalFiles cover only the folder's own files; FilesBelow
            /// covers the whole subtree; Depth is 0 for the start folder.
            /// </summary>
            public string Path; public int Files, SubFolders, FilesBelow; public long LocalBytes; public int LocalFiles, Depth;
        }
    }
}
