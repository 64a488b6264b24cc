/*
 * Runs ProjectHub's menu commands against a TestVault that has no licence. Each test registers the
 * module through Gated, confirms that the licence gate refuses, then calls the same PhProjects,
 * PhCard, PhBomScanner and PhPermissions logic the handlers run. Setup is shared with the other
 * ProjectHub test classes. It adds the card variables, a user and a group, saves customised
 * starter settings through one PhContext, and returns a second PhContext that loads them back the
 * way the module does for each command. UserId and Rights read users and folder permissions
 * straight from the vault, so assertions see what was actually written.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using EPDM.Interop.epdm;
using LorriTix.Host;
using LorriTix.Modules.ProjectHub;
using Sofa.Core.Licensing;
using Sofa.Pdm;
using Sofa.ProjectHub;
using Xunit;

namespace LorriTix.Tests
{
    /// <summary>
    /// ProjectHub's menu jobs on a stand-in vault, behind the licence gate: the module registers, the gate
    /// refuses (every run here is unlicensed), then the logic the handler runs beneath its window.
    /// </summary>
    public class ProjectHubJobTests
    {
        /// <summary>
        /// Setup turns each of these into a vault variable and puts it on the card, so PhCard can
        /// write and read every project field.
        /// </summary>
        internal static readonly string[] Vars = { "Project Number", "Project Name", "Customer", "Project Manager", "Start Date", "Due Date", "Project Status" };

        /// <summary>A vault with the starter settings stored where the Settings command stores them, a user alice and a group.</summary>
        internal static (EdmVault5 v, PdmContext ctx, PhContext pc, IEdmFolder5 root) Setup(Action<PhSettings> change = null)
        {
            var v = TestVault.Open();
            foreach (var n in Vars) v.AddVariable(n);
            v.SetCard("", Vars);
            v.AddUser("alice", "", EdmSysRightFlags.EdmSysRight_None, "Alice Smith");
            v.AddGroup("Viewers", "alice");
            var root = PdmFolders.EnsurePath(v.RootFolder, "Projects", 0);
            var s = new PhSettings();
            s.ApplyStarterTemplate();
            // With this code template the first project proposed under an empty Projects folder is
            // P-001.
            s.CodeTemplate = "P-{N:3}";
            // This adds a rule to the first preset that gives the Viewers group view rights on
            // Drawings; NewProject checks this rule on the created folder.
            s.PermissionPresets[0].Rules.Add(new PhPermissionRule { Subfolder = "Drawings", Owner = "Viewers", Level = "View" });
            // The callback runs after the starter and code templates are applied, so a caller can
            // override any of them before the settings are saved.
            change?.Invoke(s);
            var ctx = new PdmContext
            {
                Vault = v, Cmd = new EdmCmd { mlCurrentFolderID = root.ID }, Data = new EdmCmdData[0],
                Host = (PdmHost)FormatterServices.GetUninitializedObject(typeof(PdmHost))
            };
            // Saving goes through a context built on default settings, so the stored copy is
            // exactly s. The returned context reloads from ctx.Settings, so tests pass only if the
            // save and load paths agree.
            new PhContext(v, PhSettings.Normalize(new PhSettings())).SaveSettings(s);
            // As ProjectHubModule.Context builds it for every command.
            return (v, ctx, new PhContext(ctx.Vault, PhSettings.Load(ctx.Settings), ctx.ParentWnd), root);
        }

        /// <summary>Registers the module as PdmHost does and checks that the gate refuses the menu's product.</summary>
        internal static PdmMenu Gated(IEdmVault5 v, int id)
        {
            var module = new ProjectHubModule();
            module.Register(v);
            // Menus 1, 2, 3, 4 and 9 must all be registered, in that order.
            Assert.Equal(new[] { 1, 2, 3, 4, 9 }, module.Menus.Select(m => m.Id));
            // The gate checks the vault's licence, which no vault here holds, so it must refuse
            // the module's product code.
            Assert.False(LicenseGate.Require(PdmHost.License(v), module.ProductCode));
            return module.Menus.Single(m => m.Id == id);
        }

        internal static int UserId(IEdmVault5 v, string name)
        {
            // This walks the user list by position until the position is null and compares names
            // exactly. It returns 0 when no user has that name.
            var um = (IEdmUserMgr5)v;
            for (var pos = um.GetFirstUserPosition(); !pos.IsNull; )
            {
                var u = um.GetNextUser(pos);
                if (u.Name == name) return u.ID;
            }
            return 0;
        }

        internal static int Rights(IEdmVault5 v, int userId, IEdmFolder5 folder)
        {
            ((IEdmUserMgr7)v).GetFolderPermissions(userId, EdmObjectType.EdmObject_User, folder.ID, 1, out EdmFolderPermission[] perms);
            // SingleOrDefault gives 0 when the user has no permission entry on the folder and
            // throws if more than one comes back.
            return perms.Select(p => p.mlEdmRightFlag).SingleOrDefault();
        }

        /// <summary>A checked-in file with the given name in the folder.</summary>
        internal static IEdmFile5 CheckedIn(IEdmVault5 v, IEdmFolder5 folder, string name)
        {
            var f = TestVault.AddFile(v, folder, name);
            // UnlockFile checks the newly added file in, so callers get a file that is no longer
            // locked.
            f.UnlockFile(0, "first", 0, null);
            return f;
        }

        [Fact]
        public void NewProject_makes_the_named_folder_with_subfolders_card_and_preset()
        {
            var (v, ctx, pc, root) = Setup();
            Assert.False(Gated(v, 1).AdminOnly);
            Assert.True(PhProjects.CanCreateUnder(v, pc.Settings, root));

            // The seed PhCommands.CreateProject gives the dialog, with the proposed code.
            var p = new PhProject { VaultName = pc.VaultName, CreatedBy = pc.UserName, StartDate = new DateTime(2026, 3, 1), Manager = "alice", Name = "Pump" };
            // ProposeCode fills P-{N:3} from the project codes that already exist under root. With
            // none yet it gives P-001; once this project exists the next proposal is P-002.
            p.Code = PhProjects.ProposeCode(pc, root, p);
            Assert.Equal("P-001", p.Code);
            // Create returns its warnings, and an empty list means every step applied, including
            // the default preset.
            Assert.Empty(PhProjects.Create(pc, root, p, pc.Settings.DefaultPreset));

            // The folder is named from code and name, here P-001 Pump, and Create stores its ID in
            // p.FolderId.
            var folder = PdmFolders.SubFolder(root, "P-001 Pump");
            Assert.Equal(folder.ID, p.FolderId);
            Assert.NotNull(PdmFolders.SubFolder(PdmFolders.SubFolder(folder, "Outputs"), "PDF"));
            var card = PhCard.Read(v, pc.Settings, folder);
            Assert.Equal(("P-001", "Pump", "alice", new DateTime(2026, 3, 1)), (card.Code, card.Name, card.Manager, card.StartDate.Value));
            Assert.True(PhProjects.IsProjectFolder(v, pc.Settings, folder));
            // The preset: {Manager} administers the project, the group views Drawings, the creator (logged in) is left alone.
            Assert.Equal(PhPermissions.AdminRights, Rights(v, UserId(v, "alice"), folder));
            // Viewers is the only group in the vault, so the first group position is the one whose
            // rights on Drawings are read.
            var um = (IEdmUserMgr5)v;
            ((IEdmUserMgr7)v).GetFolderPermissions(um.GetNextUserGroup(um.GetFirstUserGroupPosition()).ID,
                EdmObjectType.EdmObject_UserGroup, PdmFolders.SubFolder(folder, "Drawings").ID, 1, out EdmFolderPermission[] group);
            Assert.Equal(PhPermissions.ViewRights, group.Single().mlEdmRightFlag);
            Assert.Equal("P-002", PhProjects.ProposeCode(pc, root, new PhProject()));
        }

        [Fact]
        public void Adopt_then_Edit_write_the_card_and_read_it_back()
        {
            var (v, ctx, pc, root) = Setup();
            // A plain folder with a CAD subfolder and no card values is what Adopt turns into a
            // project.
            var old = PdmFolders.EnsurePath(root, "Old pump", 0);
            PdmFolders.EnsurePath(old, "CAD", 0);
            Gated(v, 4);
            Assert.False(PhProjects.IsProjectFolder(v, pc.Settings, old));

            // AdoptProject's seed: the card, named after the folder; the dialog adds the code.
            var seed = PhCard.Read(v, pc.Settings, old);
            seed.Name = old.Name;
            seed.Code = "P-050";
            Assert.Empty(PhProjects.Adopt(pc, seed, null));
            Assert.True(PhProjects.IsProjectFolder(v, pc.Settings, old));
            // FindProjectFolder walks up from CAD to the adopted folder.
            Assert.Equal(old.ID, PhProjects.FindProjectFolder(v, pc.Settings, PdmFolders.SubFolder(old, "CAD")).ID);

            // Edit (1003) on a folder outside any project only says so; inside one it loads, saves and reads back.
            ctx.Cmd.mlCurrentFolderID = root.ID;
            // Execute runs with the current folder at Projects, which lies outside every project,
            // and must return without throwing.
            Gated(v, 3).Execute(ctx);
            var p = PhProjects.Load(pc, old.ID);
            Assert.Equal("Old pump", p.Name);
            p.Customer = "ACME";
            // Reading the card directly, not through Load, confirms that Save wrote the changed
            // customer.
            Assert.Empty(PhProjects.Save(pc, p, false));
            Assert.Equal("ACME", PhCard.Read(v, pc.Settings, old).Customer);
        }

        [Fact]
        public void Dashboard_lists_scans_exports_and_applies_permissions()
        {
            var (v, ctx, pc, root) = Setup();
            Gated(v, 2);
            var made = new PhProject { Code = "P-001", Name = "Pump", Manager = "alice" };
            PhProjects.Create(pc, root, made, null);
            var cad = PdmFolders.SubFolder(PdmVault.Folder(v, made.FolderId), "CAD");
            var part = CheckedIn(v, cad, "shaft.sldprt");
            var asm = TestVault.AddFile(v, cad, "pump.sldasm");
            var drw = TestVault.AddFile(v, cad, "shaft.slddrw");
            // The assembly references the part twice, and the scan counts that as quantity 2.
            v.AddReference(asm.ID, part.ID);
            v.AddReference(asm.ID, part.ID);
            v.AddReference(drw.ID, part.ID);
            asm.UnlockFile(0, "first", 0, null);
            drw.UnlockFile(0, "first", 0, null);

            // List finds the single project under root and shows it as code plus name.
            var list = PhProjects.List(pc);
            Assert.Equal(new[] { "P-001 Pump" }, list.Select(x => x.DisplayName));
            // Assemblies must find exactly one assembly, which becomes the main one. Refresh must
            // then report its file ID.
            Assert.Empty(PhProjects.SetMainAssembly(pc, list[0], PhProjects.Assemblies(pc, list[0]).Single()));
            var project = PhProjects.Refresh(pc, list[0]);
            Assert.Equal(asm.ID, project.MainAssemblyFileId);

            var scanner = new PhBomScanner(v, pc.Settings, project, null, null, true);
            var root2 = scanner.Build();
            var nodes = PhBomNode.Flatten(root2);
            Assert.Equal(new[] { "pump.sldasm", "shaft.sldprt", "shaft.slddrw" }, nodes.Select(n => n.Name));
            // The root assembly has quantity 1, the part 2 (from its two references) and the
            // drawing 0. FileCount is 3, one per file.
            Assert.Equal((1, 2, 0, 3), (nodes[0].Quantity, nodes[1].Quantity, nodes[2].Quantity, scanner.FileCount));
            // PDF applies to the drawing and is missing, while STEP does not apply to it. The 4 in
            // Summarize's third slot matches the four jobs built from all active formats.
            Assert.Equal(PhOutputState.Missing, nodes[2].GetOutput("PDF").State);
            Assert.Equal(PhOutputState.NotApplicable, nodes[2].GetOutput("STEP").State);
            Assert.Equal((0, 0, 4), PhOutputRules.Summarize(nodes));
            Assert.Equal(4, PhOutputRules.Jobs(nodes, pc.Settings.ActiveFormats.ToList(), true).Count);

            // A unique temp name keeps runs apart, and the file is deleted once its size is
            // checked.
            var xlsx = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-BOM.xlsx");
            PhExcel.Export(xlsx, project, root2, pc.Settings);
            Assert.True(new FileInfo(xlsx).Length > 0);
            File.Delete(xlsx);

            // Create was given no preset, so the user has no rights on the folder until Apply runs
            // the Standard preset.
            Assert.Equal(0, Rights(v, UserId(v, "alice"), PdmVault.Folder(v, made.FolderId)));
            Assert.Empty(PhPermissions.Apply(v, project, pc.Settings.Preset("Standard")));
            Assert.Equal(PhPermissions.AdminRights, Rights(v, UserId(v, "alice"), PdmVault.Folder(v, made.FolderId)));
        }

        [Fact]
        public void Settings_saved_by_the_command_are_what_the_next_command_and_the_app_read()
        {
            var (v, ctx, pc, root) = Setup();
            Assert.True(Gated(v, 9).AdminOnly);
            // The settings are cloned, so the change reaches the vault only through SaveSettings.
            var s = pc.Settings.Clone();
            s.RestrictCreateToRoots = true;
            s.Sql.Server = "db";
            pc.SaveSettings(s);

            Assert.True(PhSettings.Load(ctx.Settings).RestrictCreateToRoots);
            // A PhContext built from the vault alone must see the server and the restriction that
            // the command saved.
            var app = new PhContext(v);
            Assert.Equal(("db", true), (app.Settings.Sql.Server, app.Settings.RestrictCreateToRoots));
            // With RestrictCreateToRoots on, a folder below Projects no longer accepts new
            // projects.
            Assert.False(PhProjects.CanCreateUnder(v, app.Settings, PdmFolders.EnsurePath(root, "Sub", 0)));
        }
    }
}
