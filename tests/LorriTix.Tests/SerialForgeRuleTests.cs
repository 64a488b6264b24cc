/*
 * Tests the SerialForge naming rules without a vault. A small hand-built folder tree and file
 * model stand in for vault objects, and the fixed naming example from SfDefaults.Example(false)
 * supplies the rules, schemes and folder patterns. Each test builds an engine over an in-memory
 * counter store and checks the outcome: matcher results, captures, planned names, skip reasons,
 * error codes and which counter numbers stay taken. The PDM serial test is the only one that opens
 * a TestVault.
 */
using System.Collections.Generic;
using System.Linq;
using LorriTix.Modules.SerialForge;
using Xunit;

namespace LorriTix.Tests
{
    /// <summary>The naming rules beneath the SerialForge jobs: conditions, counters, collisions, folders, seeding.</summary>
    public class SerialForgeRuleTests
    {
        /// <summary>
        /// Folder model for the engine: the name chain through Parent supplies paths and ancestors,
        /// Vars holds folder variables and Files holds names already taken in the folder.
        /// </summary>
        internal sealed class Folder : ISfFolder
        {
            public Folder(string name, Folder parent = null) { Name = name; Parent = parent; }
            /// <summary>
            /// Every instance reports the same constant Id.
            /// </summary>
            public int Id => 0;
            public string Name { get; }
            public ISfFolder Parent { get; }
            /// <summary>
            /// The root has an empty path, so the root's name never appears in it. For example,
            /// Vault → Archive → PRJ-001 → CAD gives "Archive\PRJ-001\CAD", the path the FolderPath
            /// regex in the first test is matched against.
            /// </summary>
            public string RelativePath => Parent == null ? "" : (Parent.RelativePath.Length == 0 ? Name : Parent.RelativePath + "\\" + Name);
            public Dictionary<string, string> Vars = new Dictionary<string, string>();
            /// <summary>
            /// Name lookups ignore case, so a taken name blocks any casing of itself.
            /// </summary>
            public HashSet<string> Files = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            public string Var(string name) => Vars.TryGetValue(name, out var v) ? v : null;
            public bool HasFile(string fileName) => Files.Contains(fileName);
            /// <summary>
            /// This reads the same Files set as HasFile, so one entry marks a name as taken for
            /// both files and subfolders. PlanFolder relies on this when it sees "PRJ-004.001" as
            /// an existing product folder.
            /// </summary>
            public bool HasSubFolder(string name) => Files.Contains(name);
        }

        internal sealed class File : ISfFile
        {
            public File(string name, Folder folder) { Name = name; Folder = folder; }
            public int Id => 1;
            public string Name { get; }
            public ISfFolder Folder { get; }
            public Dictionary<string, string> Vars = new Dictionary<string, string>();
            /// <summary>
            /// The configuration argument is ignored, so every configuration sees the file-level
            /// value.
            /// </summary>
            public string Var(string name, string config) => Vars.TryGetValue(name, out var v) ? v : null;
            public IList<string> Configurations { get; set; } = new List<string>();
        }

        private static readonly Folder Root = new Folder("Vault");

        /// <summary>
        /// A new SfMemoryCounterStore is created for each call unless the caller passes a store. A
        /// test that checks numbering across plans, or inspects the store afterwards, must
        /// therefore keep one engine or pass its own store.
        /// </summary>
        private static SfNamingEngine Engine(SfSettings s, ISfCounterStore store = null) => new SfNamingEngine(s, store ?? new SfMemoryCounterStore());

        /// <summary>
        /// Name defaults to empty because only variable-based and capture-based fields need one.
        /// </summary>
        private static SfCondition C(SfCondField f, SfCondOp op, string value, string name = "") => new SfCondition { Field = f, Op = op, Value = value, Name = name };

