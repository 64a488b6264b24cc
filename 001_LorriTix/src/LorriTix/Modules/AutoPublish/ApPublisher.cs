/*
 * Publishes files from the vault by crossing sources, profiles and outputs. Run picks the profiles
 * whose trigger matches, then calls ProcessSource for each source. ProcessSource drops profiles
 * whose conditions, formats or last published version rule them out, skips checked-out files,
 * opens the latest document, and calls ProduceOutput per output. ProduceOutput expands
 * configurations and sheets, exports each to a temporary file, optionally stamps it, and puts it
 * into the vault. It also queues PDFs that DoMerge combines per profile after every source is
 * done. All steps report into the shared _result through Write, and the temp folder is removed
 * only after merging, since merge inputs live there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LorriTix.Modules.AutoPublish
{
    /// <summary>Otomatik yayın motoru — kaynaklar × profiller × çıktılar.
    /// COM'a dokunmaz; her şey arayüz/DTO ile geçer, bu yüzden birim test edilebilir.</summary>
    public sealed class ApPublisher
    {
        private readonly ApSettings _settings;
        private readonly IApVault _vault;
        private readonly IApExporter _exporter;
        private readonly IApLog _log;
        /// <summary>
        /// Per-run outcome: replaced at the start of each Run, and every helper adds counters,
        /// outputs and log entries to it.
        /// </summary>
        private ApRunResult _result;

        public ApPublisher(ApSettings settings, IApVault vault, IApExporter exporter, IApLog log)
        {
            // Null settings fall back to defaults, and the publisher keeps the result of Normalize
            // rather than the caller's object.
            _settings = (settings ?? new ApSettings()).Normalize();
            _vault = vault;
            _exporter = exporter;
            _log = log;
        }

        /// <summary>Bu tetiklemede profil çalışır mı?</summary>
        public static bool TriggerAllows(ApProfile p, ApRunOptions opt)
        {
            // Disabled profiles never run. A non-empty Profiles list narrows the run to those
            // names, compared case-insensitively; a null or empty list applies no name filter.
            if (!p.Enabled) return false;
            if (opt.Profiles != null && opt.Profiles.Count > 0
                && !opt.Profiles.Any(n => string.Equals(n, p.Name, StringComparison.OrdinalIgnoreCase))) return false;
            // Trigger names are compared exactly. "Task" and "Schedule" both use RunInTask, and
            // "Preview" admits every enabled profile. Any other or null trigger admits none. For
            // "Transition", states are trimmed and compared ignoring case, so " Approved" matches
            // "approved".
            switch (opt.Trigger)
            {
                case "Menu": return p.RunOnMenu;
                case "Task":
                case "Schedule": return p.RunInTask;
                case "Transition":
                    return p.RunOnTransition && p.States != null
                        && p.States.Any(s => string.Equals(s?.Trim(), opt.State?.Trim(), StringComparison.OrdinalIgnoreCase));
                case "Preview": return true;
                default: return false;
            }
        }

        public ApRunResult Run(IList<ApSource> sources, ApRunOptions opt)
        {
            opt = opt ?? new ApRunOptions();
            // The count is taken up front and serves as the total in every progress report.
            _result = new ApRunResult { Sources = sources != null ? sources.Count : 0 };
            var sw = Stopwatch.StartNew();
            // Without a caller folder, a fresh folder is made under the system temp path, named
            // from the first 12 hex digits of a GUID. A caller-supplied folder is deleted at the
            // end too unless temp files are kept.
            string temp = opt.TempFolder ?? Path.Combine(Path.GetTempPath(), "VeltaVio", "AutoPublish",
                Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(temp);

            var profiles = _settings.Profiles.Where(p => TriggerAllows(p, opt)).ToList();
            // Merge items are gathered per profile across all sources, so one merged PDF can span
            // many files.
            var merges = new Dictionary<ApProfile, List<(ApMergeItem item, ApSource src, ApTokenContext ctx)>>();

            try
            {
                // Returning here still runs the finally block, so Elapsed is set and the temp
                // folder is cleaned.
                if (profiles.Count == 0)
                {
                    Write(ApLogLevel.Warning, "", "No profile for trigger " + opt.Trigger);
                    return _result;
                }

                int i = 0;
                foreach (var src in sources ?? new List<ApSource>())
                {
                    // Cancellation is checked before each source; the loop stops and later sources
                    // are not processed.
                    if (_log != null && _log.IsCancelled) { _result.Cancelled = true; Write(ApLogLevel.Warning, "", "Cancelled"); break; }
                    _log?.Progress(i, _result.Sources, src.FileName);
                    try
                    {
                        // An exception from one source counts as a single failure and the loop
                        // moves on to the next source.
                        ProcessSource(src, profiles, opt, temp, merges);
                    }
                    catch (Exception x)
                    {
                        _result.Failed++;
                        Write(ApLogLevel.Error, src.FileName, x.GetBaseException().Message);
                    }
                    finally
                    {
                        // Each visited source is disposed whether it published, was skipped or
                        // failed.
                        src.Dispose();
                    }
                    i++;
                    _log?.Progress(i, _result.Sources, src.FileName);
                }

                // After a cancel no merged PDF is produced, since the collected set would be
                // incomplete.
                if (!_result.Cancelled)
                    foreach (var merge in merges) DoMerge(merge.Key, merge.Value, opt, temp);
            }
            finally
            {
                sw.Stop();
                _result.Elapsed = sw.Elapsed;
                // Deletion comes last because queued merge items point at files inside this
                // folder.
                if (!_settings.General.KeepTempFiles) TryDelete(temp);
            }
            return _result;
        }

        private void ProcessSource(ApSource src, List<ApProfile> profiles, ApRunOptions opt, string temp,
            Dictionary<ApProfile, List<(ApMergeItem item, ApSource src, ApTokenContext ctx)>> merges)
        {
            // Built once per source. With no vault, the root and user name stay null.
            var baseCtx = new ApTokenContext { Source = src, VaultRoot = _vault?.RootPath, UserName = _vault?.UserName };

            // Belgeyi açmadan önce koşulları ve biçimleri eliyorum.
            var jobs = new List<(ApProfile profile, List<ApOutput> outputs)>();
            foreach (var p in profiles)
            {
                // Each profile gets a context derived through With, carrying its own profile name
                // for condition matching.
                var ctx = baseCtx.With(null, null, 0);
                ctx.Profile = p.Name;
                if (!ApConditions.MatchesFile(p, ctx, _vault?.RootPath))
                { Write(ApLogLevel.Skipped, src.FileName, "[" + p.Name + "] conditions not met"); continue; }

                // Only enabled outputs whose format supports this source kind are kept. A profile
                // with none is dropped without a log entry.
                var outs = p.Outputs.Where(o => o.Enabled && ApFormats.Supports(o.Format, src.Kind)).ToList();
                if (outs.Count == 0) continue;

                // The unchanged check applies when the profile or the run asks for it, outside dry
                // runs and with a vault. For example, last 5 with version 5 skips the profile,
                // version 6 publishes, and last 0 means never published.
                if ((p.OnlyIfChanged || opt.OnlyIfChanged) && !opt.DryRun && _vault != null)
                {
                    var last = _vault.LastPublishedVersion(p.Name, src);
                    if (last > 0 && last >= src.Version)
                    { Write(ApLogLevel.Skipped, src.FileName, "[" + p.Name + "] unchanged since v" + last); continue; }
                }
                jobs.Add((p, outs));
            }
            // A source with no remaining job counts as one skip, however many profiles were
            // dropped.
            if (jobs.Count == 0) { _result.Skipped++; return; }

            // Kilitlenmiş dosyayı özellikle atlıyoruz; aksi hâlde başkasının düzenlediği sürüme takılır.
            if (!string.IsNullOrEmpty(src.LockedBy) && _settings.General.SkipLockedSources)
            { _result.Skipped++; Write(ApLogLevel.Warning, src.FileName, "Checked out by " + src.LockedBy + " — skipped"); return; }

            IApDocument doc = null;
            try
            {
                // A dry run never fetches or opens the file, so doc stays null and configuration
                // lists come from the source instead.
                if (!opt.DryRun)
                {
                    // En son sürüm için kasadan çekiyorum; aksi hâlde elimizdeki sürümden üretiriz.
                    var latest = _vault.GetLatest(src);
                    // An empty answer from GetLatest keeps the existing local path.
                    if (!string.IsNullOrEmpty(latest)) src.LocalPath = latest;
                    doc = _exporter.Open(src.LocalPath);
                }

                foreach (var job in jobs)
                {
                    var p = job.profile;
                    var outs = job.outputs;
                    // The failure count is recorded so the profile is marked published only when
                    // its outputs added no new failure.
                    int failedBefore = _result.Failed;
                    foreach (var o in outs)
                    {
                        // Cancelling mid-source returns without marking the current profile; the
                        // finally block still disposes the document.
                        if (_log != null && _log.IsCancelled) { _result.Cancelled = true; return; }
                        ProduceOutput(src, p, o, doc, baseCtx, opt, temp, merges);
                    }
                    // A failure to record the publish is only a warning and does not count as
                    // failed.
                    if (!opt.DryRun && _result.Failed == failedBefore)
                        try { _vault.MarkPublished(p.Name, src); }
                        catch (Exception x) { Write(ApLogLevel.Warning, src.FileName, "Ledger: " + x.Message); }
                }
            }
            finally
            {
                // Dispose errors are swallowed so they cannot replace an exception already thrown
                // by the export loop.
                try { if (doc != null) doc.Dispose(); } catch { }
            }
        }

        /// <summary>Bir çıktı için hangi konfigürasyonların üretileceği.</summary>
        public List<string> ResolveConfigs(ApOutput output, ApSource src, IApDocument doc, ApProfile profile, ApTokenContext ctx)
        {
            // Drawings and formats without configuration support yield a single empty name,
            // meaning no configuration.
            if (src.Kind == ApDocKind.Drawing || !ApFormats.SupportsConfigs(output.Format))
                return new List<string> { "" };

            // The opened document's list is preferred. Otherwise the source's list is used, and an
            // empty list if both are null.
            var all = doc != null ? doc.Configurations : src.Configurations;
            if (all == null) all = src.Configurations ?? new List<string>();
            var active = doc != null ? doc.ActiveConfiguration : null;
            if (active == null) active = "";

            List<string> list;
            // A null mode means "active", and any unrecognized mode behaves like "active".
            string mode = (output.Configs ?? "Active").ToLowerInvariant();
            switch (mode)
            {
                case "all":    list = all.ToList(); break;
                // A blank filter keeps every configuration, and an invalid pattern keeps none.
                case "filter": list = all.Where(c => SafeRegex(c, output.ConfigFilter)).ToList(); break;
                default:       list = new List<string> { active }; break;
            }
            // Hariç tutma yalnızca toplu dağıtımda anlamlı; "etkin yapılandırmayı yayınla" seçtiysen
            // kullanıcı oraya baktığını yayınlamak istiyor.
            if ((mode == "all" || mode == "filter")
                && !string.IsNullOrWhiteSpace(_settings.General.ExcludeConfigPattern))
                list = list.Where(c => !SafeRegex(c, _settings.General.ExcludeConfigPattern)).ToList();
            // With no document, as in a dry run, an empty result falls back to the active name,
            // which is then "". For example, filter "^X" over ["A","B"] gives [""].
            if (list.Count == 0 && doc == null) list.Add(active);
            // Each configuration must also pass the profile's conditions, using a context carrying
            // that name; Distinct removes repeated names.
            return list.Where(c => ApConditions.MatchesConfig(profile, ctx.With(c, null, 0), _vault?.RootPath))
                       .Distinct().ToList();
        }

        private void ProduceOutput(ApSource src, ApProfile profile, ApOutput output, IApDocument doc,
            ApTokenContext baseCtx, ApRunOptions opt, string temp,
            Dictionary<ApProfile, List<(ApMergeItem, ApSource, ApTokenContext)>> merges)
        {
            // The base context gains the profile and format so every token rendered below can use
            // them.
            var ctx0 = baseCtx.With(null, null, 0);
            ctx0.Profile = profile.Name;
            ctx0.Format = output.Format;

            var configs = ResolveConfigs(output, src, doc, profile, ctx0);
            // No matching configuration is logged as skipped but changes no counter.
            if (configs.Count == 0)
            { Write(ApLogLevel.Skipped, src.FileName, "[" + profile.Name + "/" + output.Format + "] no matching configuration"); return; }

            // Per-sheet output applies only to drawings whose format allows it. Otherwise a single
            // null sheet stands for the whole document. Per-sheet without a document gives one ""
            // sheet, numbered 1.
            bool perSheet = output.PerSheet && src.Kind == ApDocKind.Drawing && ApFormats.SupportsPerSheet(output.Format);
            var sheets = perSheet ? (doc != null ? doc.Sheets : null) : new List<string> { null };
            if (sheets == null) sheets = new List<string> { "" };

            string ext = ApFormats.Extension(output.Format, src.Kind, output);
            bool isPdf = string.Equals(output.Format, "PDF", StringComparison.OrdinalIgnoreCase);
            // Flat formats are checked per configuration for sheet metal, and only when a document
            // is open.
            bool isFlat = new[] { "FLATDXF", "FLATDWG" }.Contains((output.Format ?? "").ToUpperInvariant());

            foreach (var cfg in configs)
            {
                if (isFlat && doc != null)
                {
                    bool sm;
                    // An error while checking counts as a failure for that configuration. A
                    // non-sheet-metal result is logged as skipped without a counter.
                    try { sm = doc.IsSheetMetal(cfg); }
                    catch (Exception x) { _result.Failed++; Write(ApLogLevel.Error, src.FileName + " [" + cfg + "]", output.Format + ": " + x.GetBaseException().Message); continue; }
                    if (!sm) { Write(ApLogLevel.Skipped, src.FileName, "[" + output.Format + "] not sheet metal" + (string.IsNullOrEmpty(cfg) ? "" : " (" + cfg + ")")); continue; }
                }
                for (int si = 0; si < sheets.Count; si++)
                {
                    var sheet = sheets[si];
                    // Sheet numbers are 1-based, and 0 means the whole document.
                    var ctx = ctx0.With(cfg, sheet ?? "", sheet == null ? 0 : si + 1);
                    string what = src.FileName + (string.IsNullOrEmpty(cfg) ? "" : " [" + cfg + "]") + (sheet == null ? "" : " {" + sheet + "}");
                    try
                    {
                        string name = ApNaming.FileName(output.NameTemplate, ctx, ext, perSheet, configs.Count > 1);
                        string folder = ApNaming.Folder(output.TargetFolder, ctx, src.FolderPath, _vault?.RootPath);
                        string target = Path.Combine(folder, name);

                        // A dry run counts the planned target as produced and lists it without
                        // exporting anything.
                        if (opt.DryRun)
                        { _result.Produced++; _result.Outputs.Add(target); Write(ApLogLevel.Info, what, output.Format + " → " + target); continue; }

                        // Each export gets its own GUID subfolder, so equal file names from
                        // different outputs or sheets do not overwrite each other in temp.
                        string tmp = Path.Combine(temp, Guid.NewGuid().ToString("N").Substring(0, 8), name);
                        Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                        doc.Export(new ApExportRequest
                        {
                            Format = output.Format, OutputPath = tmp, Config = cfg, Sheet = sheet,
                            Kind = src.Kind, Output = output
                        });
                        // Throwing here routes a silent export failure into the catch below, which
                        // counts it as failed.
                        if (!File.Exists(tmp)) throw new ApException("Export produced no file");

                        // Stamping needs a PDF output with stamping on and the profile's stamp
                        // enabled; it changes the temp file before upload.
                        if (isPdf && output.Stamp && profile.Stamp.Enabled)
                            ApPdf.Stamp(tmp, profile.Stamp, ctx.Render);

                        var req = new ApPutRequest
                        {
                            Source = src, TempFile = tmp, Folder = folder, FileName = name,
                            Comment = ctx.Render(profile.CommentTemplate), Overwrite = output.Overwrite
                        };
                        if (profile.LinkToSource) req.LinkSources.Add(src);
                        // Variables with a blank target are ignored. A later variable with the
                        // same trimmed target overwrites an earlier one.
                        foreach (var v in profile.Variables.Where(v => !string.IsNullOrWhiteSpace(v.Target)))
                            req.Variables[v.Target.Trim()] = ctx.Render(v.Template);

                        var put = _vault.Put(req);
                        // An existing file left in place counts as skipped; every other put action
                        // counts as produced.
                        if (put.Action == "Skipped")
                        { _result.Skipped++; Write(ApLogLevel.Skipped, what, output.Format + " exists: " + put.Path); }
                        else
                        { _result.Produced++; _result.Outputs.Add(put.Path); Write(ApLogLevel.Ok, what, output.Format + " " + put.Action + ": " + put.Path); }

                        // The temp file is queued even when the put was skipped, and it must still
                        // exist when DoMerge runs.
                        if (isPdf && output.Merge && profile.Merge.Enabled)
                        {
                            List<(ApMergeItem, ApSource, ApTokenContext)> l;
                            if (!merges.TryGetValue(profile, out l)) merges[profile] = l = new List<(ApMergeItem, ApSource, ApTokenContext)>();
                            l.Add((new ApMergeItem { Path = tmp, Bookmark = ctx.Render(profile.Merge.BookmarkTemplate) }, src, ctx));
                        }
                    }
                    catch (Exception x)
                    { _result.Failed++; Write(ApLogLevel.Error, what, output.Format + ": " + x.GetBaseException().Message); }
                }
            }
        }

        /// <summary>
        /// Combines one profile's queued PDFs into a single file and puts it into the vault; any
        /// error counts as one failure for the whole merge.
        /// </summary>
        private void DoMerge(ApProfile profile, List<(ApMergeItem item, ApSource src, ApTokenContext ctx)> items,
            ApRunOptions opt, string temp)
        {
            if (items.Count == 0) return;
            try
            {
                // With "Name" order, items sort by rendered bookmark, ignoring case in the current
                // culture. Otherwise they keep production order: source, then profile output,
                // configuration and sheet.
                var ordered = string.Equals(profile.Merge.Order, "Name", StringComparison.OrdinalIgnoreCase)
                    ? items.OrderBy(i => i.item.Bookmark, StringComparer.CurrentCultureIgnoreCase).ToList() : items;
                var first = ordered[0];
                // The first item supplies the naming context. Count becomes the number of merged
                // files, and the sheet fields are cleared so names describe the whole set.
                var ctx = first.ctx.With(null, null, 0);
                ctx.Count = ordered.Count;
                ctx.Sheet = ""; ctx.SheetNo = 0;

                string name = ApNaming.FileName(profile.Merge.NameTemplate, ctx, ".pdf", false, false);
                string folder = ApNaming.Folder(profile.Merge.TargetFolder, ctx, first.src.FolderPath, _vault?.RootPath);
                string tmp = Path.Combine(temp, "merge-" + Guid.NewGuid().ToString("N").Substring(0, 8), name);

                var warnings = new List<string>();
                // Merge returns the page count, and its warnings are logged under the merged
                // file's name.
                int pages = ApPdf.Merge(ordered.Select(i => i.item), tmp, warnings);
                foreach (var w in warnings) Write(ApLogLevel.Warning, name, w);

                // The merged file always replaces an existing one, whatever the outputs' own
                // overwrite setting.
                var req = new ApPutRequest
                {
                    Source = first.src, TempFile = tmp, Folder = folder, FileName = name,
                    Comment = ctx.Render(profile.CommentTemplate), Overwrite = "Replace"
                };
                // Sources are de-duplicated, so a source with several merged sheets is linked
                // once.
                if (profile.Merge.LinkToSources) req.LinkSources.AddRange(ordered.Select(i => i.src).Distinct());
                var put = _vault.Put(req);
                _result.Produced++; _result.Outputs.Add(put.Path);
                Write(ApLogLevel.Ok, name, "Merged PDF (" + ordered.Count + " files, " + pages + " pages) " + put.Action + ": " + put.Path);
            }
            catch (Exception x) { _result.Failed++; Write(ApLogLevel.Error, "[" + profile.Name + "] merge", x.GetBaseException().Message); }
        }

        private void Write(ApLogLevel level, string item, string message)
        {
            // Entries are kept only while a run result exists. Errors from the external log are
            // swallowed so logging cannot abort a run.
            if (_result != null) _result.Entries.Add(new ApLogEntry { Level = level, Item = item, Message = message });
            try { _log?.Write(level, item, message); } catch { }
        }

        private static bool SafeRegex(string value, string pattern)
        {
            // A blank pattern matches everything, and a null value is tested as "". Matching
            // ignores case with a one-second timeout, and an invalid pattern counts as no match.
            if (string.IsNullOrWhiteSpace(pattern)) return true;
            try { return System.Text.RegularExpressions.Regex.IsMatch(value ?? "", pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase,
                TimeSpan.FromSeconds(1)); }
            catch (ArgumentException) { return false; }
        }
        /// <summary>
        /// Removes the folder recursively and ignores any error.
        /// </summary>
        private static void TryDelete(string dir) { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { } }
    }
}
