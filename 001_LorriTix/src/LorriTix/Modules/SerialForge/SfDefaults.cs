/*
 * Builds, loads, normalizes, saves, copies and checks the SerialForge naming settings. Load reads
 * the record stored under SettingsName and passes it through Normalize, which swaps a null or
 * version-0 record for the built-in example and fills every null collection and sub-object, so
 * later code such as Validate can iterate without null checks. Save stamps the current version
 * before storing, and Clone round-trips through JSON so the copy is normalized too. Validate and
 * MenuTitle only read the settings.
 */
namespace LorriTix.Modules.SerialForge {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Sofa.Core.Settings;
    using Sofa.Core.Util;

    /// <summary>
    /// The blank-install defaults: a working naming regime with one example of every rule kind
    /// (Library, Main assembly, Sub-assembly, Part) and the two project folder templates,
    /// in Turkish or English.
    /// </summary>
    internal static class SfDefaults {
        /// <summary>
        /// Load and Save both pass this key to SettingsStore, so they must keep using the same
        /// value.
        /// </summary>
        public const string SettingsName = "SerialForge";

        /// <summary>
        /// T picks the Turkish or English text; only display names, menu titles, subfolder lists
        /// and the check-in comment vary by language, while ids, patterns and regexes are identical
        /// in both.
        /// </summary>
        public static SfSettings Example(bool turkish) {
            string T(string tr, string en) { return turkish ? tr : en; }
            // Normalize treats Version 0 as first-run, so stamping the current version keeps a
            // stored example from being replaced by a fresh one on the next Load.
            var s = new SfSettings { Version = SfSettings.CurrentVersion };

            // Each Name is the key under which SfCaptures.FromFolders stores the matching folder's
            // full name; for example, a file under PRJ-042/PRJ-042.007 gets Project = PRJ-042 and
            // Product = PRJ-042.007, which the {Project}/{Product} placeholders and Captured
            // conditions below refer to.
            s.FolderPatterns.Add(new SfFolderPattern { Name = "Project", Regex = @"^PRJ-\d{3}$" });
            s.FolderPatterns.Add(new SfFolderPattern { Name = "Product", Regex = @"^PRJ-\d{3}\.\d{3}$" });
            s.FolderPatterns.Add(new SfFolderPattern { Name = "Library", Regex = "^LIB$" });

            // An empty CounterScope gives one counter series for all projects; the output shape
            // matches the Project folder pattern above.
            s.Schemes.Add(new SfScheme {
                Id = "project", Name = T("Proje klasörü", "Project folder"),
                Pattern = "PRJ-{Counter:000}", CounterScope = "", Mode = SfAllocMode.FirstFree,
            });
            // Scoped by {Project}, so each project folder has its own product series.
            s.Schemes.Add(new SfScheme {
                Id = "product", Name = T("Ürün klasörü", "Product folder"),
                Pattern = "{Project}.{Counter:000}", CounterScope = "{Project}", Mode = SfAllocMode.FirstFree,
            });
            s.Schemes.Add(new SfScheme {
                Id = "part", Name = T("Parça", "Part"),
                Pattern = "{Product}.{Counter:000}", CounterScope = "{Product}", Mode = SfAllocMode.MaxPlusOne,
            });
            s.Schemes.Add(new SfScheme {
                Id = "subasm", Name = T("Alt montaj", "Sub-assembly"),
                Pattern = "{Product}.SA.{Counter:000}", CounterScope = "{Product}", Mode = SfAllocMode.MaxPlusOne,
            });
            // No counter: the main assembly's name is fixed per product, the {Product}.0 form that
            // the mainasm rule's SkipRegex accepts.
            s.Schemes.Add(new SfScheme {
                Id = "mainasm", Name = T("Ana montaj", "Main assembly"),
                Pattern = "{Product}.0",
            });
            s.Schemes.Add(new SfScheme {
                Id = "library", Name = T("Kütüphane parçası", "Library part"),
                Pattern = "LIB-{Counter:000000}", CounterScope = "",
                Mode = SfAllocMode.MaxPlusOne,
            });

            // SubFolders is one newline-separated string, one folder per line.
            s.FolderTemplates.Add(new SfFolderTemplate {
                Id = "new-project", MenuTitle = T("Yeni Proje", "New Project"),
                SchemeId = "project",
                SubFolders = T("CAD\nTeknik Resimler\nDokümanlar", "CAD\nDrawings\nDocuments"),
            });
            // ParentNameRegex is the same regex as the Project folder pattern, tying new products
            // to project folders.
            s.FolderTemplates.Add(new SfFolderTemplate {
                Id = "new-product", MenuTitle = T("Yeni Ürün", "New Product"),
                SchemeId = "product", ParentNameRegex = @"^PRJ-\d{3}$",
                SubFolders = T("CAD\nTeknik Resimler\nPDF", "CAD\nDrawings\nPDF"),
            });

            // SplitList splits this on ';' and trims, giving "sldprt" and "sldasm" for the In
            // test.
            const string parts = "sldprt; sldasm";     // parts and assemblies alike
            // A part or assembly qualifies when any ancestor folder is named LIB; the SkipRegex
            // matches exactly the library scheme's six-digit output.
            s.Rules.Add(new SfRule {
                Id = "library", Name = T("Kütüphane parçası", "Library part"), SchemeId = "library",
                SkipRegex = @"^LIB-\d{6}$",
                Conditions = { 
                    new SfCondition { Field = SfCondField.Extension, Op = SfCondOp.In, Value = parts },
                    new SfCondition { Field = SfCondField.Captured, Name = "Library", Op = SfCondOp.NotEmpty },
                },
            });
            // AssemblyType is compared trimmed and case-insensitively, so " main" also qualifies.
            s.Rules.Add(new SfRule {
                Id = "mainasm", Name = T("Ana montaj", "Main assembly"), SchemeId = "mainasm",
                SkipRegex = @"^PRJ-\d{3}\.\d{3}\.0$",
                Conditions = {
                    new SfCondition { Field = SfCondField.Extension, Op = SfCondOp.Equals, Value = "sldasm" },
                    new SfCondition { Field = SfCondField.Captured, Name = "Product", Op = SfCondOp.NotEmpty },
                    new SfCondition { Field = SfCondField.Variable, Name = "AssemblyType", Op = SfCondOp.Equals, Value = "Main" },
                },
            });
            // These conditions also hold for a main assembly, so the SkipRegex accepts both SA.nnn
            // names and the .0 name.
            s.Rules.Add(new SfRule {
                Id = "subasm", Name = T("Alt montaj", "Sub-assembly"), SchemeId = "subasm",
                SkipRegex = @"^PRJ-\d{3}\.\d{3}\.(SA\.\d{3}|0)$",
                Conditions = {
                    new SfCondition { Field = SfCondField.Extension, Op = SfCondOp.Equals, Value = "sldasm" },
                    new SfCondition { Field = SfCondField.Captured, Name = "Product", Op = SfCondOp.NotEmpty },
                },
            });
            s.Rules.Add(new SfRule {
                Id = "part", Name = T("Parça", "Part"), SchemeId = "part",
                SkipRegex = @"^PRJ-\d{3}\.\d{3}\.\d{3}$",
                Conditions = {
                    new SfCondition { Field = SfCondField.Extension, Op = SfCondOp.Equals, Value = "sldprt" },
                    new SfCondition { Field = SfCondField.Captured, Name = "Product", Op = SfCondOp.NotEmpty },
                },
            });

            s.Options.CheckInComment = T("SerialForge: adlandırma", "SerialForge: naming");
            return s;
        }

