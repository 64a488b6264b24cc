/*
 * Registers the VaultTools menu commands and browse hooks with the PDM host, and implements two of
 * those commands here: editing settings and exporting the audit log to Excel. Register loads the
 * module's translations and empties the menu and hook lists before filling them again. It wires
 * menu ids 1–6 and 9 to handlers, and most of those handlers read the current settings through
 * Load each time they run. Folder-browse and search commands reach VtColumnSets.OnBrowse through
 * OnHook. Saving settings invalidates that vault's column-set cache, so the next browse uses the
 * new rules.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using EPDM.Interop.epdm;
using LorriTix.Host;
using Sofa.Core.Excel;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Core.Settings;
using Sofa.Core.UI;
using Sofa.Pdm;

namespace LorriTix.Modules.VaultTools
{
    /// <summary>
    /// Vault yönetim araçları:
    ///  - Toplu özellik dışa/içe aktarma (Excel)
    ///  - Yönetici geçişi ("Admin Access"): dosyaları başka hesapla hedef state'e geçirir
    ///  - Sütun seti kuralları: klasöre göre Sütun Görünümü otomatik seçimi
    ///  - Ayarlar penceresi
    /// </summary>
    internal sealed class VaultToolsModule : PdmModule
    {
        public override string ProductCode { get { return "VAULTTOOLS"; } }
        public override string Title { get { return "VaultTools"; } }
        public override int IdBase { get { return 4000; } }

        public override void Register(IEdmVault5 vault)
        {
            L.Register(typeof(VaultToolsModule).Assembly, "LorriTix.i18n.VaultTools");
            // Both lists are emptied first, so after Register they hold only the entries added
            // below.
            Menus.Clear();
            Hooks.Clear();

            // Each lambda calls Load(ctx) when the menu item is used, so a command sees the
            // settings stored at that moment, not those present at registration.
            Menu(1, "VT.Menu.BulkExport", EdmMenuFlags.EdmMenu_OnlyFiles, ctx => VtBulkUpdate.Export(ctx, Load(ctx)), false);
            Menu(2, "VT.Menu.BulkImport", EdmMenuFlags.EdmMenu_Nothing, ctx => VtBulkUpdate.Import(ctx, Load(ctx)), false);
            Menu(3, "VT.Menu.AdminTransition", EdmMenuFlags.EdmMenu_OnlyFiles, ctx => VtAdminTransition.Run(ctx, Load(ctx)), false);
            Menu(4, "VT.Menu.Health", EdmMenuFlags.EdmMenu_Nothing, ctx => VtHealthReport.Run(ctx, Load(ctx)), false);
            Menu(5, "VT.Menu.Users", EdmMenuFlags.EdmMenu_Nothing, ctx => VtUserReport.Run(ctx, Load(ctx)), true);
            Menu(6, "VT.Menu.Audit", EdmMenuFlags.EdmMenu_Nothing, ExportAudit, true);
            Menu(9, "VT.Menu.Settings", EdmMenuFlags.EdmMenu_Nothing, EditSettings, true);

            Hook(EdmCmdType.EdmCmd_FolderBrowse);
            Hook(EdmCmdType.EdmCmd_SearchFiles);
        }

        // ------------------------------------------------------------------
        //  Hook'lar
        // ------------------------------------------------------------------
        public override void OnHook(PdmContext ctx)
        {
            // Only folder-browse and search commands are acted on; any other hooked command falls
            // through with no effect.
            switch (ctx.Cmd.meCmdType)
            {
                case EdmCmdType.EdmCmd_FolderBrowse:
                case EdmCmdType.EdmCmd_SearchFiles:
                    // Any exception from the column-set logic is logged as a warning here instead
                    // of reaching the host during browsing.
                    try { VtColumnSets.OnBrowse(ctx); }
                    catch (Exception ex) { Log.Warn("VaultTools sütun seti: " + ex.GetBaseException().Message); }
                    break;
            }
        }

        internal static VtSettings Load(PdmContext ctx)
        {
            // Uses the same "VaultTools" key that EditSettings saves under and that VtColumnSets
            // reads, and normalizes the loaded object before callers use it.
            return SettingsStore.Load<VtSettings>(ctx.Settings, "VaultTools").Normalize();
        }

        private static void EditSettings(PdmContext ctx)
        {
            var win = new VtSettingsWindow(Load(ctx), ctx.Vault);
            // Cancelling, or closing the dialog without a Result, leaves the stored settings and
            // the column-set cache untouched.
            if (win.ShowDialogOwned(ctx.ParentWindow) != true || win.Result == null) return;
            SettingsStore.Save(ctx.Settings, "VaultTools", win.Result);
            // Without this, VtColumnSets could keep serving stale settings for up to 60 seconds
            // and stale column sets for up to 5 minutes.
            VtColumnSets.Invalidate(ctx.Vault.Name);
            Log.Info("VaultTools ayarları kaydedildi");
            Msg.Info(L.T("Common.SavedOk"));
        }

        private static void ExportAudit(PdmContext ctx)
        {
            var rows = VtPdm.ReadAudit(ctx.Vault, 5000);
            // With no audit rows, the user gets a message and no save dialog appears.
            if (rows.Count == 0)
            {
                Msg.Info(L.T("VT.Audit.Empty"));
                return;
            }
            // The suggested file name ends with the current local date as year, month and day
            // digits; PickSave returns null on cancel.
            string file = FormDialog.PickSave("VaultTools_Audit_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx", L.T("Common.ExcelFilter") + "|*.xlsx");
            if (file == null) return;
            WriteAudit(rows, file);

            if (Msg.Confirm(L.T("VT.Bulk.OpenNow")))
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }

        /// <summary>
        /// Writes one sheet whose eleven header cells line up, in order, with the eleven values
        /// appended for each VtAuditEntry. The "FileId" header is the only one that is not
        /// translated.
        /// </summary>
        internal static void WriteAudit(System.Collections.Generic.List<VtAuditEntry> rows, string file)
        {
            var book = new XlsxWriter();
            var sheet = book.AddSheet(L.T("VT.Audit.Sheet"));
            sheet.Header(L.T("Common.Date"), L.T("VT.Col.Vault"), L.T("Common.User"), L.T("VT.Col.Computer"), L.T("VT.Col.AdminAccount"),
                "FileId", L.T("Common.Path"), L.T("VT.Col.FromState"), L.T("VT.Col.ToState"), L.T("VT.Admin.Comment"), L.T("Common.Status"));
            foreach (var e in rows)
                sheet.AppendRow(new object[] { e.Time, e.Vault, e.User, e.Machine, e.AdminAccount, e.FileId, e.Path, e.FromState, e.ToState, e.Comment, e.Result });
            sheet.AutoFit(70);
            book.Save(file);
        }
    }
}