        [Fact]
        public void Conditions_ReadTheirFieldsAndManyValuedOnesMeanNoneWhenNegated()
        {
            // The file sits in Archive\PRJ-001\CAD, two levels below the folder that holds Client,
            // so the FolderVariable check must look up the chain.
            var prj = new Folder("PRJ-001", new Folder("Archive", Root));
            prj.Vars["Client"] = "ACME";
            var file = new File("Bracket.SLDPRT", new Folder("CAD", prj)) { Configurations = { "Default", "Long" } };
            file.Vars["Type"] = " Main ";
            var s = SfDefaults.Example(false);
            var ctx = Engine(s).BuildContext(file.Folder, file);
            bool E(SfCondition c) => SfRuleMatcher.Evaluate(c, file, ctx);

            // Only ".SLDPRT" matches, and the file's extension case differs, so the list is split
            // on ';' and compared without case.
            Assert.True(E(C(SfCondField.Extension, SfCondOp.In, ".sldasm; .SLDPRT")));
            // The stored value " Main " must be trimmed and compared without case to equal "main".
            Assert.True(E(C(SfCondField.Variable, SfCondOp.Equals, "main", "Type")));
            // The example folder patterns produce a Project capture somewhere on this path, but no
            // folder here yields a Product capture.
            Assert.True(E(C(SfCondField.Captured, SfCondOp.NotEmpty, "", "Project")));
            Assert.False(E(C(SfCondField.Captured, SfCondOp.NotEmpty, "", "Product")));
            Assert.True(E(C(SfCondField.FolderVariable, SfCondOp.Equals, "ACME", "Client")));
            Assert.True(E(C(SfCondField.FolderPath, SfCondOp.Regex, @"^Archive\\PRJ-\d+\\CAD$")));
            // AncestorFolder ignores case, and Equals passes when any ancestor matches.
            Assert.True(E(C(SfCondField.AncestorFolder, SfCondOp.Equals, "archive")));
            // A negated operator on a many-valued field means "none match": Archive is an
            // ancestor, so NotEquals fails.
            Assert.False(E(C(SfCondField.AncestorFolder, SfCondOp.NotEquals, "Archive")));
            // This fails because one of the two configurations is Default; NotRegex passes because
            // neither starts with "Short".
            Assert.False(E(C(SfCondField.Configuration, SfCondOp.NotEquals, "Default")));
            Assert.True(E(C(SfCondField.Configuration, SfCondOp.NotRegex, "^Short")));

            // "Bracket.SLDPRT" contains "rack" but does not start with "Plate". Any-of therefore
            // passes and all-of fails.
            var rule = new SfRule { MatchAll = false, Conditions = { C(SfCondField.FileName, SfCondOp.StartsWith, "Plate"), C(SfCondField.FileName, SfCondOp.Contains, "rack") } };
            Assert.True(SfRuleMatcher.Matches(rule, file, ctx));
            rule.MatchAll = true;
            Assert.False(SfRuleMatcher.Matches(rule, file, ctx));
        }

        [Fact]
        public void Captures_NearestFolderWinsAndDisabledPatternsAreIgnored()
        {
            // Both P-7 and its parent P-3 match the Proj pattern. The folder nearest the leaf
            // wins, and its named group Num becomes a capture of its own.
            var leaf = new Folder("P-7", new Folder("P-3", Root));
            var caps = SfCaptures.FromFolders(leaf, new[]
            {
                new SfFolderPattern { Name = "Proj", Regex = @"^P-(?<Num>\d+)$" },
                new SfFolderPattern { Name = "Root", Regex = "^Vault$", Enabled = false },
            });
            // The disabled pattern is left out even though the root folder "Vault" would match its
            // regex.
            Assert.Equal("P-7", caps["Proj"]);
            Assert.Equal("7", caps["Num"]);
            Assert.False(caps.ContainsKey("Root"));
        }

        [Fact]
        public void Plan_NumbersEachScopeFromItsOwnCounterAndRendersVariables()
        {
            var s = SfDefaults.Example(false);
            // The FileAndEachConfig scope writes the variable once at file level and once per
            // configuration. {Number} renders the plain counter, while the name pads it to three
            // digits.
            s.Rules.First(r => r.Id == "part").Variables.Add(new SfVarAssign { Variable = "No", Template = "{NewName}/{Number}", Scope = SfVarScope.FileAndEachConfig });
            var e = Engine(s);
            var a = new Folder("PRJ-001.001", new Folder("PRJ-001", Root));
            // Folder b shares a's parent, so both products sit in the same project but count in
            // separate scopes.
            var b = new Folder("PRJ-001.002", a.Parent as Folder);

            var p1 = e.Plan(new File("x.sldprt", a) { Configurations = { "Default" } });
            var p2 = e.Plan(new File("y.sldprt", a));
            var p3 = e.Plan(new File("z.sldprt", b));

            // x and y in folder a get 001 and 002 from one counter; z in folder b starts again at
            // 001.
            Assert.Equal("PRJ-001.001.001.sldprt", p1.NewName);
            Assert.True(p1.Rename);
            Assert.Equal("PRJ-001.001.002.sldprt", p2.NewName);
            Assert.Equal("PRJ-001.002.001.sldprt", p3.NewName);
            Assert.Equal(new[] { "No = PRJ-001.001.001/1", "No[Default] = PRJ-001.001.001/1" }, p1.Vars.Select(v => v.ToString()));
        }

