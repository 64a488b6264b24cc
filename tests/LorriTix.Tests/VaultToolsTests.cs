/*
 * Drives VaultTools jobs against a TestVault and checks their results and written workbooks.
 * Registered mirrors host registration and checks the menu ids. Saved persists settings through
 * SettingsStore and reloads them through VaultToolsModule.Load, so each job sees the values the
 * module itself would read. Card creates checked-in files with card values, and LockedByBob checks
 * a file out under a second user's own session. Sheet reads raw worksheet XML from the produced
 * .xlsx files so report columns can be checked cell by cell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;
using EPDM.Interop.epdm;
using LorriTix.Host;
using LorriTix.Modules.VaultTools;
using Sofa.Core.Settings;
using Sofa.Core.UI;
using Sofa.Pdm;
using Xunit;

namespace LorriTix.Tests
{
    /// <summary>
    /// VaultTools jobs on a stand-in vault, behind the licence gate: the module is registered as PdmHost does, and the
    /// logic each menu runs after its dialogs is called with the context PdmHost would build.
    /// </summary>
    public class VaultToolsTests
    {
        /// <summary>
        /// The SpreadsheetML main namespace. Sheet uses it to find row and c elements, and the
        /// hand-built workbook test substitutes it for its NS placeholder.
        /// </summary>
        private const string M = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        /// <summary>
        /// Wraps the command type and selection rows into the PdmContext that hook and menu
        /// handlers receive.
        /// </summary>
        private static PdmContext Ctx(EdmVault5 v, EdmCmdType type, params EdmCmdData[] data) => ModuleHost.Ctx(v, new EdmCmd { meCmdType = type }, data);

        /// <summary>Registers the module as PdmHost does; unlicensed here, the gate refuses its menus.</summary>
        private static VaultToolsModule Registered(EdmVault5 v)
        {
            var m = ModuleHost.Registered<VaultToolsModule>(v);
            // The exact list of menu ids the module exposes after registration.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 9 }, m.Menus.Select(x => x.Id));
            return m;
        }

        private static VtSettings Saved(PdmContext ctx, VtSettings s)
        {
            // Going through Load rather than using s directly makes the job read settings as
            // stored.
            SettingsStore.Save(ctx.Settings, "VaultTools", s);
            return VaultToolsModule.Load(ctx);
        }

        /// <summary>A checked-in file (version 1) with card values; "Var|Cfg" names a configuration, else file level.</summary>
        private static IEdmFile5 Card(EdmVault5 v, IEdmFolder5 folder, string name, params string[] nameValue) =>
            ModuleHost.CheckIn(TestVault.AddFile(v, folder, name), nameValue);

        /// <summary>
        /// A selection row carries the file in mlObjectID1 and its folder in mlObjectID3. A
        /// folder-only row uses mlObjectID2 instead.
        /// </summary>
        private static EdmCmdData Sel(IEdmFile5 f, IEdmFolder5 folder) => new EdmCmdData { mlObjectID1 = f.ID, mlObjectID3 = folder.ID };

        /// <summary>
        /// Every call gives a new unique path, so tests never share an output file.
        /// </summary>
        private static string Temp() => Path.Combine(Path.GetTempPath(), "vt-" + Guid.NewGuid().ToString("N") + ".xlsx");

        /// <summary>The cell texts of sheet <paramref name="n"/> (1-based), row by row.</summary>
        private static List<string[]> Sheet(string xlsx, int n)
        {
            // c.Value joins all text under a cell, so inline text reads directly but a
            // shared-string cell would yield its index. Cells missing from a row are not padded,
            // so column positions only hold for rows written without gaps.
            using (var p = Package.Open(xlsx, FileMode.Open, FileAccess.Read))
            using (var s = p.GetPart(new Uri("/xl/worksheets/sheet" + n + ".xml", UriKind.Relative)).GetStream())
                return XDocument.Load(s).Descendants(XName.Get("row", M)).Select(r => r.Elements(XName.Get("c", M)).Select(c => c.Value).ToArray()).ToList();
        }

        /// <summary>
        /// Adds a second user, logs in as that user in a separate EdmVault5 and checks the file out
        /// there. The caller's object for f is returned unchanged and needs Refresh to see the
        /// lock.
        /// </summary>
        private static IEdmFile5 LockedByBob(EdmVault5 v, IEdmFile5 f, IEdmFolder5 folder)
        {
            v.AddUser("bob", "pw", EdmSysRightFlags.EdmSysRight_None, "Bob Builder", "bob@example.com");
            var bv = new EdmVault5();
            bv.Login("bob", "pw", v.Name);
            ((IEdmFile5)bv.GetObject(EdmObjectType.EdmObject_File, f.ID)).LockFile(folder.ID, 0);
            return f;
        }

        [Fact]
        public void BulkExportThenImportWritesOnlyTheChangedValue()
        {
            var v = TestVault.Open();
            Registered(v);
            IEdmFolder5 folder = v.RootFolder.AddFolder(0, "Parts", null);
            IEdmFile5 a = Card(v, folder, "a.sldprt", "Description", "Bolt", "Number", "1");
            IEdmFile5 b = Card(v, folder, "b.sldprt", "Description", "Nut", "Number", "2", "Number|Default", "2-D");
            Card(v, folder, "c.pdf", "Description", "skipped by extension");
            // Files a and b are selected, plus a folder row. c.pdf is in that folder but is
            // dropped by the "sldprt" extension filter.
            var ctx = Ctx(v, EdmCmdType.EdmCmd_Menu, Sel(a, folder), Sel(b, folder), new EdmCmdData { mlObjectID2 = folder.ID });
            VtSettings s = Saved(ctx, new VtSettings { Bulk = { Variables = { "Description", "Number" }, ConfigMode = "Both", Extensions = "sldprt", Comment = "bulk" } });

            string xlsx = Temp();
            VtBulkUpdate.Write(VtBulkUpdate.Files(v, ctx.Data, s.Bulk), s.Bulk, xlsx, new JobContext());
            List<List<string>> rows = VtBulkSheet.Read(xlsx);
            // The first two columns are path and configuration, followed by one column per
            // variable.
            Assert.Equal(new[] { "Description", "Number" }, rows[0].Skip(2));
            // "@" marks the file-level row. With ConfigMode "Both", b also gets a Default row
            // holding only its configuration value 2-D.
            Assert.Equal(new[] { "@,Bolt,1", "@,Nut,2", "Default,,2-D" }, rows.Skip(1).Select(r => string.Join(",", r.Skip(1))));
            Assert.Equal(b.GetLocalPath(folder.ID), rows[3][0]);

            // Row 3 is b's Default row, and column 3 is Number.
            rows[3][3] = "2-E";
            VtBulkSheet.Write(xlsx, rows[0].Skip(2).ToList(), rows.Skip(1).Select(r => r.Cast<object>().ToArray()).ToList());
            var j = new JobContext();
            VtBulkUpdate.Apply(v, xlsx, s.Bulk, 0, j);

            // Apply reports one result per file: a is unchanged and skipped, b is written.
            Assert.Equal(new[] { ResultStatus.Skipped, ResultStatus.Ok }, j.Results.Select(r => r.Status).ToArray());
            a.Refresh();
            b.Refresh();
            Assert.Equal("2-E", PdmVars.ReadFile(b, "Number", "Default"));
            // Only the configuration value changed; the file-level Number stays 2. b ends checked
            // in at version 2, and a is never touched.
            Assert.Equal("2", PdmVars.ReadFile(b, "Number"));
            Assert.False(b.IsLocked);
            Assert.Equal(2, b.CurrentVersion);
            Assert.Equal(1, a.CurrentVersion);
        }

        [Fact]
        public void BulkImportLeavesFilesLockedByOthersAndUnknownPathsUnwritten()
        {
            var v = TestVault.Open();
            IEdmFolder5 folder = v.RootFolder.AddFolder(0, "Parts", null);
            // File a is checked out by the second user, so the importing session may not write it.
            IEdmFile5 a = LockedByBob(v, Card(v, folder, "a.sldprt", "Description", "Bolt"), folder);
            string xlsx = Temp();
            VtBulkSheet.Write(xlsx, new List<string> { "Description" }, new List<object[]>
            {
                new object[] { a.GetLocalPath(folder.ID), "", "Changed" },
                new object[] { Path.Combine(folder.LocalPath, "gone.sldprt"), "@", "x" }
            });
            var j = new JobContext();
            VtBulkUpdate.Apply(v, xlsx, new VtBulkSettings(), 0, j);

            // The locked file and the path not in the vault each give an error. The lock message
            // starts with the owning user's name and "@".
            Assert.Equal(2, j.Count(ResultStatus.Error));
            Assert.StartsWith("Checked out by bob@", j.Results[0].Message);
            a.Refresh();
            Assert.Equal("Bolt", PdmVars.ReadFile(a, "Description"));
            // The value and version are unchanged, so nothing was checked in.
            Assert.Equal(1, a.CurrentVersion);
        }

        [Fact]
        public void BulkSheetSavedByExcelIsReadWithSharedStringsAndSkippedCells()
        {
            string xlsx = Temp();
            using (var p = Package.Open(xlsx, FileMode.Create))
            {
                // Writes one package part, replacing " NS" with the default namespace declaration
                // so the XML literals stay short.
                Func<string, string, string, PackagePart> part = (uri, type, xml) =>
                {
                    var pp = p.CreatePart(new Uri(uri, UriKind.Relative), "application/vnd.openxmlformats-officedocument.spreadsheetml." + type);
                    using (var w = new StreamWriter(pp.GetStream())) w.Write(xml.Replace(" NS", " xmlns='" + M + "'"));
                    return pp;
                };
                const string r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                // The sheet is reached through relationship rId9 to "data.xml" rather than the
                // usual sheet1.xml name, so the reader has to follow the workbook's relationships.
                part("/xl/workbook.xml", "sheet.main+xml", "<workbook NS xmlns:r='" + r + "'><sheets><sheet name='Bulk' r:id='rId9'/></sheets></workbook>")
                    .CreateRelationship(new Uri("data.xml", UriKind.Relative), TargetMode.Internal, r + "/worksheet", "rId9");
                // The last shared string is split into two rich-text runs, which the reader must
                // join into "Hex bolt".
                part("/xl/sharedStrings.xml", "sharedStrings+xml", "<sst NS><si><t>Path</t></si><si><t>Config</t></si><si><t>Description</t></si>"
                    + "<si><t>Number</t></si><si><t>C:\\V\\a.sldprt</t></si><si><r><t>Hex </t></r><r><t>bolt</t></r></si></sst>");
                part("/xl/data.xml", "worksheet+xml", "<worksheet NS><sheetData>"
                    + "<row><c r='A1' t='s'><v>0</v></c><c r='B1' t='s'><v>1</v></c><c r='C1' t='s'><v>2</v></c><c r='D1' t='s'><v>3</v></c></row>"
                    + "<row><c r='A2' t='s'><v>4</v></c><c r='D2'><v>12</v></c></row>"
                    + "<row><c r='A3' t='s'><v>4</v></c><c r='B3' t='str'><v>Default</v></c><c r='C3' t='s'><v>5</v></c></row></sheetData></worksheet>");
            }

            var cfgs = VtBulkSheet.ReadValues(xlsx)["C:\\V\\a.sldprt"];
            Assert.Equal(new[] { "@", "Default" }, cfgs.Keys);
            // Columns with no cell in a row still appear, with an empty value.
            Assert.Equal(new[] { "Description=", "Number=12" }, cfgs["@"].Select(kv => kv.Key + "=" + kv.Value));
            Assert.Equal(new[] { "Description=Hex bolt", "Number=" }, cfgs["Default"].Select(kv => kv.Key + "=" + kv.Value));
        }

        [Fact]
        public void AdminTransitionMovesFilesThroughTheStoredAdminAccountAndAudits()
        {
            var v = TestVault.Open();
            Registered(v);
            // The stored admin account has user-management rights, which the transition uses
            // instead of the logged-in user's rights.
            v.AddUser("keeper", "s3cret", EdmSysRightFlags.EdmSysRight_EditUserMgr);
            IEdmFolder5 folder = v.RootFolder.AddFolder(0, "Parts", null);
            IEdmFile5 a = Card(v, folder, "a.sldprt");
            IEdmFile5 b = LockedByBob(v, Card(v, folder, "b.sldprt"), folder);
            var ctx = Ctx(v, EdmCmdType.EdmCmd_Menu, Sel(a, folder), Sel(b, folder));
            // The credentials are protected against this vault's name. TryCredentials on a
            // different vault fails because they cannot be unprotected there.
            VtSettings s = Saved(ctx, new VtSettings { Admin = { User = VtCrypto.Protect("keeper", v.Name), Password = VtCrypto.Protect("s3cret", v.Name) } });
            Assert.True(VtAdminTransition.IsAllowed(v, s.Admin));
            Assert.False(VtAdminTransition.TryCredentials(TestVault.Open(), s.Admin, out _, out _));

            Assert.True(VtAdminTransition.TryCredentials(v, s.Admin, out string user, out string password));
            IEdmVault5 av = VtAdminTransition.OpenAdminSession(v.Name, user, password);
            var j = new JobContext();
            // Files are resolved from the selection rows, and both are sent to state "Approved"
            // through the admin session.
            VtAdminTransition.Execute(v, av, user, "Admin", VtPdm.ResolveFiles(v, ctx.Data, true), "Approved", "release", false, s.Admin, 0, j);

            a.Refresh();
            b.Refresh();
            Assert.Equal("Approved", a.CurrentState.Name);
            // b is checked out by another user, so it is skipped and stays in its state while a
            // moves.
            Assert.Equal("Work in Progress", b.CurrentState.Name);
            Assert.Equal(new[] { ResultStatus.Ok, ResultStatus.Skipped }, j.Results.Select(r => r.Status).ToArray());
            // One audit entry is written per file. Sorting by path puts a first, and each entry
            // records the admin account, the from and to states and the result.
            var audit = VtPdm.ReadAudit(v).OrderBy(e => e.Path).ToList();
            Assert.Equal(new[] { a.ID, b.ID }, audit.Select(e => e.FileId));
            Assert.Equal(new[] { "keeper", "Work in Progress", "Approved", "OK" }, new[] { audit[0].AdminAccount, audit[0].FromState, audit[0].ToState, audit[0].Result });
            // The skip result names the lock owner and machine.
            Assert.Equal("Skipped: locked by bob@" + Environment.MachineName, audit[1].Result);
        }

        [Fact]
        public void AdminTransitionIsForAdminsUnlessUsersAreListed()
        {
            var v = TestVault.Open();
            v.AddUser("bob", "pw");
            var admin = new VtAdminSettings();
            // With no users listed, the logged-in Admin of TestVault.Open is allowed. Once
            // AllowedUsers is non-empty, only the listed names qualify.
            Assert.True(VtAdminTransition.IsAllowed(v, admin));
            admin.AllowedUsers.Add("bob");
            Assert.False(VtAdminTransition.IsAllowed(v, admin));
        }

        [Fact]
        public void AuditExportWritesTheEntriesNewestFirst()
        {
            var v = TestVault.Open();
            Registered(v);
            // Entries are written out of time order, and each Path repeats its time so they stay
            // distinct.
            foreach (var t in new[] { "2026-01-02 10:00:00", "2026-03-01 09:00:00", "2026-02-01 08:00:00" })
                VtPdm.Audit(v, true, false, new VtAuditEntry { Time = t, Vault = v.Name, FileId = 7, Path = t, Result = "OK" });
            string xlsx = Temp();
            // ReadAudit(v, 2) keeps only the two newest entries, and the sheet lists them newest
            // first.
            VaultToolsModule.WriteAudit(VtPdm.ReadAudit(v, 2), xlsx);

            var rows = Sheet(xlsx, 1);
            // The header row has eleven columns. Time comes first and vault name second.
            Assert.Equal(11, rows[0].Length);
            Assert.Equal(new[] { "2026-03-01 09:00:00", "2026-02-01 08:00:00" }, rows.Skip(1).Select(r => r[0]));
            Assert.Equal(v.Name, rows[1][1]);
        }

        [Fact]
        public void HealthReportListsLocksBrokenReferencesAndMissingVariables()
        {
            var v = TestVault.Open();
            Registered(v);
            IEdmFolder5 folder = v.RootFolder.AddFolder(0, "Asm", null);
            IEdmFolder5 empty = v.RootFolder.AddFolder(0, "Empty", null);
            IEdmFile5 top = Card(v, folder, "top.sldasm", "Description", "Top");
            IEdmFile5 part = Card(v, folder, "p.sldprt", "Description", " ");
            // top references p.sldprt and also a missing "gone.sldprt" with no file id, which must
            // be reported as a broken reference.
            v.AddReference(top.ID, part.ID);
            v.AddReference(top.ID, 0, "gone.sldprt");
            LockedByBob(v, part, folder);
            // A second p.sldprt in folder Copy makes the name appear twice in the duplicates
            // sheet.
            Card(v, v.RootFolder.AddFolder(0, "Copy", null), "p.sldprt", "Description", "Copy");
            var h = new VtHealthSettings { MissingVariables = true, RequiredVariables = { "Description" } };
            string xlsx = Temp();
            var j = new JobContext();
            VtHealthReport.Generate(v, VtHealthReport.StartFolder(Ctx(v, EdmCmdType.EdmCmd_Menu)), h, new VtHealthOptions { MissingVars = true }, xlsx, j);

            Assert.Equal(0, j.Count(ResultStatus.Error) + j.Count(ResultStatus.Warning));
            string p = Path.Combine(folder.LocalPath, "p.sldprt");
            // Sheet 2 lists locks as path, user and machine.
            Assert.Equal(new[] { p, "bob", Environment.MachineName }, Sheet(xlsx, 2).Skip(1).Single().Take(3));
            Assert.Equal(new[] { Path.Combine(folder.LocalPath, "top.sldasm"), "gone.sldprt" }, Sheet(xlsx, 3).Skip(1).Single().Take(2));
            Assert.Equal(2, Sheet(xlsx, 4).Count(r => r[0] == "p.sldprt"));
            // Only Empty has no content. Asm and Copy hold files, so sheet 5 has a single row.
            Assert.Equal(empty.LocalPath, Sheet(xlsx, 5).Skip(1).Single()[0]);
            // A blank Description counts as missing for the required variables. Copy's p.sldprt
            // and top have values, so only Asm's p.sldprt is listed, with its state.
            Assert.Equal(new[] { p, "Description", "Work in Progress" }, Sheet(xlsx, 6).Skip(1).Single());
        }

        [Fact]
        public void UserReportListsUsersGroupsRightsPermissionsAndWorkflows()
        {
            var v = TestVault.Open();
            Registered(v);
            IEdmFolder5 folder = v.RootFolder.AddFolder(0, "Secret", null);
            int bob = v.AddUser("bob", "pw", EdmSysRightFlags.EdmSysRight_None, "Bob Builder", "bob@example.com");
            int leads = v.AddGroup("Leads", "bob");
            v.SetPermission(EdmObjectType.EdmObject_Folder, folder.ID, bob, EdmObjectType.EdmObject_User, (int)(EdmRightFlags.EdmRight_Read | EdmRightFlags.EdmRight_Lock));
            // Group Leads gets a right on state Approved, and the user gets a right on transition
            // Release, so both workflow sheets have one row.
            v.SetPermission(EdmObjectType.EdmObject_State, v.AddState("Default Workflow", "Approved"), leads, EdmObjectType.EdmObject_UserGroup, 1);
            v.SetPermission(EdmObjectType.EdmObject_Transition, v.AddTransition("Default Workflow", "Release", "Approved", "Released"), bob, EdmObjectType.EdmObject_User, 1);
            string xlsx = Temp();
            var j = new JobContext();
            VtUserReport.Generate(v, v.RootFolder, true, 1, true, true, true, xlsx, j);

            var users = Sheet(xlsx, 1);
            // Users are listed by login name in column 1, Admin first.
            Assert.Equal(new[] { "Admin", "bob" }, users.Skip(1).Select(r => r[1]));
            Assert.Equal(new[] { "Bob Builder", "BB", "bob@example.com", "0", "0", "0", "0", "0", "Leads" }, users[2].Skip(2));
            Assert.Equal(new[] { "1", "1", "1", "1", "" }, users[1].Skip(users[1].Length - 5));
            Assert.Contains(Sheet(xlsx, 3), r => r.SequenceEqual(new[] { "Leads", "bob" }));
            var perms = Sheet(xlsx, 5).Skip(1).Single();
            // Sheet 5 shows the folder permission both as flag names and as the raw combined
            // value.
            Assert.Equal(new[] { folder.LocalPath, "bob", "Read, Lock", "3" }, new[] { perms[0], perms[2], perms[3], perms[4] });
            Assert.Equal(new[] { "Default Workflow", "Approved", "Leads" }, Sheet(xlsx, 6).Skip(1).Single().Where((c, i) => i == 0 || i == 1 || i == 3));
            // Transitions are shown as name followed by "(from → to)".
            Assert.Equal(new[] { "Release (Approved → Released)", "bob" }, Sheet(xlsx, 7).Skip(1).Single().Where((c, i) => i == 1 || i == 3));
        }

        [Fact]
        public void BrowseHookPicksTheColumnSetTheFirstMatchingRuleNames()
        {
            var v = TestVault.Open();
            var m = Registered(v);
            // The module must hook folder browsing for OnHook to be called.
            Assert.Contains(EdmCmdType.EdmCmd_FolderBrowse, m.Hooks);
            v.AddColumnSet("Standard");
            int projects = v.AddColumnSet("Projects");
            IEdmFolder5 parts = PdmFolders.EnsurePath(v.RootFolder, "Projects\\P1\\Parts", 0);
            var ctx = Ctx(v, EdmCmdType.EdmCmd_FolderBrowse, new EdmCmdData { mlObjectID1 = parts.ID });
            // The first rule covers only one level below Projects and the folder is two levels
            // down, so it is passed over. The second rule uses forward slashes and lower case and
            // still matches, so column set matching ignores case and slash direction.
            Saved(ctx, new VtSettings { Columns = { Enabled = true, Rules =
            {
                new VtColumnRule { Pattern = "\\Projects\\*", IncludeSubfolders = false, ColumnSet = "Standard" },
                new VtColumnRule { Pattern = "/projects/*", ColumnSet = "Projects" }
            } } });

            m.OnHook(ctx);
            var cur = new EdmColumnSet();
            v.GetCurrentColumnSet(ref cur);
            Assert.Equal(projects, cur.mlColumnSetID);
        }

        [Fact]
        public void RulesMatchWithinOneFolderLevelUnlessSubfoldersAreIncluded()
        {
            var rules = new List<VtColumnRule>
            {
                new VtColumnRule { Enabled = false, Pattern = "\\Projects\\*", ColumnSet = "Off" },
                new VtColumnRule { Pattern = "\\Projects\\P?", IncludeSubfolders = false, ColumnSet = "Level" },
                new VtColumnRule { Pattern = "Projects", ColumnSet = "Tree" },
                new VtColumnRule { Pattern = "\\", IncludeSubfolders = false, ColumnSet = "Root" }
            };
            // Case and a trailing separator do not matter, and "P?" matches one character.
            Assert.Equal("Level", VtRules.Match(rules, "\\projects\\p1\\")?.ColumnSet);
            // Without IncludeSubfolders, the Level rule fails on Parts, and the subtree rule
            // "Projects" takes it. It also matches a path with no leading separator.
            Assert.Equal("Tree", VtRules.Match(rules, "\\Projects\\P1\\Parts")?.ColumnSet);
            Assert.Equal("Tree", VtRules.Match(rules, "Projects\\P12")?.ColumnSet);
            // An empty path is the root, matched by the "\" rule.
            Assert.Equal("Root", VtRules.Match(rules, "")?.ColumnSet);
            // "Projects2" does not fall under the "Projects" subtree, and the root rule excludes
            // deeper paths.
            Assert.Null(VtRules.Match(rules, "\\Projects2"));
        }

        [Fact]
        public void ExtensionListsAndDuplicateNames()
        {
            // The list splits on ';' and ','. A leading '.' or '*.' is optional, and matching
            // ignores case.
            HashSet<string> ext = VtRules.Extensions("sldasm; .SLDDRW, *.pdf");
            Assert.True(VtRules.ExtensionAllowed(ext, "a.SldAsm") && VtRules.ExtensionAllowed(ext, "b.slddrw") && VtRules.ExtensionAllowed(ext, "c.pdf"));
            Assert.False(VtRules.ExtensionAllowed(ext, "d.sldprt"));
            // A blank list allows every extension.
            Assert.True(VtRules.ExtensionAllowed(VtRules.Extensions(" "), "d.sldprt"));
            // Names are grouped without case, and groups with a single entry are dropped. Each key
            // keeps the casing of its first entry, values stay in input order, and keys come out
            // sorted.
            var dup = VtRules.Duplicates(new List<(string, string)> { ("b.sldprt", "1"), ("A.sldprt", "2"), ("a.SLDPRT", "3"), ("B.sldprt", "4"), ("c", "5") });
            Assert.Equal(new[] { "A.sldprt:2,3", "b.sldprt:1,4" }, dup.Select(d => d.Key + ":" + string.Join(",", d.Value)));
        }
    }
}
