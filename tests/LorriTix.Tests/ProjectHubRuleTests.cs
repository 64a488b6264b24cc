/*
 * Checks the rules behind ProjectHub one at a time: how templates render names, codes and paths,
 * how the card maps project fields onto vault variables, and how permission presets resolve owners
 * and levels. It also checks how roles are chosen, how outputs are judged current, missing or
 * stale, and how the BOM scan reads columns. Most tests build a small vault by hand. The
 * output-state and BOM tests reuse ProjectHubJobTests.Setup, and the BOM test changes its columns
 * through Setup's callback. Warnings are compared as localized strings from L, so both their
 * wording and their order are part of what is tested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EPDM.Interop.epdm;
using Sofa.Core.Localization;
using Sofa.Pdm;
using Sofa.ProjectHub;
using Xunit;

namespace LorriTix.Tests
{
    /// <summary>The rules ProjectHub's jobs rest on: naming, the card, permission presets, roles, output states and the BOM scan.</summary>
    public class ProjectHubRuleTests
    {
        [Fact]
        public void Naming_renders_folder_names_codes_and_paths()
        {
            var p = new PhProject { Code = "P-7", Name = "A/B pump" };
            // The slash in the name becomes an underscore in the folder name. A template whose
            // only field is empty renders null.
            Assert.Equal("P-7 A_B pump", PhNaming.FolderName("{Code} {Name}", p));
            Assert.Null(PhNaming.FolderName("{Customer}", p));
            // Existing codes match without regard to case, so p-001 counts. The gap at 3 is used
            // before anything after 4.
            Assert.Equal("P-003", PhNaming.Next("P-{N:3}", p, new[] { "p-001", "P-002", "P-004" }));
            // A template with no number field returns itself even when that code already exists.
            Assert.Equal("FIX", PhNaming.Next("FIX", p, new[] { "FIX" }));
            // Leading and trailing slashes are dropped and the inner one becomes a backslash.
            Assert.Equal("Docs\\P-7", PhNaming.RelativePath("/Docs/{Code}/", p, null));
            // Subfolder templates that render empty are left out.
            Assert.Equal(new[] { "CAD" }, PhNaming.SubFolders(new[] { "CAD", "{Customer}" }, p));
            Assert.Equal("PDF: x v3", PhNaming.Render("{Format}: {Source} v{Version}", p,
                new Dictionary<string, string> { ["Format"] = "PDF", ["Source"] = "x", ["Version"] = "3" }));
        }

        [Fact]
        public void Card_write_warns_for_unknown_and_off_card_variables_and_reads_back()
        {
            var v = TestVault.Open();
            v.AddVariable("Number");
            v.AddVariable("Client");
            v.AddVariable("Due");
            // Only Number and Due are on the card. Client exists as a variable but is off the
            // card, and No Such is not a variable at all.
            v.SetCard("", "Number", "Due");
            var s = PhSettings.Normalize(new PhSettings
            {
                CardFields =
                {
                    new PhCardField { Key = "Code", Variable = "Number" },
                    new PhCardField { Key = "Customer", Variable = "Client" },
                    new PhCardField { Key = "Name", Variable = "No Such" },
                    new PhCardField { Key = "DueDate", Variable = "Due", Kind = "Date" },
                }
            });
            var folder = PdmFolders.EnsurePath(v.RootFolder, "P1", 0);
            var p = new PhProject { FolderId = folder.ID, Code = "X1", Customer = "ACME", Name = "n" };
            p.Set("DueDate", "2026-05-04");

            // The missing variable's warning comes before the off-card one, and Write still writes
            // the fields it can.
            Assert.Equal(new[] { L.F("PH.Warn.VarMissing", "No Such"), L.F("PH.Warn.VarNotOnCard", "Client") }, PhCard.Write(v, s, p));
            var back = PhCard.Read(v, s, folder);
            // Customer reads back empty because Client is not on the card. The date field comes
            // back in the same text form it was set in.
            Assert.Equal(("X1", "", "2026-05-04"), (back.Code, back.Customer, back.Get("DueDate")));
            Assert.Equal(new[] { "No Such" }, PhCard.MissingVariables(v, s));
        }

        [Fact]
        public void Permission_presets_resolve_owners_merge_levels_and_report_problems()
        {
            var v = TestVault.Open();
            v.AddUser("alice", "", EdmSysRightFlags.EdmSysRight_None, "Alice Smith");
            var folder = PdmFolders.EnsurePath(v.RootFolder, "P1", 0);
            // The manager is given by full name, yet it resolves to the same user as the
            // login-name rules.
            var p = new PhProject { FolderId = folder.ID, FolderPath = folder.LocalPath, Manager = "Alice Smith" };
            var preset = new PhPermissionPreset
            {
                Rules =
                {
                    new PhPermissionRule { Owner = "{Manager}", Level = "View" },
                    new PhPermissionRule { Owner = "alice", Level = "Work" },
                    new PhPermissionRule { Owner = "{Creator}", Level = "Admin" },
                    new PhPermissionRule { Owner = "nobody", Level = "View" },
                    new PhPermissionRule { Owner = "alice", Level = "Boss" },
                    new PhPermissionRule { Owner = "alice", Subfolder = "Missing", Level = "View" },
                }
            };

            // The unknown owner, the unknown level and the missing subfolder each give one
            // warning, in rule order. The {Creator} rule adds none for a project that has no
            // creator set.
            Assert.Equal(new[]
            {
                L.F("PH.Warn.OwnerMissing", "nobody"), L.F("PH.Warn.LevelUnknown", "Boss"),
                L.F("PH.Warn.FolderMissing", Path.Combine(folder.LocalPath, "Missing"))
            }, PhPermissions.Apply(v, p, preset));
            // The {Manager} View rule and the login-name Work rule merge into one entry on the
            // folder that holds both rights.
            Assert.Equal(PhPermissions.ViewRights | PhPermissions.WorkRights,
                ProjectHubJobTests.Rights(v, ProjectHubJobTests.UserId(v, "alice"), folder));
        }

        [Fact]
        public void Roles_come_from_vault_admin_user_group_then_default()
        {
            var s = PhSettings.Normalize(new PhSettings
            {
                DefaultRole = "Viewer",
                Roles =
                {
                    new PhRoleAssignment { Owner = "bob", Role = "Designer" },
                    new PhRoleAssignment { Owner = "Leads", IsGroup = true, Role = "ProjectManager" },
                    new PhRoleAssignment { Owner = "Staff", IsGroup = true, Role = "Designer" },
                }
            });
            Func<PhAccess, (string, string, bool, bool, bool)> shape = a => (a.RoleText, a.SourceText, a.CanGenerate, a.CanManage, a.IsAdmin);
            // A vault admin is Admin whatever the assignments say, as long as VaultAdminsAreAdmins
            // is on.
            Assert.Equal((L.T("PH.Role.Admin"), L.F("PH.Access.Source.VaultAdmin", "root"), true, true, true), shape(PhRoles.Resolve(s, "root", true, null)));
            // The user assignment matches an upper-case login and beats the group role that the
            // same user also holds.
            Assert.Equal((L.T("PH.Role.Designer"), L.F("PH.Access.Source.User", "BOB"), true, false, false), shape(PhRoles.Resolve(s, "BOB", false, new[] { "Leads" })));
            // With several matching groups the order of the Roles list decides, and group names
            // match without regard to case. Leads comes before Staff there, so ProjectManager wins
            // even though staff is listed first for the user.
            Assert.Equal((L.T("PH.Role.ProjectManager"), L.F("PH.Access.Source.Group", "Leads"), true, true, false), shape(PhRoles.Resolve(s, "carol", false, new[] { "staff", "leads" })));
            // When nothing matches, DefaultRole applies; Viewer can neither generate nor manage.
            Assert.Equal((L.T("PH.Role.Viewer"), L.F("PH.Access.Source.Default", "dave"), false, false, false), shape(PhRoles.Resolve(s, "dave", false, null)));
            s.VaultAdminsAreAdmins = false;
            s.DefaultRole = "None";
            // With admin mapping off and the default set to None, a vault admin with no assignment
            // cannot even view.
            Assert.False(PhRoles.Resolve(s, "root", true, null).CanView);

            // On the vault: the logged-in user's groups decide.
            var v = TestVault.Open();
            v.AddUser("carol");
            v.AddGroup("Leads", "carol");
            var carol = new EdmVault5();
            // A second vault object is logged in as the new user, so ResolveAccess reads that
            // user's groups.
            carol.Login("carol", "", v.Name);
            Assert.Equal(L.F("PH.Access.Source.Group", "Leads"), PhVault.ResolveAccess(carol, s).SourceText);
        }

        [Fact]
        public void Output_states_follow_the_output_file_and_its_link_to_the_source()
        {
            var (v, ctx, pc, root) = ProjectHubJobTests.Setup();
            var p = new PhProject { Code = "P-1", Name = "Scan" };
            PhProjects.Create(pc, root, p, null);
            var project = PdmVault.Folder(v, p.FolderId);
            var cad = PdmFolders.SubFolder(project, "CAD");
            var asm = ProjectHubJobTests.CheckedIn(v, cad, "a.sldasm");
            var drw = TestVault.AddFile(v, cad, "a.slddrw");
            v.AddReference(drw.ID, asm.ID);
            drw.UnlockFile(0, "first", 0, null);
            p.MainAssemblyPath = asm.GetLocalPath(cad.ID);
            // Each call rescans from scratch, so the state reflects the vault at that moment;
            // index 1 is the drawing under the root assembly.
            Func<PhOutputInfo> pdf = () => PhBomNode.Flatten(new PhBomScanner(v, pc.Settings, p, null, null, true).Build())[1].GetOutput("PDF");

            Assert.Equal(PhOutputState.Missing, pdf().State);
            // Even while missing, the path points where the output would go: Outputs\PDF under the
            // project folder, named after the drawing.
            Assert.EndsWith(Path.Combine("P-1 Scan", "Outputs", "PDF", "a.pdf"), pdf().Path);

            var outFolder = PdmFolders.EnsurePath(project, "Outputs\\PDF", 0);
            var output = ProjectHubJobTests.CheckedIn(v, outFolder, "a.pdf");
            // Matched by name alone, a checked-in output in the right folder counts as current but
            // not linked.
            Assert.Equal((PhOutputState.Current, false), (pdf().State, pdf().Linked));
            // Under ReferenceOnly the same file is missing until the output references the
            // drawing; AddReference2 adds that reference.
            pc.Settings.OutputMatch = "ReferenceOnly";
            Assert.Equal(PhOutputState.Missing, pdf().State);
            ((IEdmEnumeratorCustomReference6)output).AddReference2(drw.ID, cad.ID, 1);
            Assert.Equal((PhOutputState.Current, true), (pdf().State, pdf().Linked));

            // Moving the drawing's write time past the tolerance plus 30 seconds makes the source
            // newer than the output. The output turns stale and counts as a problem.
            File.SetLastWriteTime(drw.GetLocalPath(cad.ID), DateTime.Now.AddSeconds(pc.Settings.StaleToleranceSeconds + 30));
            Assert.Equal(PhOutputState.Stale, pdf().State);
            Assert.True(PhOutputRules.IsProblem(PhBomNode.Flatten(new PhBomScanner(v, pc.Settings, p, null, null, true).Build())[1]));
        }

        [Fact]
        public void Bom_scan_reads_columns_with_fallbacks_and_marks_files_outside_the_project()
        {
            // The callback replaces the BOM columns with Description alone.
            var (v, ctx, pc, root) = ProjectHubJobTests.Setup(s => s.BomColumns = new List<PhBomColumn> { new PhBomColumn { Variable = "Description" } });
            var p = new PhProject { Code = "P-1", Name = "Bom" };
            PhProjects.Create(pc, root, p, null);
            var cad = PdmFolders.SubFolder(PdmVault.Folder(v, p.FolderId), "CAD");
            var library = PdmFolders.EnsurePath(v.RootFolder, "Library", 0);
            var asm = TestVault.AddFile(v, cad, "top.sldasm");
            var bolt = TestVault.AddFile(v, library, "bolt.sldprt");
            object d1 = "Top level", d2 = "M8 bolt";
            var e = asm.GetEnumeratorVariable("");
            e.SetVar("Description", "", ref d1, false);
            ((IEdmEnumeratorVariable8)e).CloseFile(true);
            e = bolt.GetEnumeratorVariable("");
            // The bolt's description is written under the "@" configuration name rather than the
            // one used for the assembly, so reading it back relies on the scanner's fallback.
            e.SetVar("Description", "@", ref d2, false);
            ((IEdmEnumeratorVariable8)e).CloseFile(true);
            v.AddReference(asm.ID, bolt.ID);
            asm.UnlockFile(0, "c", 0, null);
            bolt.UnlockFile(0, "c", 0, null);
            p.MainAssemblyPath = asm.GetLocalPath(cad.ID);

            // The bolt lives in Library, outside the project folder, so the scan marks it
            // InProject false while still reading its value.
            var nodes = PhBomNode.Flatten(new PhBomScanner(v, pc.Settings, p, null, null, false).Build());
            Assert.Equal(new[] { ("top.sldasm", true, "Top level", PhFileKind.Assembly), ("bolt.sldprt", false, "M8 bolt", PhFileKind.Part) },
                nodes.Select(n => (n.Name, n.InProject, n.Value("Description"), n.Kind)));
            Assert.Empty(nodes[0].Outputs);
        }
    }
}