        [Fact]
        public void Plan_TakesPdmSerialSchemesFromTheVaultsSerialNumbers()
        {
            // The vault serial "PartNo" formats as "P-{0:0000}" and starts at 7.
            var v = TestVault.Open();
            v.AddSerialNumber("PartNo", "P-{0:0000}", 7);
            var s = SfDefaults.Example(false);
            var part = s.Schemes.First(x => x.Id == "part");
            part.Source = SfCounterSource.PdmSerial;
            part.PdmSerialName = "PartNo";
            var a = new Folder("PRJ-001.001", new Folder("PRJ-001", Root));

            // Each line builds a new engine, yet the second name gets 0008, so the counter lives
            // in the vault's serial number rather than in the engine.
            Assert.Equal("PRJ-001.001.P-0007.sldprt", SfPdm.CreateEngine(s, v, 0, false).Plan(new File("x.sldprt", a)).NewName);
            Assert.Equal("PRJ-001.001.P-0008.sldprt", SfPdm.CreateEngine(s, v, 0, false).Plan(new File("y.sldprt", a)).NewName);
        }

        [Fact]
        public void Plan_CollisionsPassNumbersOverUntilAFreeNameOrTheLimit()
        {
            // Fresh stores start at 1. Numbers 1 and 2 are taken in the folder, so 3 is used and
            // the passed-over numbers are listed in Skipped.
            var s = SfDefaults.Example(false);
            var f = new Folder("PRJ-001.001", new Folder("PRJ-001", Root));
            f.Files.Add("PRJ-001.001.001.sldprt"); f.Files.Add("PRJ-001.001.002.sldprt");
            var p = Engine(s).Plan(new File("x.sldprt", f));
            Assert.Equal("PRJ-001.001.003.sldprt", p.NewName);
            Assert.Equal(new long[] { 1, 2 }, p.Skipped);

            // With only two attempts allowed, both tries land on taken names and the plan errors
            // instead of reaching 003.
            s.Options.MaxCollisionAttempts = 2;
            Assert.Equal("SF.Err.TooManyCollisions", Engine(s).Plan(new File("x.sldprt", f)).Error);

            // Without a counter a taken name is an error.
            var main = new File("m.sldasm", f); main.Vars["AssemblyType"] = "Main";
            f.Files.Add("PRJ-001.001.0.sldasm");
            // The error code carries the taken name after '|'.
            Assert.Equal("SF.Err.NameExists|PRJ-001.001.0.sldasm", Engine(s).Plan(main).Error);
            // With collision handling off, the taken 001 is returned without checking the folder.
            s.Rules.First(r => r.Id == "part").Collision = SfCollision.None;
            Assert.Equal("PRJ-001.001.001.sldprt", Engine(s).Plan(new File("x.sldprt", f)).NewName);
        }