        public static SfSettings Load(ISettingsBackend backend, bool turkish) {
            return Normalize(SettingsStore.Load<SfSettings>(backend, SettingsName), turkish);
        }

        /// <summary>Missing or first-run settings become the working example.</summary>
        public static SfSettings Normalize(SfSettings s, bool turkish) {
            // Anything stored with a nonzero version is kept as is and only has its gaps filled
            // below.
            if (s == null || s.Version == 0) return Example(turkish);
            // Store must be filled before Store.Sql and Triggers before its lists, or the inner
            // assignments would dereference null.
            s.Store ??= new SfStoreSettings();
            s.Store.Sql ??= new SfSqlSettings();
            s.FolderPatterns ??= new List<SfFolderPattern>();
            s.Schemes ??= new List<SfScheme>();
            s.FolderTemplates ??= new List<SfFolderTemplate>();
            s.Rules ??= new List<SfRule>();
            s.Triggers ??= new SfTriggers();
            s.Triggers.StateTriggers ??= new List<SfStateTrigger>();
            s.Triggers.PostAdd ??= new SfAddTrigger();
            s.Options ??= new SfOptions();
            // Validate reads r.Conditions and r.Variables directly, so these per-rule lists must
            // be non-null first.
            foreach (var r in s.Rules) { r.Conditions ??= new List<SfCondition>(); r.Variables ??= new List<SfVarAssign>(); }
            foreach (var t in s.FolderTemplates) t.FolderVariables ??= new List<SfVarAssign>();
            return s;
        }

