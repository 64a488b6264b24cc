/*
 * Drives SerialForge's handlers the way PdmHost would call them. Setup saves the example settings
 * into the vault and registers the module, and each test then sends hook or menu contexts built by
 * Ctx and Sel. The tests cover numbering on add and on state change, and planning and renaming
 * from the menu, where preview and real plans must agree. They also cover creating numbered
 * folders from a template, seeding counters from names already in the vault, and allocation from
 * the dictionary counter store under concurrency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EPDM.Interop.epdm;
using LorriTix.Host;
using LorriTix.Modules.SerialForge;
using Sofa.Core.Localization;
using Sofa.Pdm;
using Xunit;

namespace LorriTix.Tests
{
    /// <summary>
    /// SerialForge's jobs on a stand-in vault, started as PdmHost starts them once its licence gate has
    /// passed (every run here is unlicensed, so the gate itself is not passed): Register, then the handlers
    /// the module registered. Windows cannot run here; the logic beneath them is called as they call it.
    /// </summary>
    public class SerialForgeJobTests
    {
        private static (EdmVault5 V, SerialForgeModule M) Setup(Action<SfSettings> edit = null)
        {
            var v = TestVault.Open();
            // The example settings hold the rules, schemes and templates the tests look up by Id
            // (part, project, new-product). The edit callback changes them before they are saved.
            var s = SfDefaults.Example(false);
            edit?.Invoke(s);
            SfDefaults.Save(new VaultSettingsBackend(v), s);
            SfCommands.Invalidate();
            return (v, ModuleHost.Registered<SerialForgeModule>(v));
        }

        private static PdmContext Ctx(IEdmVault5 v, EdmCmdType type, params EdmCmdData[] data) =>
            ModuleHost.Ctx(v, new EdmCmd { meCmdType = type, mbSilentMode = 1, mlCurrentFolderID = 1 }, data);

        /// <summary>
        /// This fills a selection row: local path in StrData1, target state (for PreState) in
        /// StrData2, file ID in ID1 and folder ID in ID2.
        /// </summary>
        private static EdmCmdData Sel(IEdmFile5 f, IEdmFolder5 folder, string state = null) =>
            new EdmCmdData { mbsStrData1 = f.GetLocalPath(folder.ID), mbsStrData2 = state, mlObjectID1 = f.ID, mlObjectID2 = folder.ID };

        /// <summary>
        /// The file is fetched again by ID so that its name reflects any rename done after the
        /// original object was obtained.
        /// </summary>
        private static string NameOf(IEdmVault5 v, IEdmFile5 f) => ((IEdmFile5)v.GetObject(EdmObjectType.EdmObject_File, f.ID)).Name;

        [Fact]
        public void PostAdd_NamesFilesUnderAPatternWithTheNextNumberAndLeavesOthersAlone()
        {
            // The part rule also writes its number into the Number variable, which is read back at
            // the end.
            var (v, m) = Setup(s => s.Rules.First(r => r.Id == "part").Variables.Add(new SfVarAssign { Variable = "Number", Template = "{Number}" }));
            Assert.Contains(EdmCmdType.EdmCmd_PostAdd, m.Hooks);
            // Only files under the PRJ-001\PRJ-001.001 folder get numbers; Misc matches no
            // pattern.
            var prod = v.RootFolder.EnsurePath("PRJ-001\\PRJ-001.001", 0);
            var misc = v.RootFolder.EnsurePath("Misc", 0);
            var a = TestVault.AddFile(v, prod, "a.sldprt");
            var b = TestVault.AddFile(v, prod, "b.sldprt");
            var c = TestVault.AddFile(v, misc, "c.sldprt");

            foreach (var (f, folder) in new[] { (a, prod), (b, prod), (c, misc) })
                m.OnHook(Ctx(v, EdmCmdType.EdmCmd_PostAdd, Sel(f, folder)));

            // Numbers follow the folder in the order the hooks ran: a gets 001 and b gets 002. b's
            // Number variable holds the plain 2, not the padded form.
            Assert.Equal("PRJ-001.001.001.sldprt", NameOf(v, a));
            Assert.Equal("PRJ-001.001.002.sldprt", NameOf(v, b));
            Assert.Equal("c.sldprt", NameOf(v, c));
            Assert.Equal("2", PdmVars.ReadFile(PdmVault.File(v, b.ID), "Number"));
        }

        [Fact]
        public void PreState_RenamesOnTheTriggerStateAndCancelsWhenNamingFails()
        {
            var (v, m) = Setup(s =>
            {
                // PostAdd is switched off, so only the state trigger names files.
                s.Triggers.PostAdd.Enabled = false;
                s.Triggers.StateTriggers.Add(new SfStateTrigger { TargetStates = { "Approved" }, RuleIds = { "part" }, CancelOnFailure = true });
            });
            Assert.Contains(EdmCmdType.EdmCmd_PreState, m.Hooks);
            var prod = v.RootFolder.EnsurePath("PRJ-001\\PRJ-001.001", 0);
            var a = TestVault.AddFile(v, prod, "a.sldprt");
            a.UnlockFile(0, "in", 0, null);

            // A change to any state other than Approved leaves the name alone.
            var other = Ctx(v, EdmCmdType.EdmCmd_PreState, Sel(a, prod, "Work in Progress"));
            m.OnHook(other);
            Assert.Equal("a.sldprt", NameOf(v, a));
            var ok = Ctx(v, EdmCmdType.EdmCmd_PreState, Sel(a, prod, "Approved"));
            m.OnHook(ok);
            Assert.Equal("PRJ-001.001.001.sldprt", NameOf(v, a));
            Assert.False(ok.Cancel);

            // Checked out on another computer: the rename fails, the number goes back, the change is cancelled.
            v.ComputerName = "OTHER-PC";
            var b = TestVault.AddFile(v, prod, "b.sldprt");
            v.ComputerName = Environment.MachineName;
            // The state "approved" still matches Approved. CancelOnFailure cancels the change and
            // number 2 is released, so IsUsed reports it free.
            var failing = Ctx(v, EdmCmdType.EdmCmd_PreState, Sel(b, prod, "approved"));
            m.OnHook(failing);
            Assert.True(failing.Cancel);
            Assert.Equal("b.sldprt", NameOf(v, b));
            Assert.False(new SfDictCounterStore(new SfPdmDictionary(v, null)).IsUsed("part", "PRJ-001.001", 2));
        }

        [Fact]
        public void NameFilesAndPreview_PlanWithoutTakingNumbersThenRenameTheModelWithItsDrawing()
        {
            var (v, m) = Setup(s => s.Triggers.PostAdd.Enabled = false);
            // Menu texts come from the module's neutral table.
            Assert.Equal(new[] { "Name files:NameFiles", "Naming preview:Preview" }, m.Menus.Where(x => x.Id <= 2).Select(x => L.T(x.TextKey) + ":" + x.Execute.Method.Name));
            var prod = v.RootFolder.EnsurePath("PRJ-001\\PRJ-001.001", 0);
            var part = TestVault.AddFile(v, prod, "bracket.sldprt");
            var dwg = TestVault.AddFile(v, prod, "bracket.slddrw");
            var sheet = TestVault.AddFile(v, prod, "sheet.slddrw");
            v.AddReference(dwg.ID, part.ID);
            v.AddReference(sheet.ID, part.ID);
            // The menu context selects only the part; its drawings come in through their
            // references.
            var ctx = Ctx(v, EdmCmdType.EdmCmd_Menu, Sel(part, prod));
            var s = SfCommands.Settings(ctx, true);
            var (file, folder) = SfPdm.Files(v, ctx.Data).Single();

            // The preview engine must propose the same name as the real one without using up the
            // number, since the real plan still gets 001.
            var preview = SfPdm.CreateEngine(s, v, 0, true).Plan(new SfPdmFile(v, file, folder));
            var engine = SfPdm.CreateEngine(s, v, 0, false);
            var plan = engine.Plan(new SfPdmFile(v, file, folder));
            Assert.Equal("PRJ-001.001.001.sldprt", preview.NewName);
            Assert.Equal(preview.NewName, plan.NewName);

            var errors = new List<string>();
            Action<string, string> none = (n, t) => { }, fail = (n, t) => errors.Add(n + ": " + t);
            // ProcessPlan renames bracket.slddrw with the part, while sheet.slddrw, which also
            // references the part, keeps its name. The three failure callbacks collect messages,
            // and none are expected.
            Assert.True(SfCommands.ProcessPlan(plan, new SfExecutor(v, s.Options, 0), engine, none, fail, fail, fail));
            Assert.Empty(errors);
            Assert.Equal("PRJ-001.001.001.sldprt", NameOf(v, part));
            Assert.Equal("PRJ-001.001.001.slddrw", NameOf(v, dwg));
            Assert.Equal("sheet.slddrw", NameOf(v, sheet));
        }

        [Fact]
        public void TemplateMenu_PlansAndCreatesTheNumberedFolderWithSubfoldersAndCardUnderTheSelectedFolder()
        {
            var (v, m) = Setup(s => s.FolderTemplates.Single(x => x.Id == "new-product")
                .FolderVariables.Add(new SfVarAssign { Variable = "Product", Template = "{Product}" }));
            // The New Product template is offered as menu 21.
            Assert.Equal(21, m.Menus.Single(x => x.TextKey == "New Product").Id);
            // Product must exist as a variable before the folder card can be written with it.
            v.AddVariable("Product");
            var prj = v.RootFolder.EnsurePath("PRJ-001", 0);
            // PRJ-001.001 already exists, so the next child of PRJ-001 gets .002.
            prj.EnsurePath("PRJ-001.001", 0);
            // A folder selected in the file list: its name in StrData1, ID1 = 0, its ID in ID2.
            var ctx = Ctx(v, EdmCmdType.EdmCmd_Menu, new EdmCmdData { mbsStrData1 = "PRJ-001", mlObjectID2 = prj.ID });

            // NewFolder beneath its form and confirmation (WPF): preview, then the real plan, then the folder.
            var s = SfCommands.Settings(ctx, true);
            var t = s.FolderTemplates.Single(x => x.Id == "new-product");
            // The target is PRJ-001 from the selection, not the context's current folder 1.
            var target = SfPdm.TargetFolder(v, ctx.Data, ctx.CurrentFolderId);
            var tf = new SfPdmFolder(v, target, null);
            Assert.True(SfNamingEngine.ParentAllowed(t, tf));
            var preview = SfPdm.CreateEngine(s, v, 0, true).PlanFolder(t, tf, null);
            var plan = SfPdm.CreateEngine(s, v, 0, false).PlanFolder(t, tf, null);
            Assert.Equal("PRJ-001.002", preview.Name);
            Assert.Equal(preview.Name, plan.Name);
            // CreateFolder returns its problem messages, none expected here, and passes the
            // created folder out through made.
            Assert.Empty(SfCommands.CreateFolder(v, target, plan, 0, out var made));

            Assert.Equal(made.ID, prj.GetSubFolder("PRJ-001.002").ID);
            // The names are sorted before comparing, so creation order does not matter.
            Assert.Equal(new[] { "CAD", "Drawings", "PDF" }, PdmFolders.SubFolders(made).Select(f => f.Name).OrderBy(x => x));
            Assert.Equal("PRJ-001.002", PdmVars.ReadFolder(made, "Product"));
        }

        [Fact]
        public void Seed_ReadsExistingNamesAndContinuesTheCountersFromThem()
        {
            var (v, m) = Setup();
            // Menu 7 is admin-only.
            Assert.Contains(m.Menus, x => x.Id == 7 && x.AdminOnly);
            v.RootFolder.EnsurePath("PRJ-001", 0);
            var prod = v.RootFolder.EnsurePath("PRJ-003\\PRJ-003.004", 0);
            // An existing part name numbered 007 sits under PRJ-003.004, and readme.txt matches no
            // pattern.
            TestVault.AddFile(v, prod, "PRJ-003.004.007.sldprt");
            TestVault.AddFile(v, v.RootFolder, "readme.txt");
            var ctx = Ctx(v, EdmCmdType.EdmCmd_Menu);
            var s = SfCommands.Settings(ctx, true);
            var svc = new SfAdminServices(ctx);

            // Scan returns every file it finds, patterned or not; readme.txt comes back with its
            // path relative to the root.
            var found = svc.Scan(s, v.RootFolderPath, true, true, true, null);
            Assert.Contains(found, x => x.Path == "readme.txt");
            var store = svc.CreateStore(s);
            // The project scheme seeds 2 numbers (PRJ-001 and PRJ-003) and the part scheme seeds 1
            // (the 007 part).
            foreach (var (id, count) in new[] { ("project", 2), ("part", 1) })
            {
                var scheme = s.Schemes.Single(x => x.Id == id);
                Assert.Equal(count, SfSeeder.Apply(store, scheme, SfSeeder.Parse(scheme, null, found, s.FolderPatterns), svc.User));
            }

            var engine = SfPdm.CreateEngine(s, v, 0, false);
            // The project counter fills the gap at 002, while the part counter continues from 007
            // to 008.
            Assert.Equal("PRJ-002", engine.PlanFolder(s.FolderTemplates[0], new SfPdmFolder(v, v.RootFolder), null).Name);
            var x1 = TestVault.AddFile(v, prod, "x.sldprt");
            Assert.Equal("PRJ-003.004.008.sldprt", engine.Plan(new SfPdmFile(v, x1, prod)).NewName);
        }

        [Fact]
        public void DictionaryStore_AllocatesOnceAcrossClientsInBothModesReleasesAndRegisters()
        {
            var v = TestVault.Open();
            // A second client is logged into the same vault. Both stores use the SF.T dictionary,
            // so allocations from either client must not collide.
            var v2 = new EdmVault5();
            v2.LoginAuto(v.Name, 0);
            var stores = new[] { new SfDictCounterStore(new SfPdmDictionary(v, "SF.T")), new SfDictCounterStore(new SfPdmDictionary(v2, "SF.T")) };
            SfAllocRequest R(string c, SfAllocMode mode) => new SfAllocRequest { Counter = c, Scope = "s", Mode = mode, Start = 1, Step = 1 };

            var got = new long[20];
            // Twenty parallel allocations alternate between the two clients; sorted, they must be
            // exactly 1 to 20 with no number given twice.
            Parallel.For(0, 20, i => got[i] = stores[i % 2].Allocate(R("free", SfAllocMode.FirstFree)).Number);
            Assert.Equal(Enumerable.Range(1, 20).Select(n => (long)n), got.OrderBy(n => n));

            var a = stores[0];
            // FirstFree reuses a released number: 5 goes to the other client, and the next
            // allocation after it gets 21.
            a.Release("free", "s", 5);
            Assert.Equal(5, stores[1].Allocate(R("free", SfAllocMode.FirstFree)).Number);
            Assert.Equal(21, a.Allocate(R("free", SfAllocMode.FirstFree)).Number);

            // MaxPlusOne ignores gaps, so releasing 1 does not bring it back.
            Assert.Equal(1, a.Allocate(R("max", SfAllocMode.MaxPlusOne)).Number);
            Assert.Equal(2, a.Allocate(R("max", SfAllocMode.MaxPlusOne)).Number);
            a.Release("max", "s", 1);
            // Register records 40 once and refuses the duplicate, and the next MaxPlusOne
            // allocation is 41.
            Assert.True(a.Register("max", "s", 40, "seed", "me"));
            Assert.False(a.Register("max", "s", 40, "seed", "me"));
            Assert.Equal(41, a.Allocate(R("max", SfAllocMode.MaxPlusOne)).Number);
            // List reports each counter with its highest number.
            Assert.Equal(new[] { "free/21", "max/41" }, a.List().Select(x => x.Counter + "/" + x.Max));
        }
    }
}
