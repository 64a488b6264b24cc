/*
 * Decides whether a file meets a rule's conditions. Matches combines the conditions with All or
 * Any according to MatchAll; Evaluate takes the value a condition's Field names from the file or
 * SfContext and hands it to Compare, which applies the operator. Subjects with many values
 * (ancestor folders, configurations) go through Many instead. Because Compare turns null into "",
 * a missing value behaves like an empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorriTix.Modules.SerialForge {
    internal static class SfRuleMatcher {
        /// <summary>Single-condition test. Regex uses the compile-once cache.</summary>
        public static bool Compare(string actual, SfCondOp op, string value) {
            // After this, a missing value passes Empty and NotEquals, and fails NotEmpty.
            actual = actual ?? ""; value = value ?? "";
            switch (op) {
                // Equals trims both sides, but Contains and StartsWith do not, and an empty Value
                // makes both true.
                case SfCondOp.Equals: return string.Equals(actual.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase);
                case SfCondOp.NotEquals: return !string.Equals(actual.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase);
                case SfCondOp.Contains: return actual.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
                case SfCondOp.StartsWith: return actual.StartsWith(value, StringComparison.OrdinalIgnoreCase);
                // Value is the pattern; an invalid pattern or a timeout makes Regex false and
                // NotRegex true.
                case SfCondOp.Regex: return SfRegex.IsMatch(value, actual);
                case SfCondOp.NotRegex: return !SfRegex.IsMatch(value, actual);
                // Example: Value "sldprt; sldasm" and actual " SLDASM" match, because list items
                // and actual are trimmed and compared case-insensitively.
                case SfCondOp.In: return SplitList(value).Any(v => string.Equals(v, actual.Trim(), StringComparison.OrdinalIgnoreCase));
                case SfCondOp.Empty: return actual.Trim().Length == 0;
                case SfCondOp.NotEmpty: return actual.Trim().Length > 0;
                default: return false;
            }
        }

        public static IEnumerable<string> SplitList(string s) {
            return (s ?? "").Split(new[] { ';', ',', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0);
        }

        private static bool IsNegative(SfCondOp op) { return op == SfCondOp.NotEquals || op == SfCondOp.NotRegex; }
        private static SfCondOp Positive(SfCondOp op) {
            return op == SfCondOp.NotRegex ? SfCondOp.Regex : op == SfCondOp.NotEquals ? SfCondOp.Equals : op;
        }

        /// <summary>
        /// A many-valued subject (configurations, ancestor folders) passes when SOME value passes an
        /// affirmative operator and NO value passes a negative one — "not this configuration" means
        /// no selected configuration is it. An empty list satisfies only the negative form.
        /// </summary>
        private static bool Many(IEnumerable<string> values, SfCondition c) {
            // Example: configurations ["Default", "Export"] with NotEquals "Export" fail, because
            // one configuration equals Export.
            if (IsNegative(c.Op)) return !values.Any(v => Compare(v, Positive(c.Op), c.Value));
            return values.Any(v => Compare(v, c.Op, c.Value));
        }

        public static bool Evaluate(SfCondition c, ISfFile file, SfContext ctx) {
            switch (c.Field) {
                case SfCondField.Extension:
                    // Leading dots are stripped from each listed extension, so ".SLDPRT, .sldasm"
                    // becomes "SLDPRT;sldasm"; regex operators get the raw Value instead.
                    string exts = string.Join(";", SplitList(c.Value).Select(x => x.TrimStart('.')));
                    return Compare(ctx.Extension, c.Op, c.Op == SfCondOp.Regex || c.Op == SfCondOp.NotRegex ? c.Value : exts);
                case SfCondField.FileName: return Compare(ctx.FileName, c.Op, c.Value);
                case SfCondField.Variable: return Compare(ctx.FileVar == null ? null : ctx.FileVar(c.Name, null), c.Op, c.Value);
                case SfCondField.FolderPath: return Compare(file == null || file.Folder == null ? null : file.Folder.RelativePath, c.Op, c.Value);
                case SfCondField.AncestorFolder:
                    var names = new List<string>();
                    // Starts at the file's own folder and climbs to the root, so the nearest
                    // folder's name comes first.
                    for (ISfFolder f = file == null ? null : file.Folder; f != null; f = f.Parent) names.Add(f.Name);
                    return Many(names, c);
                case SfCondField.Configuration:
                    return Many(file == null || file.Configurations == null ? new List<string>() : file.Configurations, c);
                case SfCondField.Captured:
                    // A capture missing from ctx.Captures leaves cv null, which Compare treats as
                    // "".
                    string cv; ctx.Captures.TryGetValue(c.Name ?? "", out cv); return Compare(cv, c.Op, c.Value);
                case SfCondField.FolderVariable: return Compare(ctx.FolderVar == null ? null : ctx.FolderVar(c.Name), c.Op, c.Value);
                default: return false;
            }
        }

        /// <summary>Zero conditions match everything.</summary>
        public static bool Matches(SfRule rule, ISfFile file, SfContext ctx) {
            var conds = rule.Conditions ?? new List<SfCondition>();
            // An empty list matches whatever MatchAll says, whereas Any over an empty list would
            // be false.
            if (conds.Count == 0) return true;
            return rule.MatchAll ? conds.All(c => Evaluate(c, file, ctx)) : conds.Any(c => Evaluate(c, file, ctx));
        }
    }
}
