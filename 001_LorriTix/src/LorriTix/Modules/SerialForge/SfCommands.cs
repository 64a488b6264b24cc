/*
 * Numbers selected PDM files and creates folders from templates, both from menu commands and from
 * add and state-change hooks. Settings are loaded per vault into a 30-second cache keyed by vault
 * name, and the settings window clears that cache when it closes. Naming asks the engine for a
 * plan for each file, and ProcessPlan applies it through SfExecutor and reports the outcome
 * through callbacks; if applying fails, the plan is handed back to the engine's Release. NewFolder
 * plans twice: once to preview, and once more after confirmation for the real allocation. OnHook
 * routes PostAdd, PreState and PostState commands to RunHook, which gathers failures and may set
 * ctx.Cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EPDM.Interop.epdm;
using LorriTix.Host;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Core.UI;
using Sofa.Pdm;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>
    /// SerialForge'un komutları ve kancaları. Kural mantığı <see cref="SfNamingEngine"/> ve <see cref="SfRuleMatcher"/> içindedir.
    /// </summary>
    internal static class SfCommands
    {
        // Ayarlar kasa başına kısa bir süre önbellekte tutulur; yönetici kaydedince önbellek temizlenir.
        private static readonly Dictionary<string, (SfSettings, DateTime)> Cache =
            new Dictionary<string, (SfSettings, DateTime)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An entry stored at 10:00:00 is served until just before 10:00:30, unless the caller asks
        /// for fresh settings.
        /// </summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);

        /// <summary>
        /// With fresh set, the cache is not read but the newly loaded settings are still stored.
        /// The key is the vault name, or "?" when reading it throws or yields null, so such vaults
        /// share one entry.
        /// </summary>
        public static SfSettings Settings(PdmContext ctx, bool fresh = false)
        {
            string key = Safe(() => ctx.Vault.Name) ?? "?";
            // Loading happens inside the lock, so concurrent callers for a stale key wait for one
            // load instead of loading in parallel.
            lock (Cache)
            {
                (SfSettings, DateTime) c;
                // The age test uses UtcNow on both sides, so clock zone changes do not extend or
                // shorten the 30 seconds.
                if (!fresh && Cache.TryGetValue(key, out c) && DateTime.UtcNow - c.Item2 < CacheTtl) return c.Item1;
                var s = SfDefaults.Load(ctx.Settings, L.IsTurkish);
                Cache[key] = (s, DateTime.UtcNow);
                return s;
            }
        }

        /// <summary>
        /// Clears the entries of every vault, not only the current one.
        /// </summary>
        public static void Invalidate() { lock (Cache) Cache.Clear(); }

        /// <summary>
        /// Any exception becomes default(T), which is null for reference types; callers pair it
        /// with ?? to supply a fallback.
        /// </summary>
        private static T Safe<T>(Func<T> f) { try { return f(); } catch { return default(T); } }

        /// <summary>"anahtar|ek" biçimindeki metni çevirir; ek yoksa anahtar düz çevrilir.</summary>
        private static string TranslateKeyAndDetail(string keyAndDetail)
        {
            if (string.IsNullOrEmpty(keyAndDetail)) return "";
            // Only the first '|' splits: "SF.Err.X|a|b" becomes key "SF.Err.X" with detail "a|b".
            int p = keyAndDetail.IndexOf('|');
            return p >= 0 ? L.F(keyAndDetail.Substring(0, p), keyAndDetail.Substring(p + 1)) : L.T(keyAndDetail);
        }

        /// <summary>İçeride "anahtar|ek" olarak taşınan bir iptal sebebini listede okunur yapar.</summary>
        public static string Describe(string keyAndDetail) { return TranslateKeyAndDetail(keyAndDetail); }

        // --- Numaralandır ----------------------------------------------------

        /// <summary>Seçili dosyalara SerialForge kuralını uygula ve numaralandır; önce kullanıcıdan onay alınır.</summary>
        public static void NameFiles(PdmContext ctx)
        {
            // Fresh settings mean a permission or rule change saved moments ago applies now, not
            // after up to 30 seconds.
            var s = Settings(ctx, true);
            if (!PdmVault.IsAllowed(ctx.Vault, s.Triggers.MenuUsers, s.Triggers.MenuGroups))
            {
                Msg.Warn(L.T("SF.NotAuthorized"));
                return;
            }

            var files = SfPdm.Files(ctx.Vault, ctx.Data);
            if (files.Count == 0) { Msg.Info(L.T("Pdm.NoSelection")); return; }

            // Doğrudan numaralandırıyoruz; önizleme ayrı bir komut.
            if (!Msg.Confirm(L.F("SF.NameConfirm", files.Count))) return;

            // Preview also ends up here, so both paths share one naming loop.
            RunNaming(ctx, s, files);
        }

        /// <summary>Dosyaları bir iş içinde sırayla numaralandırır; değişen klasörler sonda yenilenir.</summary>
        public static void RunNaming(PdmContext ctx, SfSettings s, List<(IEdmFile5, IEdmFolder5)> files)
        {
            // The flag is false here, as in RunHook and NewFolder's second plan; these are the
            // engines whose plans are passed to Release when applying fails.
            var engine = SfPdm.CreateEngine(s, ctx.Vault, ctx.ParentWnd, false);
            var exec = new SfExecutor(ctx.Vault, s.Options, ctx.ParentWnd);
            // The set ignores case, so each folder path is refreshed once however many selected
            // files share it.
            var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            JobRunner.Run(L.T("SF.Job.Naming"), job =>
            {
                job.Total = files.Count;
                foreach (var entry in files)
                {
                    var file = entry.Item1; var folder = entry.Item2;
                    job.Check();
                    string name = Safe(() => file.Name) ?? "?";
                    job.SetCurrent(name);
                    try
                    {
                        var plan = engine.Plan(new SfPdmFile(ctx.Vault, file, folder));
                        // Outcomes feed the job's Ok, Warn, Error and Skip lists, so the summary
                        // shows every file's result.
                        ProcessPlan(plan, exec, engine, job.Ok, job.Warn, job.Error, job.Skip);
                        // Klasör yenilemesi yazarken değil, iş bittikten sonra topluca yapılır.
                        if (folder != null) changed.Add(Safe(() => folder.LocalPath) ?? "");
                    }
                    catch (Exception ex) { job.Error(name, ex); }
                    // Step runs after the catch as well, so a failing file still advances the
                    // progress count.
                    job.Step(null);
                }
            }, !s.Options.ShowSummary, ctx.ParentWindow);
            // Refreshing only after the job ends keeps folder reloads out of the middle of the
            // writes.
            Refresh(ctx.Vault, changed);
        }

        /// <summary>Bir planı uygular ve sonucu bildirir; uygulama başarısızsa ayrılan numara iade edilir.</summary>
        internal static bool ProcessPlan(SfPlan plan, SfExecutor exec, SfNamingEngine engine,
            Action<string, string> ok, Action<string, string> warn, Action<string, string> error, Action<string, string> skip)
        {
            // The checks run in a fixed order: a plan error, then a skip reason, then applying. A
            // skip counts as success and returns true; false is returned only for a plan error or
            // a failed apply.
            string name = plan.OldName;
            if (plan.Error != null) { error(name, Describe(plan.Error)); return false; }
            if (plan.SkipReason != null) { skip(name, Describe(plan.SkipReason)); return true; }
            var r = exec.Apply(plan);
            // Release runs before the error is reported, so the engine gets the plan back even if
            // the error callback throws.
            if (!r.Ok) { engine.Release(plan); error(name, r.Error); return false; }
            // With Done = ["renamed", "drawing"] and Skipped = [5, 6], detail is "renamed ·
            // drawing · " plus the SkippedNumbers text filled with "5, 6".
            string detail = string.Join(" · ", r.Done)
                + (plan.Skipped.Count > 0 ? " · " + L.F("SF.Exec.SkippedNumbers", string.Join(", ", plan.Skipped)) : "");
            if (r.Warnings.Count > 0) warn(name, detail + " · " + string.Join("; ", r.Warnings));
            else ok(name, detail);
            return true;
        }

        /// <summary>Yenileme hataları yutulur.</summary>
        private static void Refresh(IEdmVault5 v, IEnumerable<string> folders)
        {
            // Empty paths come from folders whose LocalPath could not be read; they are dropped
            // here.
            foreach (var path in folders.Where(x => !string.IsNullOrEmpty(x)))
            {
                // A failing folder does not stop the remaining folders from being refreshed.
                try { v.RefreshFolder(path); } catch { }
            }
        }

        // --- Önizleme --------------------------------------------------------

        public static void Preview(PdmContext ctx)
        {
            // Unlike NameFiles, preview needs no permission; the permission only decides whether
            // the Apply option is offered.
            var s = Settings(ctx, true);
            var files = SfPdm.Files(ctx.Vault, ctx.Data);
            if (files.Count == 0) { Msg.Info(L.T("Pdm.NoSelection")); return; }
            // The flag is true, unlike the false used whenever a plan is actually applied.
            var engine = SfPdm.CreateEngine(s, ctx.Vault, ctx.ParentWnd, true);
            var rows = new List<SfPreviewRow>();
            foreach (var entry in files)
            {
                var file = entry.Item1; var folder = entry.Item2;
                try
                {
                    var pf = new SfPdmFile(ctx.Vault, file, folder);
                    var plan = engine.Plan(pf);
                    string drawings = "";
                    // Drawings are listed only when the file is renamed, the drawing mode is not
                    // None and the folder is known.
                    if (plan.Rename && plan.Drawings != SfDrawingMode.None && folder != null)
                    {
                        // Under any mode but All, only drawings with the same base name are
                        // listed, ignoring case: old "P-001.sldprt" matches "p-001.slddrw", shown
                        // as "p-001.slddrw → NEW.slddrw". If the drawing lookup throws, Safe
                        // yields null and the column stays empty.
                        string oldBase = Path.GetFileNameWithoutExtension(plan.OldName);
                        drawings = string.Join(", ", Safe(() => PdmRefs.Drawings(file, folder.ID))?
                            .Where(d => plan.Drawings == SfDrawingMode.All
                                || string.Equals(Path.GetFileNameWithoutExtension(d.Name ?? ""), oldBase, StringComparison.OrdinalIgnoreCase))
                            .Select(d => d.Name + " → " + plan.NewBase + Path.GetExtension(d.Name)) ?? Enumerable.Empty<string>());
                    }
                    // A failing file still gets a row, filled in by the catch, so the window lists
                    // the whole selection.
                    rows.Add(SfPreviewRow.From(plan, pf.Folder?.RelativePath, drawings));
                }
                catch (Exception ex) { rows.Add(new SfPreviewRow { File = Safe(() => file.Name), Status = L.T("SF.Pv.Error"), Detail = ex.GetBaseException().Message }); }
            }
            bool canApply = PdmVault.IsAllowed(ctx.Vault, s.Triggers.MenuUsers, s.Triggers.MenuGroups);
            var w = new SfPreviewWindow(rows, canApply);
            // Applying re-reads the settings and the selection and plans again; the preview plans
            // are not reused, so numbers shown in the window may differ from those applied.
            if (w.ShowDialogOwned(ctx.ParentWindow) == true && w.ApplyRequested)
                RunNaming(ctx, Settings(ctx, true), SfPdm.Files(ctx.Vault, ctx.Data));
        }

        // --- Yeni klasör -----------------------------------------------------

        public static void NewFolderPick(PdmContext ctx)
        {
            var s = Settings(ctx, true);
            var target = SfPdm.TargetFolder(ctx.Vault, ctx.Data, ctx.CurrentFolderId);
            if (target == null) { Msg.Info(L.T("Pdm.NoSelection")); return; }
            var pf = new SfPdmFolder(ctx.Vault, target, null);
            // Users and groups are not checked while building this list; NewFolder checks them
            // after a template is picked.
            var allowed = s.FolderTemplates.Where(t => t.Enabled && SfNamingEngine.ParentAllowed(t, pf)).ToList();
            if (allowed.Count == 0) { Msg.Info(L.F("SF.NoTemplateHere", target.Name)); return; }
            var titles = allowed.Select(SfDefaults.MenuTitle).ToList();
            var f = FormDialog.Ask(L.T("SF.Cmd.NewFolder"), new[]
            {
                new FormField { Key = "t", Label = L.T("SF.Template"), Kind = FieldKind.Combo, Options = titles, Value = titles[0] }
            });
            if (f == null) return;
            // The pick is found by title, so with duplicate titles the first matching template
            // wins; an unknown value gives -1 and nothing happens.
            int idx = titles.IndexOf(f["t"]);
            if (idx >= 0) NewFolder(ctx, allowed[idx].Id);
        }

        /// <summary>Verilen şablona göre seçili klasörün altında yeni bir klasör oluşturur.</summary>
        public static void NewFolder(PdmContext ctx, string templateId)
        {
            var s = Settings(ctx, true);
            // Settings are reloaded here, so a template disabled or removed since the pick is
            // reported as missing.
            var t = s.FolderTemplates.FirstOrDefault(x => string.Equals(x.Id, templateId, StringComparison.OrdinalIgnoreCase));
            if (t == null || !t.Enabled) { Msg.Warn(L.F("SF.TemplateMissing", templateId)); return; }
            if (!PdmVault.IsAllowed(ctx.Vault, t.Users, t.Groups)) { Msg.Warn(L.T("SF.NotAuthorized")); return; }
            var target = SfPdm.TargetFolder(ctx.Vault, ctx.Data, ctx.CurrentFolderId);
            if (target == null) { Msg.Info(L.T("Pdm.NoSelection")); return; }
            var tf = new SfPdmFolder(ctx.Vault, target, null);
            if (!SfNamingEngine.ParentAllowed(t, tf)) { Msg.Warn(L.F("SF.Err.ParentNotAllowed", target.Name)); return; }

            // Field values are trimmed and null becomes "", so the planner never sees null inputs.
            var inputs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var inputNames = SfRuleMatcher.SplitList(t.InputFields).ToList();
            if (inputNames.Count > 0)
            {
                var f = FormDialog.Ask(SfDefaults.MenuTitle(t), L.F("SF.InputDesc", target.Name), 520,
                    inputNames.Select(x => new FormField { Key = x, Label = x }).ToArray());
                if (f == null) return;
                foreach (string k in inputNames) inputs[k] = (f[k] ?? "").Trim();
            }
            // This plan only feeds the confirmation text; it is discarded afterwards.
            var previewEngine = SfPdm.CreateEngine(s, ctx.Vault, ctx.ParentWnd, true);
            // Önizlemedeki numara bayat olabilir; bilgilendirici. Gerçek ayırma aşağıda, onaydan SONRA yapılıyor.
            var previewPlan = previewEngine.PlanFolder(t, tf, inputs);
            // An input error stops before any dialog or allocation.
            if (previewPlan.Error != null) { Msg.Warn(Describe(previewPlan.Error)); return; }
            // Without the template's Confirm flag, creation proceeds straight after the inputs.
            if (t.Confirm && !Msg.Confirm(FolderSummary(target.Name, previewPlan, true) + "\n\n" + L.T("SF.FolderConfirm"))) return;

            // Numarayı onaydan sonra ayırmak için yeniden planlıyoruz.
            var engine = SfPdm.CreateEngine(s, ctx.Vault, ctx.ParentWnd, false);
            // Planning again after confirmation means no number is taken if the user cancels.
            var plan = engine.PlanFolder(t, tf, inputs);
            if (plan.Error != null) { Msg.Warn(Describe(plan.Error)); return; }

            List<string> warnings; IEdmFolder5 created;
            try { warnings = CreateFolder(ctx.Vault, target, plan, ctx.ParentWnd, out created); }
            catch (Exception ex)
            {
                // The allocated number is released only when creating the top folder throws;
                // subfolder and variable problems arrive as warnings instead.
                engine.Release(plan);
                Msg.Error(L.F("SF.FolderCreateFailed", plan.Name, PdmVault.Describe(ex)));
                return;
            }
            // Only the parent is refreshed, since the new folder lies inside it.
            Refresh(ctx.Vault, new[] { Safe(() => target.LocalPath) });
            // Warnings do not undo anything: the folder remains and the problems are listed beside
            // its name.
            if (warnings.Count > 0)
                Msg.Warn(L.F("SF.FolderCreatedWarn", plan.Name) + "\n\n" + string.Join("\n", warnings));
            else Msg.Info(L.F("SF.FolderCreated", plan.Name));
        }

        /// <summary>Klasör oluşturma + şablonun alt klasör ve değişkenleri.</summary>
        internal static List<string> CreateFolder(IEdmVault5 vault, IEdmFolder5 target, SfFolderPlan plan, int parentWnd, out IEdmFolder5 created)
        {
            // A null result is turned into an exception, so NewFolder's catch releases the number
            // in both failure cases.
            created = target.AddFolder(parentWnd, plan.Name, null);
            if (created == null) throw new InvalidOperationException(L.F("SF.FolderCreateFailed", plan.Name, ""));
            var warnings = new List<string>();
            // Each subfolder is attempted on its own, so one failure does not stop the rest.
            foreach (string sub in plan.SubFolders)
            {
                try { PdmFolders.EnsurePath(created, sub, parentWnd); }
                catch (Exception ex) { warnings.Add(sub + ": " + PdmVault.Describe(ex)); }
            }
            if (plan.Vars.Count > 0)
            {
                // WriteFolder's returned messages and any exception both end up in the same
                // warning list.
                try { warnings.AddRange(PdmVars.WriteFolder(vault, created.ID, plan.Vars)); }
                catch (Exception ex) { warnings.Add(PdmVault.Describe(ex)); }
            }
            // Out parameters cannot be captured in a lambda, so created is copied to a local
            // first.
            var fresh = created;
            Log.Info("SerialForge klasör oluşturuldu: " + Safe(() => fresh.LocalPath) + " (" + plan.Template?.Id + ", " + plan.Allocated + ")");
            return warnings;
        }

        /// <summary>
        /// When approx is set and a number was allocated, the name line gets the Approx label,
        /// because the real number is only taken after confirmation.
        /// </summary>
        private static string FolderSummary(string parent, SfFolderPlan p, bool approx)
        {
            var sb = new StringBuilder();
            sb.AppendLine(L.F("SF.FolderWillCreate", parent)).AppendLine();
            sb.AppendLine("  " + p.Name + @"\" + (approx && p.Allocated != null ? "   " + L.T("SF.Approx") : ""));
            foreach (string sub in p.SubFolders) sb.AppendLine("      " + sub + @"\");
            if (p.Vars.Count > 0)
            {
                sb.AppendLine();
                foreach (var kv in p.Vars) sb.AppendLine("  " + kv.Key + " = " + kv.Value);
            }
            // TrimEnd removes the final line break left by AppendLine.
            return sb.ToString().TrimEnd();
        }

        // --- Yönetim ---------------------------------------------------------

        public static void OpenSettings(PdmContext ctx)
        {
            var s = Settings(ctx, true);
            new SfSettingsWindow(SfDefaults.Clone(s), new SfAdminServices(ctx)).ShowDialogOwned(ctx.ParentWindow);
            // The cache is cleared whatever the dialog result, so the next Settings call reloads.
            Invalidate();
        }

        public static void OpenSeeding(PdmContext ctx)
        {
            var s = Settings(ctx, true);
            var target = SfPdm.TargetFolder(ctx.Vault, ctx.Data, ctx.CurrentFolderId);
            // Without a target folder, the seeding window gets "" as its path.
            new SfSeedWindow(s, new SfAdminServices(ctx), Safe(() => target?.LocalPath) ?? "")
                .ShowDialogOwned(ctx.ParentWindow);
        }

        // --- Durum kancası ---------------------------------------------------

        /// <summary>Ekleme sonrası ve durum geçişi kancaları.</summary>
        public static void OnHook(PdmContext ctx)
        {
            var cmdType = ctx.Cmd.meCmdType;
            // Hooks read the cache, so settings saved in the last 30 seconds may not apply yet.
            var s = Settings(ctx, false);
            bool silent = ctx.Cmd.mbSilentMode != 0;

            if (cmdType == EdmCmdType.EdmCmd_PostAdd)
            {
                var t = s.Triggers.PostAdd;
                if (t == null || !t.Enabled || !PdmVault.IsAllowed(ctx.Vault, t.Users, t.Groups)) return;
                // PostAdd files carry no state trigger, and cancelOnFailure is false, so an add is
                // never blocked.
                RunHook(ctx, s, SfPdm.Files(ctx.Vault, ctx.Data).Select(f => (f.Item1, f.Item2, (SfStateTrigger)null)).ToList(),
                    t.RuleIds, silent, false);
                return;
            }

            // Any other command type leaves ev null and the hook does nothing.
            SfHookEvent? ev = cmdType == EdmCmdType.EdmCmd_PostState ? SfHookEvent.PostState
                            : cmdType == EdmCmdType.EdmCmd_PreState ? SfHookEvent.PreState : (SfHookEvent?)null;
            if (ev == null) return;
            // Triggers without target states are dropped, since they could never match.
            var triggers = s.Triggers.StateTriggers.Where(x => x.Enabled && x.Event == ev && x.TargetStates != null && x.TargetStates.Count > 0).ToList();
            if (triggers.Count == 0) return;

            // Her dosya, hedef durumuna uyan ilk tetikleyicide toplanır; bir dosya yalnızca bir kez işlenir.
            var byTrigger = new Dictionary<SfStateTrigger, List<(IEdmFile5, IEdmFolder5, SfStateTrigger)>>();
            var seen = new HashSet<int>();
            foreach (EdmCmdData d in ctx.Data)
            {
                // The state text is compared with TargetStates after trimming both sides and
                // ignoring case.
                string state = d.mbsStrData2 ?? "";
                // Triggers are tried in settings order: if A (Approved, group X) precedes B
                // (Approved, everyone), a user outside X gets B.
                var trig = triggers.FirstOrDefault(x => x.TargetStates.Any(st => string.Equals(st.Trim(), state.Trim(), StringComparison.OrdinalIgnoreCase))
                                                        && PdmVault.IsAllowed(ctx.Vault, x.Users, x.Groups));
                if (trig == null) continue;
                foreach (var entry in SfPdm.Files(ctx.Vault, new[] { d }))
                {
                    // Dedup is by file ID, so a file appearing in several data entries is
                    // processed once.
                    if (!seen.Add(entry.Item1.ID)) continue;
                    List<(IEdmFile5, IEdmFolder5, SfStateTrigger)> list;
                    if (!byTrigger.TryGetValue(trig, out list)) byTrigger[trig] = list = new List<(IEdmFile5, IEdmFolder5, SfStateTrigger)>();
                    list.Add((entry.Item1, entry.Item2, trig));
                }
            }
            // Geçiş iptal edildiyse kalan tetikleyiciler çalıştırılmaz.
            foreach (var kv in byTrigger)
            {
                // Blocking is possible only for PreState and only when the trigger asks for it.
                RunHook(ctx, s, kv.Value, kv.Key.RuleIds, silent, ev == SfHookEvent.PreState && kv.Key.CancelOnFailure);
                // Once a trigger cancels, the remaining groups are not run.
                if (ctx.Cancel) return;
            }
        }

        /// <param name="cancelOnFailure">Doğruysa hata durumunda işlem engellenir. Yalnızca geçişten önceki
        /// olayda anlamlıdır.</param>
        private static void RunHook(PdmContext ctx, SfSettings s, List<(IEdmFile5, IEdmFolder5, SfStateTrigger)> files,
            List<string> ruleIds, bool silent, bool cancelOnFailure)
        {
            if (files.Count == 0) return;
            var engine = SfPdm.CreateEngine(s, ctx.Vault, ctx.ParentWnd, false);
            var exec = new SfExecutor(ctx.Vault, s.Options, ctx.ParentWnd);
            var failures = new List<string>();
            var warnings = new List<string>();
            foreach (var entry in files)
            {
                var file = entry.Item1; var folder = entry.Item2;
                try
                {
                    var plan = engine.Plan(new SfPdmFile(ctx.Vault, file, folder), ruleIds);
                    // Files that no rule covers are passed over without any log entry.
                    if (plan.SkipReason == "SF.Skip.NoRule") continue;
                    ProcessPlan(plan, exec, engine,
                        (n, m) => Log.Info("SerialForge kanca: " + n + " — " + m),
                        (n, m) => { warnings.Add(n + ": " + m); Log.Warn("SerialForge kanca: " + n + " — " + m); },
                        (n, m) => { failures.Add(n + ": " + m); Log.Error("SerialForge kanca: " + n + " — " + m); },
                        (n, m) => Log.Info("SerialForge kanca atlandı: " + n + " — " + m));
                }
                catch (Exception ex)
                {
                    // Exceptions outside ProcessPlan count as failures, so they can cancel the
                    // transition too.
                    failures.Add((Safe(() => file.Name) ?? "?") + ": " + ex.GetBaseException().Message);
                    Log.Error("SerialForge kanca hatası", ex);
                }
            }
            // ctx.Cancel is only ever set here, never cleared.
            if (failures.Count > 0 && cancelOnFailure)
            {
                ctx.Cancel = true;   // kural eşleşti ama uygulanamadı: geçişi iptal et
                Log.Warn("SerialForge: durum geçişi iptal edildi (" + failures.Count + " hata)");
            }
            // Silent mode hides the message but does not undo a cancellation.
            if (silent || (failures.Count == 0 && warnings.Count == 0)) return;
            // Each list shows at most 20 lines: with 25 failures, only the first 20 appear.
            string body = (failures.Count > 0 ? L.T(ctx.Cancel ? "SF.Hook.Cancelled" : "SF.Hook.Failed") + "\n\n" + string.Join("\n", failures.Take(20)) : "")
                        + (warnings.Count > 0 ? (failures.Count > 0 ? "\n\n" : "") + L.T("SF.Hook.Warnings") + "\n" + string.Join("\n", warnings.Take(20)) : "");
            // Any failure gives an error dialog; warnings alone give a warning dialog.
            if (failures.Count > 0) Msg.Error("SerialForge — " + body);
            else Msg.Warn("SerialForge — " + body);
        }
    }
}
