/*
 * Decides whether a publish profile applies to a file or to one of its configurations. Matches
 * drops the conditions that don't belong at the requested level, then combines the rest with Any
 * or All logic. For each condition, Evaluate gets the raw value of its field from FieldValue,
 * cleans up extension lists, and passes both values to Compare, which picks a comparison by
 * operator name. Split, Like and SafeRegex are the shared helpers for list, wildcard and
 * regular-expression operators. Configuration conditions count only at configuration level, where
 * MatchesConfig evaluates the full list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace LorriTix.Modules.AutoPublish
{
    /// <summary>
    /// Yayınlama koşulu: alan (<see cref="ApFields"/>), operatör (<see cref="ApOps"/>) ve değer.
    /// </summary>
    public sealed class ApCondition
    {
        /// <summary>
        /// FieldValue matches this name case-insensitively, so "extension" and "Extension" behave
        /// the same. An unrecognised name yields an empty value.
        /// </summary>
        public string Field { get; set; } = ApFields.Extension;
        /// <summary>Alan <c>Variable</c> olduğunda değişkenin adı (ör. "PART NUMBER").</summary>
        public string Name { get; set; } = "";
        /// <summary>
        /// Compare also treats a null Op as Equals. An operator name it does not recognise makes
        /// the condition fail.
        /// </summary>
        public string Op { get; set; } = ApOps.Equals_;
        /// <summary>Değer — alan <c>Extension</c>'sa noktasız ("pdf").</summary>
        public string Value { get; set; } = "";
    }

    /// <summary>
    /// Koşul değerlendirme: alan değerini bağlamdan okuyup operatöre göre karşılaştırır.
    /// </summary>
    public static class ApConditions
    {
        /// <summary>
        /// Profilin dosya düzeyi koşulları; konfigürasyon koşulları bu düzeyde yok sayılır.
        /// </summary>
        public static bool MatchesFile(ApProfile profile, ApTokenContext ctx, string vaultRoot = null)
        {
            // Uses the same condition list and Match mode as MatchesConfig; the only difference is
            // the level, so configuration conditions are filtered out here.
            return Matches(profile.Conditions, profile.Match, ctx, configLevel: false, vaultRoot: vaultRoot);
        }

        /// <summary>
        /// Profilin konfigürasyon düzeyinde değerlendirilen koşulları (konfigürasyon koşulları dahil).
        /// </summary>
        public static bool MatchesConfig(ApProfile profile, ApTokenContext ctx, string vaultRoot = null)
        {
            return Matches(profile.Conditions, profile.Match, ctx, configLevel: true, vaultRoot: vaultRoot);
        }

        /// <summary>
        /// Koşul yoksa ya da bu düzeyde kullanılabilir koşul kalmıyorsa izin verilir. Kalan koşullar
        /// <paramref name="match"/> "Any" ise herhangi biri, değilse tümü sağlanacak biçimde birleştirilir.
        /// </summary>
        public static bool Matches(IList<ApCondition> conditions, string match, ApTokenContext ctx, bool configLevel, string vaultRoot = null)
        {
            // A profile with no conditions, or a null list, matches everything at both levels.
            if (conditions == null || conditions.Count == 0)
                return true;

            // Any value other than "Any", including null or empty, selects All mode.
            var any = string.Equals(match, "Any", StringComparison.OrdinalIgnoreCase);
            // Null entries are dropped at both levels. Configuration conditions are dropped only
            // when configLevel is false.
            var usable = conditions.Where(c => c != null && (configLevel || !IsConfigCondition(c))).ToList();
            if (usable.Count == 0)
                return true;
            // Dosya düzeyinde "Any" modunda ayıklanmış konfigürasyon koşulları varsa karar
            // konfigürasyon düzeyine bırakılır.
            if (!configLevel && any && usable.Count < conditions.Count)
                return true;
            // Example: Any mode with [Extension=pdf, Configuration=Default]. At file level one
            // condition was filtered out, so the check above returns true. At configuration level
            // both are evaluated, and either one passing is enough.
            return any
                ? usable.Any(c => Evaluate(c, ctx, vaultRoot))
                : usable.All(c => Evaluate(c, ctx, vaultRoot));
        }

        /// <summary>Bu koşul yalnız konfigürasyon bağlamında anlamlı mı? (bkz. <see cref="ApFields.Configuration"/>)</summary>
        public static bool IsConfigCondition(ApCondition c)
        {
            return string.Equals(c.Field, ApFields.Configuration, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Koşulun karşılaştırılacağı ham değer.</summary>
        public static string FieldValue(ApCondition c, ApTokenContext ctx, string vaultRoot = null)
        {
            var s = ctx == null ? null : ctx.Source;
            // A null Field falls through to the default branch and yields "".
            switch ((c.Field ?? "").ToLowerInvariant())
            {
                case "extension":
                    // ".PDF" becomes "PDF". The leading dot is removed here and in Evaluate, and
                    // Compare ignores case.
                    return s == null ? "" : (s.Extension ?? "").TrimStart('.');
                case "filename":
                    return s == null ? "" : (s.FileName ?? "");
                case "folderpath":
                    // Klasör yolu kasa köküne göre göreli olarak karşılaştırılır.
                    return ApTokenContext.RelativeToRoot(s == null ? null : s.FolderPath, vaultRoot ?? (ctx == null ? null : ctx.VaultRoot));
                case "variable":
                    // The variable is read by the condition's Name, together with the context's
                    // configuration; a null result becomes "".
                    return s == null ? "" : (s.Var(c.Name, ctx == null ? null : ctx.Config) ?? "");
                case "configuration":
                    return ctx == null ? "" : (ctx.Config ?? "");
                case "state":
                    return s == null ? "" : (s.State ?? "");
                case "revision":
                    return s == null ? "" : (s.Revision ?? "");
                default:
                    return "";
            }
        }

        public static bool Evaluate(ApCondition c, ApTokenContext ctx, string vaultRoot = null)
        {
            // FieldValue returns "" rather than null for every field except FolderPath, whose
            // result depends on RelativeToRoot; the null check covers that case.
            var actual = FieldValue(c, ctx, vaultRoot) ?? "";
            var expected = c.Value ?? "";

            // Uzantı değerleri yıldız ve nokta öneki olmadan karşılaştırılır.
            if (string.Equals(c.Field, ApFields.Extension, StringComparison.OrdinalIgnoreCase))
                expected = string.Join(";", Split(expected).Select(x => x.TrimStart('*').TrimStart('.')));

            // Example: Value "*.pdf; .dwg" becomes "pdf;dwg". With In, "pdf" or "dwg" matches;
            // with Equals, the actual value is compared against the whole joined string.
            return Compare(actual, c.Op, expected);
        }

        public static bool Compare(string actual, string op, string expected)
        {
            actual = actual ?? "";
            expected = expected ?? "";

            switch ((op ?? ApOps.Equals_).ToLowerInvariant())
            {
                // Only the Equals, NotEquals, Empty, NotEmpty, In and NotIn branches trim the
                // actual value. Contains, StartsWith and EndsWith use it as given, and with an
                // empty expected value they return true.
                case "equals":      return string.Equals(actual.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
                case "notequals":   return !string.Equals(actual.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
                case "contains":    return actual.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                case "notcontains": return actual.IndexOf(expected, StringComparison.OrdinalIgnoreCase) < 0;
                case "startswith":  return actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                case "endswith":    return actual.EndsWith(expected, StringComparison.OrdinalIgnoreCase);
                // Expected may hold several wildcard patterns separated by ';' or '|'; one match
                // is enough.
                case "like":        return Split(expected).Any(p => Like(actual, p));
                // SafeRegex returns false for an invalid pattern or a timeout, so NotRegex returns
                // true in those cases.
                case "regex":       return SafeRegex(actual, expected);
                case "notregex":    return !SafeRegex(actual, expected);
                case "empty":       return actual.Trim().Length == 0;
                case "notempty":    return actual.Trim().Length > 0;
                case "in":          return Split(expected).Any(x => string.Equals(actual.Trim(), x, StringComparison.OrdinalIgnoreCase));
                case "notin":       return !Split(expected).Any(x => string.Equals(actual.Trim(), x, StringComparison.OrdinalIgnoreCase));
                // Unknown operators never match, and that includes negated-looking names.
                default:            return false;
            }
        }

        public static IEnumerable<string> Split(string list)
        {
            // Example: "a; ;b|" yields "a" and "b"; items are trimmed and blank items are dropped.
            return (list ?? "").Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                               .Select(x => x.Trim())
                               .Where(x => x.Length > 0);
        }

        /// <summary><c>*</c> ve <c>?</c> joker karakterleriyle eşleştirme.</summary>
        public static bool Like(string value, string pattern)
        {
            if (pattern == null)
                return false;
            var rx = "^" + Regex.Escape(pattern.Replace('/', '\\')).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch((value ?? "").Replace('/', '\\'), rx,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        private static bool SafeRegex(string value, string pattern)
        {
            // The one-second timeout bounds runaway patterns; matching ignores case and culture.
            try { return Regex.IsMatch(value ?? "", pattern ?? "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)); }
            catch (ArgumentException) { return false; }
            catch (RegexMatchTimeoutException) { return false; }
        }
    }
}