        [Fact]
        public void Plan_SkipsAndErrorsGiveTheirNumberBack()
        {
            // A shared store lets the final checks read which numbers were kept.
            var s = SfDefaults.Example(false);
            var store = new SfMemoryCounterStore();
            var e = Engine(s, store);
            var prod = new Folder("PRJ-001.001", new Folder("PRJ-001", Root));
            var rule = s.Rules.First(r => r.Id == "part");
            var scheme = s.Schemes.First(x => x.Id == "part");

            // A .txt file matches no rule, and a name that already fits the part pattern is
            // skipped.
            Assert.Equal("SF.Skip.NoRule", e.Plan(new File("x.txt", prod)).SkipReason);
            Assert.Equal("SF.Skip.AlreadyNamed", e.Plan(new File("PRJ-001.001.007.sldprt", prod)).SkipReason);
            // A folder directly under the root falls to a different rule and scheme, numbered with
            // six digits.
            var lib = e.Plan(new File("bolt.sldprt", new Folder("LIB", Root)));
            Assert.Equal("LIB-000001.sldprt", lib.NewName);

            // With UpdateVariablesIfNamed set, an already-named file is planned without renaming
            // and with no skip reason, so its variables are still written. {OldName} renders
            // without the extension.
            rule.UpdateVariablesIfNamed = true;
            rule.Variables.Add(new SfVarAssign { Variable = "Old", Template = "{OldName}" });
            var named = e.Plan(new File("PRJ-001.001.007.sldprt", prod));
            Assert.True(named.AlreadyNamed && !named.Rename && named.SkipReason == null);
            Assert.Equal("Old = PRJ-001.001.007", named.Vars.Single().ToString());

            // A trailing dot in the rendered name is rejected as an invalid character.
            scheme.Pattern = "{Product}.{Counter:000}.";
            Assert.StartsWith("SF.Err.InvalidChars|", e.Plan(new File("x.sldprt", prod)).Error);
            // No capture or variable supplies Client, so the error names the missing token.
            scheme.Pattern = "{Client}.{Counter:000}";
            Assert.Equal("SF.Err.MissingValue|{Client}", e.Plan(new File("x.sldprt", prod)).Error);
            // Neither failed plan above leaves a number recorded for this scheme and scope.
            Assert.Null(store.Max("part", "PRJ-001.001"));
            rule.SchemeId = "gone";
            Assert.Equal("SF.Err.SchemeNotFound|gone", e.Plan(new File("x.sldprt", prod)).Error);
        }

        [Fact]
        public void PlanFolder_RendersSubfoldersAndVariablesAndReleasesOnPlanningFailure()
        {
            var s = SfDefaults.Example(false);
            // ReleaseOnFailure is turned off, yet the final assert expects the drawn number back
            // after a planning failure.
            s.Options.ReleaseOnFailure = false;
            var t = s.FolderTemplates.First(x => x.Id == "new-product");
            // SubFolders lists one template per line, and '\' nests folders. {NewName} and
            // {Number} come from the folder just planned, so PRJ-004.002 with number 2 gives
            // "PRJ-004.002-DOC\2".
            t.SubFolders = "CAD\n{NewName}-DOC\\{Number}";
            t.FolderVariables.Add(new SfVarAssign { Variable = "Product", Template = "{Product}" });
            var store = new SfMemoryCounterStore();
            var prj = new Folder("PRJ-004", Root);
            // With PRJ-004.001 already present, the next product folder is .002.
            prj.Files.Add("PRJ-004.001");

            // The template is not allowed directly under the vault root.
            Assert.False(SfNamingEngine.ParentAllowed(t, Root));
            var plan = Engine(s, store).PlanFolder(t, prj, null);
            Assert.Equal("PRJ-004.002", plan.Name);
            Assert.Equal(new[] { "CAD", "PRJ-004.002-DOC\\2" }, plan.SubFolders);
            // Folder variables render against the planned folder, so {Product} becomes its new
            // name.
            Assert.Equal("PRJ-004.002", plan.Vars["Product"]);

            // "Bad." fails rendering. Number 3, which this plan would draw next in scope PRJ-004,
            // must not stay marked as used.
            t.SubFolders = "Bad.";
            var bad = Engine(s, store).PlanFolder(t, prj, null);
            Assert.StartsWith("SF.Err.InvalidChars|", bad.Error);
            Assert.False(store.IsUsed("product", "PRJ-004", 3));
        }

        [Fact]
        public void Template_FormatsCountersEscapesBracesAndKnowsStrictness()
        {
            // The TypeCodes map turns extension "sldasm" into "A" for {Type}.
            var ctx = new SfContext { Extension = "sldasm", TypeCodes = SfContext.ParseMap("sldasm=A") };
            ctx.Extra["Number"] = "9";
            var a = new SfAllocated { Number = 42 };
            // "{{" and "}}" escape braces around {Type}. A numeric format gives a width ("4" gives
            // 0042), and "000" pads to three digits.
            Assert.Equal("{A}-0042-042", SfTemplate.Parse("{{{Type}}}-{Counter:4}-{Counter:000}").Render(ctx, a));
            // Without an allocation, non-strict rendering falls back to Extra["Number"] for
            // {Counter}. Strict rendering throws instead.
            Assert.Equal("9", SfTemplate.Parse("{Counter}").Render(ctx, null, strict: false));
            Assert.Throws<SfMissingValueException>(() => SfTemplate.Parse("{Counter}").Render(ctx, null));
            // Unknown tokens render empty when not strict, and an unclosed brace makes Validate
            // return a message.
            Assert.Equal("", SfTemplate.Parse("{Nope}").Render(ctx, null, strict: false));
            Assert.NotNull(SfTemplate.Validate("A{B"));
        }