        public static void Save(ISettingsBackend backend, SfSettings s) {
            // Mutates the caller's object as well as the stored copy.
            s.Version = SfSettings.CurrentVersion;
            SettingsStore.Save<SfSettings>(backend, SettingsName, s);
        }

        public static string ToJson(SfSettings s) { return Json.SerializeIndented(s); }
        public static SfSettings FromJson(string json) {
            // A JSON null or version-0 record yields the English example, since the language flag
            // is fixed to false here.
            return Normalize(Json.Deserialize<SfSettings>(json), false);
        }
        /// <summary>A deep copy, so Settings edits never mutate the live config.</summary>
        public static SfSettings Clone(SfSettings s) { return FromJson(ToJson(s)); }

        /// <summary>Structural problems in the settings, each as "key|detail".</summary>
        public static List<string> Validate(SfSettings s) {
            // Collects every problem rather than stopping at the first; an empty list means none
            // were found.
            var problems = new List<string>();
            // Ids are grouped trimmed and case-insensitively, so "part" and " Part" form one
            // duplicate group; null, empty or blank ids form the "" group, reported as EmptyId
            // even when only one exists.
            void dup(IEnumerable<string> ids, string what) {
                foreach (var g in ids.GroupBy(i => (i ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                                     .Where(g => g.Count() > 1 || g.Key.Length == 0))
                    problems.Add((g.Key.Length == 0 ? "SF.Val.EmptyId|" : "SF.Val.DuplicateId|") + what + " " + g.Key);
            }
            dup(s.Schemes.Select(x => x.Id), "scheme");
            dup(s.Rules.Select(x => x.Id), "rule");
            dup(s.FolderTemplates.Select(x => x.Id), "template");
            // SfRegex.Validate returns null for an empty regex, so a blank pattern is not
            // reported.
            foreach (var p in s.FolderPatterns) {
                var err = SfRegex.Validate(p.Regex);
                if (err != null) problems.Add("SF.Val.BadRegex|" + p.Name + ": " + err);
            }
            // Untrimmed here, unlike the duplicate check; a rule or template SchemeId must equal a
            // scheme id apart from letter case.
            var schemeIds = new HashSet<string>(s.Schemes.Select(x => x.Id ?? ""), StringComparer.OrdinalIgnoreCase);
            foreach (var sc in s.Schemes) {
                // CounterScope is only checked when Pattern is valid, and the "empty" report is
                // only reached when neither check errors.
                string err = SfTemplate.Validate(sc.Pattern) ?? SfTemplate.Validate(sc.CounterScope);
                if (err != null) problems.Add("SF.Val.BadTemplate|" + sc.Id + ": " + err);
                else if (string.IsNullOrWhiteSpace(sc.Pattern)) problems.Add("SF.Val.BadTemplate|" + sc.Id + ": empty");
                if (sc.Step <= 0) problems.Add("SF.Val.BadStep|" + sc.Id);
                if (sc.Source == SfCounterSource.PdmSerial && string.IsNullOrWhiteSpace(sc.PdmSerialName))
                    problems.Add("SF.Val.NoSerialName|" + sc.Id);
                if (sc.Source == SfCounterSource.PdmSerial && sc.Mode == SfAllocMode.FirstFree)
                    problems.Add("SF.Val.SerialFirstFree|" + sc.Id);
            }
            foreach (var r in s.Rules) {
                // A rule with a blank SchemeId is not reported, whereas a folder template's blank
                // SchemeId is, unless some scheme's id is empty.
                if (!string.IsNullOrWhiteSpace(r.SchemeId) && !schemeIds.Contains(r.SchemeId))
                    problems.Add("SF.Val.UnknownScheme|" + r.Id + " → " + r.SchemeId);
                string err = SfRegex.Validate(r.SkipRegex);
                if (err != null) problems.Add("SF.Val.BadRegex|" + r.Id + ": " + err);
                // Only regex operators treat Value as a pattern; other operators' values are not
                // checked.
                foreach (var c in r.Conditions.Where(c => c.Op == SfCondOp.Regex || c.Op == SfCondOp.NotRegex)) {
                    if ((err = SfRegex.Validate(c.Value)) != null) problems.Add("SF.Val.BadRegex|" + r.Id + ": " + err);
                }
                foreach (var v in r.Variables) {
                    if ((err = SfTemplate.Validate(v.Template)) != null)
                        problems.Add("SF.Val.BadTemplate|" + r.Id + "/" + v.Variable + ": " + err);
                }
            }
            foreach (var t in s.FolderTemplates) {
                if (!schemeIds.Contains(t.SchemeId ?? "")) problems.Add("SF.Val.UnknownScheme|" + t.Id + " → " + t.SchemeId);
                // ParentPathRegex is only checked when ParentNameRegex is valid, so one BadRegex
                // at most per template.
                string err = SfRegex.Validate(t.ParentNameRegex) ?? SfRegex.Validate(t.ParentPathRegex);
                if (err != null) problems.Add("SF.Val.BadRegex|" + t.Id + ": " + err);
            }
            // A state trigger must target at least one state, or it does nothing.
            foreach (var st in s.Triggers.StateTriggers.Where(x => x.Enabled && (x.TargetStates == null || x.TargetStates.Count == 0)))
                problems.Add("SF.Val.TriggerNoState|" + st.Event);
            // SQL settings are only checked when that backend is selected; ValidSchema signals a
            // bad schema by throwing ArgumentException.
            if (s.Store.Backend == SfBackend.SqlServer) {
                try { SfSqlCounterStore.ValidSchema(s.Store.Sql.Schema); }
                catch (ArgumentException ex) { problems.Add("SF.Val.BadSchema|" + ex.Message); }
                if (string.IsNullOrWhiteSpace(s.Store.Sql.Server) || string.IsNullOrWhiteSpace(s.Store.Sql.Database))
                    problems.Add("SF.Val.SqlMissing|");
            }
            return problems;
        }

        /// <summary>
        /// The submenu label of a folder template: MenuTitle, else the template's Id. A '\' makes
        /// nested submenus; each level is trimmed and empty levels are dropped.
        /// </summary>
        public static string MenuTitle(SfFolderTemplate t) {
            // Example: a MenuTitle of " Projects \ \ New " trims to "Projects \ \ New", splits
            // into "Projects", "", "New", drops the empty level and returns "Projects\New".
            string label = string.IsNullOrWhiteSpace(t.MenuTitle) ? t.Id : t.MenuTitle.Trim();
            var parts = label.Split(new[] { '\\' }).Select(p => p.Trim()).Where(p => p.Length > 0);
            return string.Join("\\", parts);
        }
    }
}
