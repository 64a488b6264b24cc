/*
 * Handles the PDM scheduled-task commands for AutoPublish. Handles reports which command types
 * belong here, and Dispatch routes them. Setup registers a menu command and shows a setup page,
 * whose choices are stored as task variables when the dialog is confirmed with OK. Launch records
 * who started the task. Run gathers files from the selection or a scheduled folder, publishes them
 * through ApPublisher with an ApSwExporter, saves Excel and text reports and sets the final task
 * status; Details shows that report. ApTaskLog and ApJobLog adapt the publisher's logging,
 * progress and cancellation to a task instance and a job context.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EPDM.Interop.epdm;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Core.UI;
using Sofa.Core.Settings;
using Sofa.Pdm;
using LorriTix.Host;

namespace LorriTix.Modules.AutoPublish
{
    /// <summary>
    /// PDM zamanlanmış görevi: kurulum sayfası (profiller, yalnız değişenler, zamanlanmış klasör), çalıştırma ve ayrıntılar.
    /// </summary>
    internal static class ApTask
    {
        /// <summary>
        /// Task variable names. Profiles holds a ';'-joined list, OnlyChanged holds "1" or "0", and
        /// LastLog holds the Excel report path.
        /// </summary>
        public const string VarProfiles = "SofaAP.Profiles";
        public const string VarOnlyChanged = "SofaAP.OnlyChanged";
        public const string VarFolder = "SofaAP.Folder";
        public const string VarLastLog = "SofaAP.LastLog";
        public const string VarLaunchedBy = "SofaAP.LaunchedBy";

        /// <summary>
        /// Created by OnSetup and taken by OnSetupButton, so exactly one setup page lives between
        /// those two commands.
        /// </summary>
        private static ApTaskSetupPage _page;

        public static bool Handles(EdmCmdType t)
        {
            return t == EdmCmdType.EdmCmd_TaskSetup || t == EdmCmdType.EdmCmd_TaskSetupButton
                || t == EdmCmdType.EdmCmd_TaskDetails || t == EdmCmdType.EdmCmd_TaskRun
                || t == EdmCmdType.EdmCmd_TaskLaunch || t == EdmCmdType.EdmCmd_TaskLaunchButton;
        }

        /// <summary>
        /// EdmCmd_TaskLaunchButton passes Handles, but no case here matches it, so it does nothing.
        /// </summary>
        public static void Dispatch(PdmContext ctx)
        {
            switch (ctx.Cmd.meCmdType)
            {
                case EdmCmdType.EdmCmd_TaskSetup: OnSetup(ctx); break;
                case EdmCmdType.EdmCmd_TaskSetupButton: OnSetupButton(ctx); break;
                case EdmCmdType.EdmCmd_TaskDetails: OnDetails(ctx); break;
                case EdmCmdType.EdmCmd_TaskLaunch: OnLaunch(ctx); break;
                case EdmCmdType.EdmCmd_TaskRun: OnRun(ctx); break;
            }
        }

        /// <summary>
        /// Reads the "AutoPublish" settings section and normalizes it before use.
        /// </summary>
        private static ApSettings Load(PdmContext ctx) { return SettingsStore.Load<ApSettings>(ctx.Settings, "AutoPublish").Normalize(); }

        private static void OnSetup(PdmContext ctx)
        {
            var p = ctx.Cmd.mpoExtra as IEdmTaskProperties;
            if (p == null) { Log.Warn("AutoPublish TaskSetup: IEdmTaskProperties yok"); return; }
            p.TaskFlags = 30;
            var s = Load(ctx);
            // A blank configured menu text falls back to the localized default.
            var menu = string.IsNullOrWhiteSpace(s.General.TaskMenuText) ? Sofa.Core.Localization.L.T("AP.Task.MenuText") : s.General.TaskMenuText;
            p.SetMenuCmds(new[]
            {
                new EdmTaskMenuCmd { mlCmdID = 1, mbsMenuString = menu, mbsStatusBarHelp = Sofa.Core.Localization.L.T("AP.Task.MenuHelp"), mlEdmMenuFlags = (int)EdmMenuFlags.EdmMenu_OnlyFiles }
            });
            // A repeated setup disposes the previous page before replacing it, ignoring any
            // dispose error.
            try { _page?.Dispose(); } catch { }
            _page = new ApTaskSetupPage(ctx.Vault, ctx.Settings);
            // Stored task values prefill the page. OnlyChanged counts as set only for the exact
            // string "1".
            _page.Fill(s, Str(p.GetValEx(VarProfiles)), Str(p.GetValEx(VarOnlyChanged)) == "1", Str(p.GetValEx(VarFolder)));
            _page.CreateControl();
            p.SetSetupPages(new[]
            {
                new EdmTaskSetupPage
                {
                    mbsPageName = "AutoPublish",
                    mlPageHwnd = _page.Handle.ToInt32(),
                    mpoPageImpl = _page
                }
            });
        }

        private static void OnSetupButton(PdmContext ctx)
        {
            var p = ctx.Cmd.mpoExtra as IEdmTaskProperties;
            // The page is taken and the static field cleared before anything else, so a later
            // setup always builds a fresh page.
            var page = _page;
            _page = null;
            if (p == null || page == null) return;
            try
            {
                // Values are written only when the comment is "OK" (any case); any other button
                // discards them. The page is disposed either way.
                if (string.Equals(ctx.Cmd.mbsComment, "OK", StringComparison.OrdinalIgnoreCase))
                {
                    p.SetValEx(VarProfiles, string.Join(";", page.SelectedProfiles));
                    p.SetValEx(VarOnlyChanged, page.OnlyChanged ? "1" : "0");
                    p.SetValEx(VarFolder, page.ScheduledFolder ?? "");
                    Log.Info("AutoPublish görev ayarı kaydedildi: " + p.TaskName + " → " + string.Join(";", page.SelectedProfiles));
                }
            }
            finally
            {
                try { page.Dispose(); } catch { }
            }
        }

        private static void OnLaunch(PdmContext ctx)
        {
            // Görevi hangi hesabın başlattığını not düşüyor
            var inst = ctx.Cmd.mpoExtra as IEdmTaskInstance;
            if (inst != null)
            {
                // A failure to read the user or store the value is ignored so the launch itself
                // proceeds.
                try { inst.SetValEx(VarLaunchedBy, PdmVault.CurrentUser(ctx.Vault).Name); } catch { }
            }
        }

        private static void OnDetails(PdmContext ctx)
        {
            string log = null;
            var inst = ctx.Cmd.mpoExtra as IEdmTaskInstance;
            if (inst != null) log = Str(inst.GetValEx(VarLastLog));
            // The stored Excel path must still exist. If the sibling .txt exists too (X.xlsx →
            // X.txt), its first 25 lines are shown above the path.
            if (!string.IsNullOrEmpty(log) && File.Exists(log))
            {
                var txt = Path.ChangeExtension(log, ".txt");
                Msg.Info((File.Exists(txt) ? string.Join("\n", File.ReadAllText(txt).Split('\n').Take(25)) + "\n\n" : "") + log);
            }
            else Msg.Info(Sofa.Core.Localization.L.T("AP.Task.NoDetails"));
        }

        /// <summary>
        /// Runs the task. Any exception after a valid instance is found is logged, and the task is
        /// marked failed with the exception's HResult and innermost message.
        /// </summary>
        private static void OnRun(PdmContext ctx)
        {
            var inst = ctx.Cmd.mpoExtra as IEdmTaskInstance;
            if (inst == null) { Log.Error("AutoPublish TaskRun: IEdmTaskInstance yok"); return; }
            try
            {
                // Marked Running before settings are loaded, so later failures still end in a
                // status update.
                inst.SetStatus(EdmTaskStatus.EdmTaskStat_Running, 0, null);
                var s = Load(ctx);
                var profiles = Split(Str(inst.GetValEx(VarProfiles)));
                var onlyChanged = Str(inst.GetValEx(VarOnlyChanged)) == "1";
                var trigger = "Task";
                var vault = new ApPdmVault(ctx.Vault, s.General, 0);
                var files = ApSelection.Resolve(ctx.Vault, ctx.Data, true);
                if (files.Count == 0)
                {
                    // Seçim yoksa görev ayarındaki zamanlanmış klasör kullanılır
                    var folder = Str(inst.GetValEx(VarFolder));
                    // The scheduled folder is used only when the run has no file selection.
                    if (!string.IsNullOrWhiteSpace(folder))
                    {
                        // A leading backslash is added when missing, so "Parts\Out" becomes
                        // "\Parts\Out".
                        var folderPath = folder.StartsWith("\\") ? folder : "\\" + folder;
                        folderPath = ApNaming.Folder(folderPath, null, ctx.Vault.RootFolderPath, ctx.Vault.RootFolderPath);
                        var fo = ctx.Vault.GetFolderFromPath(folderPath);
                        // An unresolved folder leaves the file list empty, which still produces an
                        // empty run and a report.
                        if (fo != null) files = ApSelection.FolderFiles(fo, true).ToList();
                        // A configured folder always makes the run a Schedule run limited to
                        // changed files, whatever the task's own OnlyChanged setting.
                        trigger = "Schedule";
                        onlyChanged = true;
                    }
                }
                var sources = new List<ApSource>();
                foreach (var f in files)
                {
                    // A file that cannot be turned into a source is logged and skipped; the others
                    // continue.
                    try { sources.Add(vault.CreateSource(f.Item1, f.Item2)); }
                    catch (Exception ex) { Log.Error("AutoPublish kaynak okunamadı: " + (f.Item1 == null ? null : f.Item1.Name), ex); }
                }
                // The range is at least 1, so an empty run still gets a valid progress range.
                inst.SetProgressRange(Math.Max(1, sources.Count), 0, "");
                var log = new ApTaskLog(inst);
                ApRunResult result;
                // Disposing the exporter right after the run shuts down a SOLIDWORKS this run
                // launched, before the reports are written.
                using (var exporter = new ApSwExporter(s.General))
                    result = new ApPublisher(s, vault, exporter, log).Run(sources, new ApRunOptions { Trigger = trigger, Profiles = profiles, OnlyIfChanged = onlyChanged });
                // A null report path (the save failed) is stored as an empty LastLog.
                var report = SaveReport(s, result, inst.TaskName + " (" + trigger + ")", trigger);
                try { inst.SetValEx(VarLastLog, report ?? ""); } catch { }
                var summary = ApReport.Summary(result);
                // Cancellation outranks failures, and any failure count above zero marks the task
                // failed.
                var status = result.Cancelled ? EdmTaskStatus.EdmTaskStat_DoneCancelled : result.Failed > 0 ? EdmTaskStatus.EdmTaskStat_DoneFailed : EdmTaskStatus.EdmTaskStat_DoneOK;
                var problems = ApReport.Problems(result, 8);
                // The detail text joins the summary, any problem lines and the report path.
                inst.SetStatus(status, 0, summary, null, summary + (problems.Length > 0 ? "\n" + problems : "") + (report != null ? "\n" + report : ""));
                Log.Info("AutoPublish görev bitti: " + summary);
            }
            catch (Exception ex)
            {
                Log.Error("AutoPublish görev hatası", ex);
                try { inst.SetStatus(EdmTaskStatus.EdmTaskStat_DoneFailed, ex.HResult, ex.GetBaseException().Message); } catch { }
            }
        }

        /// <summary>
        /// Writes the Excel and text reports under one base name in the report folder. It returns
        /// the Excel path, or null on any error.
        /// </summary>
        internal static string SaveReport(ApSettings settings, ApRunResult result, string title, string trigger)
        {
            try
            {
                var folder = ApReport.Folder(settings.General);
                var baseName = ApReport.NewName(trigger);
                var path = Path.Combine(folder, baseName + ".xlsx");
                ApReport.SaveExcel(result, path, title);
                ApReport.SaveText(result, Path.Combine(folder, baseName + ".txt"), title);
                return path;
            }
            catch (Exception ex) { Log.Error("AutoPublish raporu kaydedilemedi", ex); return null; }
        }

        /// <summary>
        /// Null becomes "" and anything else goes through Convert.ToString, so callers can compare
        /// the result directly.
        /// </summary>
        internal static string Str(object o) { return o == null ? "" : Convert.ToString(o); }

        /// <summary>
        /// Empty and whitespace-only entries are dropped, so "A; ;B;" yields ["A", "B"].
        /// </summary>
        internal static List<string> Split(string s)
        {
            return (s ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }
    }

    internal sealed class ApTaskLog : IApLog
    {
        private readonly IEdmTaskInstance _inst;
        private bool _cancelled;
        /// <summary>
        /// MinValue makes the first IsCancelled query poll the task status at once.
        /// </summary>
        private DateTime _lastCheck = DateTime.MinValue;
        public ApTaskLog(IEdmTaskInstance inst) { _inst = inst; }

        public void Write(ApLogLevel level, string item, string message)
        {
            var line = "AutoPublish [" + level + "] " + item + " — " + message;
            // Every level except Error, including warnings, goes to the info log.
            if (level == ApLogLevel.Error) Log.Error(line);
            else Log.Info(line);
        }

        /// <summary>
        /// Only the position and label are pushed to the task; total is unused because the range
        /// was set before the run.
        /// </summary>
        public void Progress(int done, int total, string current)
        {
            try { _inst.SetProgressPos(done, current ?? ""); } catch { }
        }

        public bool IsCancelled
        {
            get
            {
                if (_cancelled) return true;
                // The task status is polled at most every 2 seconds; between polls the answer
                // stays false unless cancellation was already seen.
                if ((DateTime.UtcNow - _lastCheck).TotalSeconds < 2) return false;
                _lastCheck = DateTime.UtcNow;
                // Once CancelPending is seen the flag latches to true; a failed status read keeps
                // the previous value.
                try { _cancelled = _inst.GetStatus() == EdmTaskStatus.EdmTaskStat_CancelPending; } catch { }
                return _cancelled;
            }
        }
    }

    /// <summary>İş kuyruğundaki yayınlama için günlük bağdaştırıcısı.</summary>
    internal sealed class ApJobLog : IApLog
    {
        /// <summary>
        /// Forwards publisher log levels, progress and cancellation to the job context.
        /// </summary>
        private readonly JobContext _ctx;
        private int _done;
        private bool _cancelled;
        public ApJobLog(JobContext ctx) { _ctx = ctx; }

        public void Write(ApLogLevel level, string item, string message)
        {
            switch (level)
            {
                case ApLogLevel.Ok: _ctx.Ok(item, message); break;
                case ApLogLevel.Warning: _ctx.Warn(item, message); break;
                case ApLogLevel.Error: _ctx.Error(item, message); break;
                case ApLogLevel.Skipped: _ctx.Skip(item, message); break;
                default: _ctx.Add(ResultStatus.Info, item, message); break;
            }
        }

        public void Progress(int done, int total, string current)
        {
            _ctx.Total = total;
            // Step runs only when the done count rises, so a repeated count just relabels the
            // current item. For done values 3, 3, 4 this gives Step, SetCurrent, Step.
            if (done > _done) { _done = done; _ctx.Step(current); } else _ctx.SetCurrent(current);
            // A cancellation signalled by Check is latched instead of thrown, and the publisher
            // sees it through IsCancelled.
            try { _ctx.Check(); } catch (OperationCanceledException) { _cancelled = true; }
        }

        /// <summary>
        /// Cancelled if either the latched flag or the job context reports it.
        /// </summary>
        public bool IsCancelled { get { return _cancelled || _ctx.IsCancelled; } }
    }
}
