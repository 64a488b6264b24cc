/*
 * Registers the ProjectHub menu commands with the PDM host and sends each click to a ProjectHub
 * command once the intended vault folder is known. Each handler builds a new PhContext from the
 * host context, which reloads the ProjectHub settings on every call, then checks the selection or
 * the user's role before delegating. SelectedFolder reads the command rows and falls back to the
 * folder the command ran in. ProjectFolder then maps that folder to its enclosing project folder
 * through PhProjects.
 */
#pragma warning disable CS1591
using System;
using System.IO;
using EPDM.Interop.epdm;
using LorriTix.Host;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Pdm;
using PH = Sofa.ProjectHub;

namespace LorriTix.Modules.ProjectHub
{
    /// <summary>
    /// ProjectHub menu commands: new project, dashboard, edit project, adopt a folder and settings.
    /// </summary>
    internal sealed class ProjectHubModule : PdmModule
    {
        public override string ProductCode { get { return "PROJECTHUB"; } }

        public override string Title { get { return "ProjectHub"; } }

        public override int IdBase { get { return 1000; } }

        public override void Register(IEdmVault5 vault)
        {
            // Text resources from this assembly are registered before any menu is added.
            PH.PhText.Register(typeof(ProjectHubModule).Assembly);
            // Both lists are emptied first, so calling Register again starts from empty lists
            // rather than adding to the earlier entries.
            Menus.Clear();
            Hooks.Clear();

            // New project and Adopt carry the folders-only and must-have-selection flags;
            // Dashboard, Edit project and Settings carry no selection requirement.
            Menu(1, "PH.Menu.NewProject", EdmMenuFlags.EdmMenu_OnlyFolders | EdmMenuFlags.EdmMenu_MustHaveSelection, NewProject);
            Menu(2, "PH.Menu.Dashboard", EdmMenuFlags.EdmMenu_Nothing, Dashboard);
            Menu(3, "PH.Menu.EditProject", EdmMenuFlags.EdmMenu_Nothing, EditProject);
            Menu(4, "PH.Menu.Adopt", EdmMenuFlags.EdmMenu_OnlyFolders | EdmMenuFlags.EdmMenu_MustHaveSelection, Adopt);
            Menu(9, "PH.Menu.Settings", EdmMenuFlags.EdmMenu_Nothing, Settings, true);
        }

        private static PH.PhContext Context(PdmContext ctx)
        {
            // Settings are loaded from the host settings on every call, so each command sees the
            // values stored at that moment.
            return new PH.PhContext(ctx.Vault, PH.PhSettings.Load(ctx.Settings), ctx.ParentWnd);
        }

        private static void NewProject(PdmContext ctx)
        {
            IEdmFolder5 folder = SelectedFolder(ctx);
            if (folder == null)
            {
                Msg.Warn(L.T("Pdm.NoSelection"));
                return;
            }
            PH.PhCommands.CreateProject(Context(ctx), folder, ctx.ParentWindow);
        }

        private static void Adopt(PdmContext ctx)
        {
            IEdmFolder5 folder = SelectedFolder(ctx);
            if (folder == null)
            {
                Msg.Warn(L.T("Pdm.NoSelection"));
                return;
            }
            PH.PhContext pc = Context(ctx);
            // A confirmation is asked only when the folder is already a project folder whose card
            // has a non-empty code; declining stops the adopt. A project folder with an empty card
            // code is adopted without asking.
            if (PH.PhProjects.IsProjectFolder(pc.Vault, pc.Settings, folder)
                && !string.IsNullOrEmpty(PH.PhCard.Read(pc.Vault, pc.Settings, folder).Code)
                && !Msg.Confirm(L.F("PH.Msg.AlreadyProject", folder.Name)))
            {
                return;
            }
            PH.PhCommands.AdoptProject(pc, folder, ctx.ParentWindow);
        }

        private static void EditProject(PdmContext ctx)
        {
            PH.PhContext pc = Context(ctx);
            // Resolves to the enclosing project folder, or null when the selection is not inside a
            // project.
            IEdmFolder5 folder = ProjectFolder(ctx, pc);
            if (folder == null)
            {
                Msg.Info(L.T("PH.Msg.NotInProject"));
                return;
            }
            PH.PhCommands.EditProject(pc, folder.ID, ctx.ParentWindow);
        }

        private static void Dashboard(PdmContext ctx)
        {
            PH.PhContext pc = Context(ctx);
            // The role check runs before any folder lookup, so a user without view access gets
            // only the warning.
            if (!pc.Access.CanView)
            {
                Msg.Warn(L.T("PH.Err.NoRole"));
                return;
            }
            IEdmFolder5 folder = ProjectFolder(ctx, pc);
            // The dashboard also opens outside a project, with 0 passed as the folder id.
            PH.PhCommands.OpenDashboard(pc, folder != null ? folder.ID : 0, ctx.ParentWindow, typeof(ProjectHubModule).Assembly);
        }

        private static void Settings(PdmContext ctx)
        {
            PH.PhCommands.OpenSettings(Context(ctx), ctx.ParentWindow);
        }

        private static IEdmFolder5 ProjectFolder(PdmContext ctx, PH.PhContext pc)
        {
            // Whatever SelectedFolder returns, including its current-folder fallback, is handed to
            // FindProjectFolder.
            return PH.PhProjects.FindProjectFolder(pc.Vault, pc.Settings, SelectedFolder(ctx));
        }

        /// <summary>Tool selections arrive either as a folder (objectId1) or as a path (strData1).</summary>
        private static IEdmFolder5 SelectedFolder(PdmContext ctx)
        {
            // Rows are tried in order, and the first row that yields a folder wins.
            foreach (EdmCmdData row in ctx.Data)
            {
                string path = row.mbsStrData1 ?? "";
                // A row counts as a folder selection when its path ends with a backslash or names
                // an existing local directory.
                if (path.EndsWith("\\", StringComparison.Ordinal) || (path.Length > 0 && Directory.Exists(path)))
                {
                    IEdmFolder5 byId = PdmVault.Folder(ctx.Vault, row.mlObjectID1);
                    if (byId != null) // objectId may already be the folder
                    {
                        // Trailing backslashes are removed and case is ignored. For example,
                        // "C:\Vault\A\" and "C:\Vault\a" match, so the id is accepted as that
                        // folder.
                        string local = (byId.LocalPath ?? "").TrimEnd('\\');
                        if (string.Equals(local, path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        {
                            return byId;
                        }
                    }
                    IEdmFolder5 folder = PH.PhVault.FolderFromPath(ctx.Vault, path);
                    if (folder != null)
                    {
                        return folder;
                    }
                    // A folder-style path that resolves to no vault folder skips this row instead
                    // of falling through to the file handling below.
                    continue;
                }
                // File rows: objectId2 is tried as the containing folder, then the directory part
                // of the path.
                if (row.mlObjectID1 > 0)
                {
                    if (row.mlObjectID2 > 0)
                    {
                        IEdmFolder5 folder = PdmVault.Folder(ctx.Vault, row.mlObjectID2);
                        if (folder != null)
                        {
                            return folder;
                        }
                    }
                    if (path.Length > 0)
                    {
                        IEdmFolder5 folder = PH.PhVault.FolderFromPath(ctx.Vault, Path.GetDirectoryName(path));
                        if (folder != null)
                        {
                            return folder;
                        }
                    }
                }
            }
            // When no row gives a folder, the folder the command was invoked in is used.
            return PdmVault.Folder(ctx.Vault, ctx.CurrentFolderId);
        }
    }
}
