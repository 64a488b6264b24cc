/*
 * Reads numbers back out of existing names so a counter store can be seeded with them. BuildRegex
 * turns a scheme pattern, or a regex given as an override, into a regex. Parse runs that regex
 * over each name and renders the scheme's counter scope from the captured values. Apply registers
 * each matched number in the store, and Summary groups the matched items by scope. Apply and
 * Summary look only at items that Parse marked Matched, so Parse must run first.
 */
namespace LorriTix.Modules.SerialForge
{
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>عنصرٌ واحد في الزرع: اسمٌ قائم ورقمه المستخرج ونطاقه.</summary>
internal sealed class SfSeedItem
{
    public string Path { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Set by Parse only when a number was read and the scope rendered.
    /// </summary>
    public bool Matched { get; set; }
    public long Number { get; set; }
    public string Scope { get; set; }
    /// <summary>
    /// On failure it holds a message key such as "SF.Seed.NoMatch".
    /// </summary>
    public string Note { get; set; }
    /// <summary>
    /// Set when the store's Register returns false for this number.
    /// </summary>
    public bool AlreadyUsed { get; set; }
    public bool Registered { get; set; }
}

/// <summary>
/// زرع العدّادات من أسماء المجلّدات القائمة.
/// </summary>
internal static class SfSeeder
{
    /// <summary>تبني التعبير الذي يستخرج الرقم من الأسماء. إن وُجد <paramref name="regexOverride"/>
    /// استُعمل كما هو، وإلّا بُني من قالب المخطط.</summary>
    public static Regex BuildRegex(SfScheme scheme, string? regexOverride,
                                   out Dictionary<string, string> groupToName,
                                   IEnumerable<SfFolderPattern>? patterns = null)
    {
        // An override is used as given, matched case-insensitively, and maps each named group to
        // itself; numbered groups are left out.
        if (!string.IsNullOrWhiteSpace(regexOverride))
        {
            var rx = new Regex(regexOverride!, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            groupToName = rx.GetGroupNames().Where(g => !int.TryParse(g, out _))
                                            .ToDictionary(g => g, g => g);
            return rx;
        }
        var tpl = SfTemplate.Parse(scheme.Pattern);
        // Seeding needs a counter token, so a pattern without one throws.
        if (!tpl.HasCounter) throw new InvalidOperationException("Scheme has no {Counter} token");
        groupToName = tpl.CaptureNames();
        // الأنماط المفعّلة المسمّاة فقط
        var pats = (patterns ?? Enumerable.Empty<SfFolderPattern>())
                   .Where(p => p.Enabled && !string.IsNullOrWhiteSpace(p.Name)).ToList();
        // Named pattern tokens take their regex from the first enabled folder pattern with that
        // name, compared case-insensitively after trimming.
        return tpl.ToRegex(name =>
            SfTemplate.Embeddable(pats.FirstOrDefault(p => string.Equals(p.Name.Trim(), name, StringComparison.OrdinalIgnoreCase))?.Regex));
    }

    /// <summary>تستخرج الرقم والنطاق لكل عنصر.</summary>
    public static List<SfSeedItem> Parse(SfScheme scheme, string? regexOverride,
                                         IEnumerable<(string name, string path, SfContext ctx)> items,
                                         IEnumerable<SfFolderPattern>? patterns = null)
    {
        var rx = BuildRegex(scheme, regexOverride, out var map, patterns);
        var scopeTpl = SfTemplate.Parse(scheme.CounterScope ?? "");
        // A generated regex captures the number in "__n", while an override must define a group
        // named "n".
        string counterGroup = string.IsNullOrWhiteSpace(regexOverride) ? "__n" : "n";

        var result = new List<SfSeedItem>();
        foreach (var (name, path, ctx) in items)
        {
            var it = new SfSeedItem { Name = name, Path = path };
            result.Add(it);
            var m = rx.Match(name ?? "");
            // Items that fail stay in the result with a Note, so callers can show every name.
            if (!m.Success || !m.Groups[counterGroup].Success) { it.Note = "SF.Seed.NoMatch"; continue; }
            // Parsing uses the invariant culture; digits too large for a long also count as no
            // match.
            if (!long.TryParse(m.Groups[counterGroup].Value, NumberStyles.Integer,
                               CultureInfo.InvariantCulture, out long n)) { it.Note = "SF.Seed.NoMatch"; continue; }

            // النطاق بالقيم الملتقطة من الاسم، لا من المجلد وحده
            var ctx2 = (ctx ?? new SfContext()).Clone();
            ctx2.Captures = new Dictionary<string, string>(ctx2.Captures ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var kv in map) if (m.Groups[kv.Key].Success) ctx2.Captures[kv.Value] = m.Groups[kv.Key].Value;
            // The scope is rendered strictly, so a missing value leaves the item unmatched with a
            // MissingValue note.
            try { it.Scope = scopeTpl.Render(ctx2, null, strict: true); }
            catch (SfMissingValueException mv) { it.Note = "SF.Err.MissingValue|" + mv.Token; continue; }
            it.Number = n;
            it.Matched = true;
        }
        return result;
    }

    /// <summary>تسجّل الأرقام المطابقة، وتعيد عدد ما سُجّل.</summary>
    public static int Apply(ISfCounterStore store, SfScheme scheme,
                            IEnumerable<SfSeedItem> items, string? user,
                            Action<SfSeedItem>? progress = null)
    {
        int n = 0;
        foreach (var it in items.Where(i => i.Matched))
        {
            // The number is registered under the scheme's effective counter, and progress is
            // reported after each item whichever way Register returns.
            if (store.Register(scheme.EffectiveCounter, it.Scope ?? "", it.Number, it.Path, user)) { n++; it.Registered = true; }
            else it.AlreadyUsed = true;
            if (progress != null) progress(it);
        }
        return n;
    }

    /// <summary>كم عنصراً وأكبر رقم في كل نطاق.</summary>
    public static List<(string scope, int count, long max)> Summary(IEnumerable<SfSeedItem> items)
    {
        // Scopes are grouped case-insensitively, and the key is the spelling of the first item in
        // each group. Scopes "a" and "A" holding 3 and 9 give one row with count 2 and max 9.
        return items.Where(i => i.Matched)
                    .GroupBy(i => i.Scope ?? "", StringComparer.OrdinalIgnoreCase)
                    .Select(g => (g.Key, g.Count(), g.Max(x => x.Number)))
                    .OrderBy(x => x.Key)
                    .ToList();
    }
}
}