        [Fact]
        public void Seeder_ReadsNumbersAndScopesFromNamesWithEmbeddedPatterns()
        {
            var s = SfDefaults.Example(false);
            var scheme = s.Schemes.First(x => x.Id == "product");
            // The product pattern reads 14 and scope PRJ-002 from "PRJ-002.014". "PRJ-2.3" and
            // "notes" fail the match.
            var items = new[] { ("PRJ-002.014", "a", new SfContext()), ("PRJ-2.3", "b", new SfContext()), ("notes", "c", new SfContext()) };
            var parsed = SfSeeder.Parse(scheme, null, items, s.FolderPatterns);
            Assert.True(parsed[0].Matched);
            Assert.Equal(14, parsed[0].Number);
            Assert.Equal("PRJ-002", parsed[0].Scope);
            Assert.False(parsed[1].Matched || parsed[2].Matched);

            // The override regex only captures n. The scope token Project is then unresolved, and
            // the row is noted with a MissingValue code.
            var over = SfSeeder.Parse(scheme, @"^X(?<n>\d+)$", new[] { ("X12", "d", new SfContext()) }, s.FolderPatterns);
            Assert.Equal("SF.Err.MissingValue|{Project}", over[0].Note);

            // A key repeated in another case, and a pattern made by ToRegex with a repeated counter, match the same value again.
            var cased = SfSeeder.Parse(new SfScheme { Pattern = "{Cap:Lot}-{Counter}-{Cap:LOT}" }, null, new[] { ("A-5-A", "e", new SfContext()), ("A-5-B", "f", new SfContext()) });
            Assert.Equal((true, 5L, false), (cased[0].Matched, cased[0].Number, cased[1].Matched));
            // ToRegex turns a repeated {Counter} into a repeat of the same value. Used as a folder
            // pattern inside another scheme, it accepts 12-12 and rejects 12-13.
            var pair = new[] { new SfFolderPattern { Name = "Pair", Regex = SfTemplate.Parse("{Counter}-{Counter}").ToRegex().ToString() } };
            var paired = SfSeeder.Parse(new SfScheme { Pattern = "{Pair}_{Counter}" }, null, new[] { ("12-12_7", "g", new SfContext()), ("12-13_7", "h", new SfContext()) }, pair);
            Assert.Equal((true, false), (paired[0].Matched, paired[1].Matched));
        }

        [Fact]
        public void SqlPassword_OpensOnlyUnderTheVaultItWasSealedFor()
        {
            // The password is sealed to vault name "Main". Opening it with "MAIN" works, so the
            // name is compared without case; any other name throws.
            var sql = new SfSqlSettings { WindowsAuth = false, PasswordEnc = SfCrypto.Encrypt("s3cret", "Main") };
            Assert.Equal("s3cret", SfPdm.DecryptPassword(sql, "MAIN"));
            Assert.Throws<System.Security.Cryptography.CryptographicException>(() => SfPdm.DecryptPassword(sql, "Other"));
            // With Windows authentication, an empty password is returned whatever the vault.
            sql.WindowsAuth = true;
            Assert.Equal("", SfPdm.DecryptPassword(sql, "Other"));
        }

        [Fact]
        public void Validate_ReportsTriggersWithoutStatesAndDuplicateIds()
        {
            var s = new SfSettings();
            // A state trigger with no state set is reported against its PreState field.
            s.Triggers.StateTriggers.Add(new SfStateTrigger());
            // Ids "a" and " A" count as duplicates, so ids are trimmed and compared without case.
            s.Rules.Add(new SfRule { Id = "a" }); s.Rules.Add(new SfRule { Id = " A" });
            var problems = SfDefaults.Validate(s);
            Assert.Contains("SF.Val.TriggerNoState|PreState", problems);
            Assert.Contains("SF.Val.DuplicateId|rule a", problems);
        }
    }
}
