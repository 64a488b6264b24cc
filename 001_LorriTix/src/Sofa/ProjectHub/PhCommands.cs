/*
 * Static entry points for project-hub actions started from UI tools: creating, adopting or editing
 * a project folder, opening settings, opening the dashboard and reporting warnings. The create,
 * adopt and edit paths check the manage permission, seed a PhProject, show a modal PhProjectDialog
 * owned by the given window handle and, on OK, hand the edited project to PhProjects, then pass
 * the returned warnings to ShowWarnings. Creation runs inside JobRunner with an undo step that
 * deletes the new folder. Cancelling or failing a check returns null or false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EPDM.Interop.epdm;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace Sofa.ProjectHub
{
    /// <summary>
    /// Araçların açıp kapattığı eylemler. Eylemler pencereden bağımsız kalsın diye tek yerdeler.
    /// </summary>
    internal static class PhCommands
    {
        // ------------------------------------------------------------------ proje

        public static PhProject CreateProject(PhContext ctx, IEdmFolder5 parent, nint owner)
        {
            // A null parent returns null without any message.
            if (parent == null) return null;
            if (!ctx.Access.CanManage) { Msg.Warn(L.T("PH.Err.NoRole")); return null; }

            // Projects can only be created under folders that PhProjects accepts as a root;
            // anything else is refused with a warning naming the path.
            if (!PhProjects.CanCreateUnder(ctx.Vault, ctx.Settings, parent))
            {
                Msg.Warn(L.F("PH.Err.NotARoot", parent.LocalPath));
                return null;
            }

            bool inside = PhProjects.IsProjectFolder(ctx.Vault, ctx.Settings, parent);
            // Creating a project inside an existing project folder goes ahead only after the user
            // confirms.
            if (inside && !Msg.Confirm(L.F("PH.Msg.InsideProject", parent.Name))) return null;

            var seed = new PhProject
            {
                VaultName = ctx.VaultName,
                CreatedBy = ctx.UserName,
                StartDate = DateTime.Today,
            };
            // Ayarlarda Sorumlu alanı tanımlıysa varsayılan olarak kullanıcının kendisi yazılır.
            if (ctx.Settings.Field("Manager") != null) seed.Manager = ctx.UserName;
            // Kod şablonu varsa bir öneri denenir; olmazsa kod boş kalır, diyalog önerir.
            if (!string.IsNullOrWhiteSpace(ctx.Settings.CodeTemplate))
            {
                // A failed proposal is swallowed, so the code stays unset, and the dialog receives
                // the same proposer to retry with whatever the user enters.
                try { seed.Code = PhProjects.ProposeCode(ctx, parent, seed); }
                catch { /* şablon ad istiyorsa kullanıcı yazar */ }
            }

            // The lambda lets the dialog recompute a code from the edited project rather than from
            // the seed.
            var dlg = new PhProjectDialog(ctx.Settings, seed, PhDialogMode.Create,
                PhVault.UserNames(ctx.Vault), p => PhProjects.ProposeCode(ctx, parent, p),
                parentPath: parent.LocalPath);
            // A null or false dialog result counts as cancel.
            if (!dlg.ShowDialogOwned(owner).GetValueOrDefault()) return null;

            var p = dlg.Project;
            List<string> warnings = null;

            // warnings is assigned inside the job closure and stays null if Create is never
            // reached; ShowWarnings accepts null.
            JobRunner.Run(L.T("PH.Msg.Creating"), job =>
            {
                job.SetCurrent(PhNaming.FolderName(ctx.Settings.FolderNameTemplate, p));
                // The undo step deletes the folder only when Create has set a positive FolderId,
                // then resets FolderId to 0, which is what the check after the run reads.
                job.OnUndo(() => { if (p.FolderId > 0) parent.DeleteFolder(ctx.ParentWnd, p.FolderId, false); p.FolderId = 0; });
                warnings = PhProjects.Create(ctx, parent, p, dlg.PresetName);
                foreach (var w in warnings) job.Warn(p.DisplayName, w);
                job.Ok(p.FolderPath, L.T("PH.Msg.Created"));
            }, undoAll: true, owner: owner);

            // FolderId of 0 or less after the run means no folder remains, so nothing is returned
            // and no warnings are shown.
            if (p.FolderId <= 0) return null;              // tamamen geri alındı
            // A null okText shows warnings only, because the job already reported success with its
            // Ok line.
            ShowWarnings(null, warnings);
            return p;
        }

        public static PhProject AdoptProject(PhContext ctx, IEdmFolder5 folder, nint owner)
        {
            if (folder == null) return null;
            if (!ctx.Access.CanManage) { Msg.Warn(L.T("PH.Err.NoRole")); return null; }

            var seed = PhCard.Read(ctx.Vault, ctx.Settings, folder);
            // When the card has neither a code nor a name, the folder name becomes the project
            // name.
            if (string.IsNullOrEmpty(seed.Code) && string.IsNullOrEmpty(seed.Name)) seed.Name = folder.Name;

            var dlg = new PhProjectDialog(ctx.Settings, seed, PhDialogMode.Adopt,
                PhVault.UserNames(ctx.Vault));
            if (!dlg.ShowDialogOwned(owner).GetValueOrDefault()) return null;

            var warnings = PhProjects.Adopt(ctx, dlg.Project, dlg.PresetName);
            ShowWarnings(L.T("PH.Msg.Adopted"), warnings);
            return dlg.Project;
        }

        /// <summary>
        /// Proje kimliğini düzenler; bkz. <see cref="PhProjects.Save"/>.
        /// </summary>
        public static PhProject EditProject(PhContext ctx, int folderId, nint owner)
        {
            // The project is loaded before the permission check, so an unknown folder id returns
            // null without a message.
            var seed = PhProjects.Load(ctx, folderId);
            if (seed == null) return null;
            if (!ctx.Access.CanManage) { Msg.Warn(L.T("PH.Err.NoRole")); return null; }

            var dlg = new PhProjectDialog(ctx.Settings, seed, PhDialogMode.Edit,
                PhVault.UserNames(ctx.Vault));
            if (!dlg.ShowDialogOwned(owner).GetValueOrDefault()) return null;

            var warnings = PhProjects.Save(ctx, dlg.Project, false);
            ShowWarnings(L.T("PH.Msg.Saved"), warnings);
            return dlg.Project;
        }

        // ------------------------------------------------------------------ ayar

        public static bool OpenSettings(PhContext ctx, nint owner)
        {
            // MissingVariables captures the vault so the settings window can check the variables
            // of candidate settings before they are saved.
            var env = new PhSettingsEnv
            {
                VaultName = ctx.VaultName,
                Users = PhVault.UserNames(ctx.Vault),
                Groups = PhVault.GroupNames(ctx.Vault),
                MissingVariables = s => PhCard.MissingVariables(ctx.Vault, s),
            };
            var win = new PhSettingsWindow(ctx.Settings, env);
            // Cancel or a null Result returns false and leaves the settings untouched.
            if (!win.ShowDialogOwned(owner).GetValueOrDefault() || win.Result == null) return false;

            ctx.SaveSettings(win.Result);
            Msg.Info(L.T("Common.SavedOk"));
            return true;
        }

        // ---------------------------------------------------------------- pano

        /// <summary>
        /// Panoyu ayrı süreçte açar. Süreç açılamazsa ve izin verilmişse panoyu aynı süreçte
        /// pencere olarak gösterir; izin yoksa uyarır.
        /// </summary>
        public static void OpenDashboard(PhContext ctx, int folderId, nint owner, Assembly caller,
                                         bool allowInProcess = true)
        {
            // A successful launch of the separate process ends the call.
            if (PhLauncher.Launch(ctx.Settings.DashboardExePath,
                                  new PhArgs { Vault = ctx.VaultName, FolderId = folderId }, caller)) return;

            if (!allowInProcess)
            {
                Msg.Warn(L.T("PH.Err.DashboardMissing"));
                return;
            }

            // The fallback shows the dashboard as a modal window in the current process.
            new PhDashboardWindow(ctx, folderId).ShowDialogOwned(owner);
        }

        /// <summary>Toplu işlemden dönen uyarı listesini gösterir; boşsa verilen onay
        /// metnini gösterir.</summary>
        public static void ShowWarnings(string okText, IList<string> warnings)
        {
            // A null list counts as empty; blank entries are dropped and duplicates removed. With
            // 30 distinct warnings, the first 25 are listed, followed by a line with an ellipsis.
            var distinct = (warnings ?? new List<string>()).Where(w => !string.IsNullOrWhiteSpace(w))
                                                            .Distinct().ToList();
            if (distinct.Count > 0)
                Msg.Warn(L.T("PH.Msg.Warnings") + "\n\n" + string.Join("\n", distinct.Take(25))
                         + (distinct.Count > 25 ? "\n…" : ""));
            else if (!string.IsNullOrEmpty(okText)) Msg.Info(okText);
        }
    }
}
