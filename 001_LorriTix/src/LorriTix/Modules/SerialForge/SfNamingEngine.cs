/*
 * Decides, for one file or one new folder, what name it should get, which counter number to take
 * and which variables to write, and returns that decision as a plan without acting on it. For a
 * file, Plan builds a template context from the folder and the file, picks the first enabled rule
 * that matches, and checks whether the current name already fits the rule's skip pattern. It then
 * takes numbers from the scheme's store until a rendered name does not collide, and finally fills
 * in the variable writes. PlanFolder runs the same take, render and check loop against the
 * parent's subfolders, then renders subfolder paths and folder variables. A number that was taken
 * but not kept goes back to its store through the ReleaseQuiet helpers when planning fails, and
 * callers can hand back a kept number through Release.
 */
namespace LorriTix.Modules.SerialForge
{
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// نواة اتخاذ القرار. تعيد خطةً قابلةً للمراجعة لكل ملف أو مجلّد.
/// </summary>
internal sealed class SfNamingEngine
{
    /// <summary>
    /// Never null after construction, because null settings are replaced by a default SfSettings.
    /// </summary>
    private readonly SfSettings _s;
    /// <summary>
    /// Store used for every scheme whose Source is not PdmSerial.
    /// </summary>
    private readonly ISfCounterStore _store;          // VaultDictionary / SqlServer
    /// <summary>
    /// Optional; StoreFor throws when a PdmSerial scheme is planned without it.
    /// </summary>
    private readonly ISfCounterStore? _serial;        // PDM serial (when used)
    /// <summary>
    /// Optional; when null, the Vault collision mode checks only the sibling files in the folder.
    /// </summary>
    private readonly ISfVaultQuery? _vault;
    /// <summary>
    /// Parsed once here from Options.TypeCodes and handed by reference to every context, so
    /// changing the TypeCodes string later has no effect on this engine.
    /// </summary>
    private readonly Dictionary<string, string> _typeCodes;

    /// <summary>
    /// Copied into every context and allocation request; empty unless the caller sets it.
    /// </summary>
    public string User { get; set; } = "";
    /// <summary>
    /// Read once per BuildContext, so every token in one plan sees the same Now; it can be replaced
    /// to pin the time.
    /// </summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.Now;

    public SfNamingEngine(SfSettings settings, ISfCounterStore store,
                          ISfCounterStore? serialStore = null, ISfVaultQuery? vaultQuery = null)
    {
        _s = settings ?? new SfSettings();
        _store = store;
        _serial = serialStore;
        _vault = vaultQuery;
        _typeCodes = SfContext.ParseMap(_s.Options?.TypeCodes);
    }

    public SfSettings Settings => _s;

    /// <summary>
    /// When the serial store is missing, the InvalidOperationException thrown inside Plan or
    /// PlanFolder is caught and becomes an "SF.Err.Unexpected|..." error.
    /// </summary>
    public ISfCounterStore StoreFor(SfScheme scheme)
    {
        return scheme.Source == SfCounterSource.PdmSerial
            ? (_serial ?? throw new InvalidOperationException("PDM serial number source not available"))
            : _store;
    }

    public SfScheme? Scheme(string id)
    {
        // Ids are compared case-insensitively, and the first one wins if ids repeat; returns null
        // when no scheme has that id.
        return _s.Schemes.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    // ================ context ================

    /// <summary>سياق القوالب للمجلّد والملف.</summary>
    public SfContext BuildContext(ISfFolder? folder, ISfFile? file)
    {
        // Folder captures are computed now, but folder variables are read lazily through FolderVar
        // only when a template asks for them.
        var ctx = new SfContext
        {
            Captures = SfCaptures.FromFolders(folder, _s.FolderPatterns),
            FolderVar = n => SfCaptures.FolderVar(folder, n),
            FolderName = folder?.Name ?? "",
            User = User, Now = Clock(),
            TypeCodes = _typeCodes,
        };
        if (file != null)
        {
            // For "Bracket.SLDPRT" this gives FileName "Bracket" and Extension "sldprt"; Extension
            // has no dot and is lower-cased.
            ctx.FileName = Path.GetFileNameWithoutExtension(file.Name ?? "");
            ctx.Extension = (Path.GetExtension(file.Name ?? "") ?? "").TrimStart('.').ToLowerInvariant();
            // A failing read of a file variable is swallowed and returned as null, so it behaves
            // like a missing value.
            ctx.FileVar = (n, cfg) => { try { return file.Var(n, cfg); } catch { return null; } };
        }
        return ctx;
    }

    /// <summary>أوّل قاعدة مفعّلة تطابق الملف. <c>ruleFilter</c> يحصر المحاولة على
    /// قواعد بعينها.</summary>
    public SfRule? FindRule(ISfFile file, SfContext ctx, ICollection<string>? ruleFilter = null)
    {
        // The order of the rule list decides: the first enabled rule that matches wins, even if a
        // later one also matches.
        foreach (var r in _s.Rules)
        {
            if (!r.Enabled) continue;
            // An empty filter is treated like no filter; filter ids are compared
            // case-insensitively.
            if (ruleFilter != null && ruleFilter.Count > 0
                               && !ruleFilter.Contains(r.Id, StringComparer.OrdinalIgnoreCase)) continue;
            if (SfRuleMatcher.Matches(r, file, ctx)) return r;
        }
        return null;
    }

    // ================ plan ================

    public SfPlan Plan(ISfFile file, ICollection<string>? ruleFilter = null)
    {
        // NewName starts as the old name, so a plan that is skipped or fails reports no change.
        var plan = new SfPlan { File = file, OldName = file.Name ?? "", NewName = file.Name ?? "" };
        try
        {
            var ctx = BuildContext(file.Folder, file);
            plan.Context = ctx;
            // The default NewBase is the current base name; BuildVars uses it when the rule has no
            // scheme.
            plan.NewBase = ctx.FileName;

            var rule = FindRule(file, ctx, ruleFilter);
            if (rule == null) { plan.SkipReason = "SF.Skip.NoRule"; return plan; }
            plan.Rule = rule;
            // Drawing handling is kept only for rules that rename the file.
            plan.Drawings = rule.RenameFile ? rule.Drawings : SfDrawingMode.None;

            SfScheme? scheme = null;
            // A rule with no SchemeId is allowed and only writes variables, but a SchemeId that
            // names no scheme is an error.
            if (!string.IsNullOrWhiteSpace(rule.SchemeId))
            {
                scheme = Scheme(rule.SchemeId);
                if (scheme == null) { plan.Error = "SF.Err.SchemeNotFound|" + rule.SchemeId; return plan; }
            }
            plan.Scheme = scheme;

            // الفحص المسبق: هل الاسم معروف أصلاً؟
            if (!string.IsNullOrWhiteSpace(rule.SkipRegex))
            {
                // The skip check renders with strict false and no allocation, so deciding
                // that a file is already named never takes a number.
                string basis = SfTemplate.Parse(string.IsNullOrWhiteSpace(rule.SkipSource)
                                                ? "{FileName}" : rule.SkipSource)
                               .Render(ctx, null, strict: false);
                // The check uses SkipSource, falling back to "{FileName}" when it is blank, and
                // runs before any counter is touched.
                if (SfRegex.IsMatch(rule.SkipRegex, basis))
                {
                    plan.AlreadyNamed = true;
                    // With UpdateVariablesIfNamed the rule still writes its variables, but never
                    // renames the file and never touches drawings.
                    if (!rule.UpdateVariablesIfNamed) { plan.SkipReason = "SF.Skip.AlreadyNamed"; return plan; }
                    // تحديث المتغيّرات بلا عمل تسمية
                    plan.Drawings = SfDrawingMode.None;
                    BuildVars(plan, rule, ctx);
                    // A variables-only pass that produces no writes is reported as a skip, not as
                    // an empty plan.
                    if (plan.Vars.Count == 0) plan.SkipReason = "SF.Skip.AlreadyNamed";
                    return plan;
                }
            }

            // العدّ
            if (scheme != null)
            {
                // Unlike ctx.Extension, this keeps the dot and the original case, and it is
                // appended unchanged to the new base.
                string ext = Path.GetExtension(file.Name ?? "");
                var tpl = SfTemplate.Parse(scheme.Pattern);
                string? newBase;
                if (tpl.HasCounter)
                {
                    // The scope is rendered strictly, so a missing value throws
                    // SfMissingValueException and ends as an "SF.Err.MissingValue|token" error.
                    plan.Scope = SfTemplate.Parse(scheme.CounterScope ?? "")
                                           .Render(ctx, null, strict: true);
                    var store = StoreFor(scheme);
                    // The request's description is the folder's relative path joined to the file
                    // name with a backslash.
                    var req = SfAllocRequest.For(scheme, plan.Scope,
                                  $"{file.Folder?.RelativePath}\\{file.Name}", User);
                    newBase = null;
                    // Null options give 200 attempts; zero or a negative setting still gives one
                    // attempt.
                    int limit = Math.Max(1, _s.Options?.MaxCollisionAttempts ?? 200);
                    for (int attempt = 0; attempt < limit; attempt++)
                    {
                        // Each attempt takes a fresh number. If rendering then throws, that number
                        // is released here before rethrowing, because it is not yet stored on the
                        // plan.
                        var alloc = store.Allocate(req);
                        string cand;
                        try { cand = tpl.Render(ctx, alloc, strict: true); }
                        catch { ReleaseQuiet(store, alloc); throw; }
                        // Numbers whose names collide go into Skipped and are not released. If the
                        // store hands out 41, 42 and 43 and names for the first two exist, Skipped
                        // is [41, 42] and Allocated is 43.
                        if (!Collides(rule.Collision, file, cand + ext))
                        {
                            plan.Allocated = alloc; newBase = cand; break;
                        }
                        plan.Skipped.Add(alloc.Number);
                    }
                    // When every attempt collides, no number is kept on the plan, and the numbers
                    // in Skipped stay taken.
                    if (newBase == null) { plan.Error = "SF.Err.TooManyCollisions"; return plan; }
                }
                else
                {
                    // Without a counter, the name is rendered once, and a collision is an error
                    // because no retry could change it.
                    newBase = tpl.Render(ctx, null, strict: true);
                    if (Collides(rule.Collision, file, newBase + ext))
                    { plan.Error = "SF.Err.NameExists|" + newBase + ext; return plan; }
                }

                // The name is checked after a number was taken, so an invalid result releases that
                // kept number.
                string? invalid = InvalidNameReason(newBase);
                if (invalid != null) { ReleaseQuiet(plan); plan.Error = invalid; return plan; }

                plan.NewBase = newBase;
                plan.NewName = newBase + ext;
                // The compare is ordinal, so a change of case alone counts as a rename.
                plan.Rename = rule.RenameFile &&
                              !string.Equals(plan.NewName, plan.OldName, StringComparison.Ordinal);
            }

            BuildVars(plan, rule, ctx);

            // A plan with no work and no error or skip reason is marked NothingToDo, so every plan
            // carries an outcome.
            if (!plan.HasWork && plan.Error == null && plan.SkipReason == null)
                plan.SkipReason = "SF.Skip.NothingToDo";
        }
        catch (SfMissingValueException mv)
        { ReleaseQuiet(plan); plan.Error = "SF.Err.MissingValue|" + mv.Token; }
        catch (FormatException fe)
        { ReleaseQuiet(plan); plan.Error = "SF.Err.BadTemplate|" + fe.Message; }
        catch (Exception ex)
        { ReleaseQuiet(plan); plan.Error = "SF.Err.Unexpected|" + ex.GetBaseException().Message; }
        // Every exception raised inside the try ends here as an Error of the form "key|detail"
        // with any kept number released; Plan itself does not throw for them.
        return plan;
    }

    /// <summary>أيكون الاسم المحسوب مستعملاً مسبقاً ضمن وضع التحقق <paramref name="mode"/>؟</summary>
    private bool Collides(SfCollision mode, ISfFile file, string fileName)
    {
        // Mode None turns off all checks.
        if (mode == SfCollision.None) return false;
        // The file's own current name, compared case-insensitively, never counts as taken.
        if (string.Equals(fileName, file.Name, StringComparison.OrdinalIgnoreCase)) return false;
        // Any mode other than None checks the file's sibling files.
        if (file.Folder != null && file.Folder.HasFile(fileName)) return true;
        // Only the Vault mode also asks the vault query, passing the file's own id to the query.
        return mode == SfCollision.Vault && _vault != null && _vault.FileNameExists(fileName, file.Id);
    }

    // ================ validity ================

    public static string? InvalidNameReason(string? name)
    {
        // Null, empty or whitespace names are rejected first.
        if (string.IsNullOrWhiteSpace(name)) return "SF.Err.EmptyName";
        // Path.GetInvalidFileNameChars depends on the platform the code runs on.
        if (name!.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return "SF.Err.InvalidChars|" + name;
        // A trailing dot or space is rejected, for example "Part." or "Part ".
        if (name.EndsWith(".", StringComparison.Ordinal) || name.EndsWith(" ", StringComparison.Ordinal))
            return "SF.Err.InvalidChars|" + name;
        // Plan checks the base name without its extension, so the 200-character limit applies to
        // the base.
        if (name.Length > 200) return "SF.Err.TooLong|" + name;
        return null;
    }

    // ================ variables ================

    private void BuildVars(SfPlan plan, SfRule rule, SfContext ctx)
    {
        // Cleared first, so running it again on the same plan replaces the earlier writes.
        plan.Vars.Clear();
        // With no file or no configurations, EachConfig writes produce nothing.
        IList<string> configs = plan.File?.Configurations ?? new List<string>();
        foreach (var a in rule.Variables ?? new List<SfVarAssign>())
        {
            if (string.IsNullOrWhiteSpace(a.Variable)) continue;
            // Each assignment renders on its own clone, so the extra tokens set below never leak
            // into the shared context.
            var local = ctx.Clone();
            local.Extra["NewName"] = plan.NewBase ?? ctx.FileName;
            local.Extra["NewFileName"] = plan.NewName ?? plan.OldName;
            local.Extra["OldName"] = Path.GetFileNameWithoutExtension(plan.OldName);
            local.Extra["OldFileName"] = plan.OldName;
            // Number is empty when nothing was allocated; otherwise it is whatever
            // SfAllocated.ToString returns.
            local.Extra["Number"] = plan.Allocated?.ToString() ?? "";
            var tpl = SfTemplate.Parse(a.Template ?? "");

            // Values are rendered non-strict, unlike the file name. FileAndEachConfig with
            // configurations "Default" and "Alt" yields three writes: one with Config "@" and one
            // for each configuration.
            if (a.Scope == SfVarScope.File || a.Scope == SfVarScope.FileAndEachConfig)
                plan.Vars.Add(new SfVarWrite { Variable = a.Variable.Trim(), Value = tpl.Render(local, plan.Allocated, strict: false), Config = "@" });

            // AllConfigs yields a single write flagged AllConfigs instead of one per
            // configuration.
            if (a.Scope == SfVarScope.AllConfigs)
                plan.Vars.Add(new SfVarWrite { Variable = a.Variable.Trim(), Value = tpl.Render(local, plan.Allocated, strict: false), Config = "@", AllConfigs = true });

            if (a.Scope == SfVarScope.EachConfig || a.Scope == SfVarScope.FileAndEachConfig)
            {
                foreach (string cfg in configs)
                {
                    // The configuration is set on a further clone, so templates can render
                    // differently for each configuration.
                    var lc = local.Clone(); lc.Config = cfg;
                    plan.Vars.Add(new SfVarWrite {
                        Variable = a.Variable.Trim(),
                        Value = tpl.Render(lc, plan.Allocated, strict: false),
                        Config = cfg });
                }
            }
        }
    }

    // ================ release ================

    public void Release(SfPlan plan)
    {
        // Public release respects Options.ReleaseOnFailure, which is treated as true when options
        // are null. Clearing Allocated makes a second call do nothing.
        if (plan?.Allocated == null || plan.Scheme == null || !(_s.Options?.ReleaseOnFailure ?? true)) return;
        // StoreFor is not wrapped here, so a missing serial store throws to the caller.
        ReleaseQuiet(StoreFor(plan.Scheme), plan.Allocated);
        plan.Allocated = null;
    }
    public void Release(SfFolderPlan plan)
    {
        if (plan?.Allocated == null || plan.Scheme == null || !(_s.Options?.ReleaseOnFailure ?? true)) return;
        ReleaseQuiet(StoreFor(plan.Scheme), plan.Allocated);
        plan.Allocated = null;
    }
    /// <summary>
    /// Used on planning failures; it ignores ReleaseOnFailure and swallows every error.
    /// </summary>
    private void ReleaseQuiet(SfPlan plan)
    {
        if (plan?.Allocated == null || plan.Scheme == null) return;
        try { ReleaseQuiet(StoreFor(plan.Scheme), plan.Allocated); } catch { }
        plan.Allocated = null;
    }
    private void ReleaseQuiet(SfFolderPlan plan)
    {
        if (plan?.Allocated == null || plan.Scheme == null) return;
        try { ReleaseQuiet(StoreFor(plan.Scheme), plan.Allocated); } catch { }
        plan.Allocated = null;
    }
    private static void ReleaseQuiet(ISfCounterStore store, SfAllocated? a)
    {
        // Only releasable numbers go back, and only to stores that can release; store errors are
        // swallowed.
        if (a == null || !a.Releasable || store == null || !store.CanRelease) return;
        try { store.Release(a.Counter, a.Scope, a.Number); } catch { }
    }

    // ================ folders ================

    /// <summary>هل يُسمح بهذا القالب تحت هذا المجلّد؟</summary>
    public static bool ParentAllowed(SfFolderTemplate t, ISfFolder parent)
    {
        // A null parent is never allowed. Each regex is optional, and every one that is set must
        // match.
        if (parent == null) return false;
        if (!string.IsNullOrWhiteSpace(t.ParentNameRegex) &&
            !SfRegex.IsMatch(t.ParentNameRegex, parent.Name)) return false;
        if (!string.IsNullOrWhiteSpace(t.ParentPathRegex) &&
            !SfRegex.IsMatch(t.ParentPathRegex, parent.RelativePath)) return false;
        return true;
    }

    public SfFolderPlan PlanFolder(SfFolderTemplate t, ISfFolder parent,
                                   IDictionary<string, string>? inputs)
    {
        var plan = new SfFolderPlan { Template = t };
        try
        {
            // parent?.Name keeps the message from throwing when parent is null.
            if (!ParentAllowed(t, parent))
            { plan.Error = "SF.Err.ParentNotAllowed|" + parent?.Name; return plan; }
            // Unlike file rules, a folder template must name an existing scheme.
            var scheme = Scheme(t.SchemeId);
            if (scheme == null) { plan.Error = "SF.Err.SchemeNotFound|" + t.SchemeId; return plan; }
            plan.Scheme = scheme;

            var ctx = BuildContext(parent, null);
            // Inputs override any earlier values with the same key; null values become empty
            // strings.
            if (inputs != null) foreach (var kv in inputs) ctx.Inputs[kv.Key] = kv.Value ?? "";

            var tpl = SfTemplate.Parse(scheme.Pattern);
            string? name = null;
            if (tpl.HasCounter)
            {
                plan.Scope = SfTemplate.Parse(scheme.CounterScope ?? "")
                                       .Render(ctx, null, true);
                var store = StoreFor(scheme);
                var req = SfAllocRequest.For(scheme, plan.Scope,
                              $"{parent.RelativePath}\\{t.MenuTitle ?? t.Id}", User);
                int limit = Math.Max(1, _s.Options?.MaxCollisionAttempts ?? 200);
                for (int attempt = 0; attempt < limit; attempt++)
                {
                    var alloc = store.Allocate(req);
                    string cand;
                    try { cand = tpl.Render(ctx, alloc, true); }
                    catch { ReleaseQuiet(store, alloc); throw; }
                    // Folder names are checked only against the parent's existing subfolders; the
                    // vault is never queried here.
                    if (!parent.HasSubFolder(cand))
                    { plan.Allocated = alloc; name = cand; break; }
                    plan.Skipped.Add(alloc.Number);
                }
                if (name == null) { plan.Error = "SF.Err.TooManyCollisions"; return plan; }
            }
            else
            {
                name = tpl.Render(ctx, null, true);
                if (parent.HasSubFolder(name))
                { plan.Error = "SF.Err.NameExists|" + name; return plan; }
            }

            string? invalid = InvalidNameReason(name);
            if (invalid != null) { ReleaseQuiet(plan); plan.Error = invalid; return plan; }

            plan.Name = name;
            // The new name is exposed as both Name and NewName. Captures are rebuilt from a
            // virtual folder so folder patterns see the new folder as if it already existed.
            var subCtx = ctx.Clone();
            subCtx.Extra["NewName"] = name; subCtx.Extra["Name"] = name;
            subCtx.Extra["Number"] = plan.Allocated?.ToString() ?? "";
            subCtx.Captures = SfCaptures.FromFolders(new SfVirtualFolder(name, parent), _s.FolderPatterns);

            // One subfolder path per line; blank lines are dropped.
            foreach (var raw in (t.SubFolders ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Outer spaces and slashes are trimmed, so " Docs\Drawings\ " becomes
                // "Docs\Drawings".
                string path = SfTemplate.Parse(raw.Trim()).Render(subCtx, plan.Allocated, false).Trim().Trim('\\', '/');
                if (path.Length == 0) continue;
                // Every path segment must pass the same name check, and one bad segment fails the
                // whole plan.
                if (path.Split('\\', '/').Any(p => InvalidNameReason(p.Trim()) != null))
                { plan.Error = "SF.Err.InvalidChars|" + path; ReleaseQuiet(plan); return plan; }
                plan.SubFolders.Add(path);
            }

            // Keys are the trimmed variable names, so a later assignment to the same name
            // overwrites an earlier one.
            foreach (var a in t.FolderVariables ?? new List<SfVarAssign>())
            {
                if (string.IsNullOrWhiteSpace(a.Variable)) continue;
                plan.Vars[a.Variable.Trim()] = SfTemplate.Parse(a.Template ?? "")
                                              .Render(subCtx, plan.Allocated, false);
            }
        }
        catch (SfMissingValueException mv)
        { ReleaseQuiet(plan); plan.Error = "SF.Err.MissingValue|" + mv.Token; }
        catch (FormatException fe)
        { ReleaseQuiet(plan); plan.Error = "SF.Err.BadTemplate|" + fe.Message; }
        catch (Exception ex)
        { ReleaseQuiet(plan); plan.Error = "SF.Err.Unexpected|" + ex.GetBaseException().Message; }
        return plan;
    }
}

/// <summary>مجلّدٌ وهميّ له اسمٌ ومسار ولا هويّة له؛ يكفي لالتقاط القيم من الأسماء والمسارات.</summary>
internal sealed class SfVirtualFolder : ISfFolder
{
    /// <summary>
    /// Id is 0; it has no variables, no files and no subfolders. Its RelativePath is the parent's
    /// path and the name joined by a backslash, or just the name when the parent has no path.
    /// </summary>
    public SfVirtualFolder(string name, ISfFolder? parent) { Name = name; Parent = parent; }
    public int Id => 0;
    public string Name { get; }
    public string RelativePath
    {
        get
        {
            if (!string.IsNullOrEmpty(Parent?.RelativePath)) return Parent!.RelativePath + "\\" + Name;
            return Name;
        }
    }
    public ISfFolder? Parent { get; }
    public string? Var(string name) => null;
    public bool HasFile(string fileName) => false;
    public bool HasSubFolder(string name) => false;
}
}
