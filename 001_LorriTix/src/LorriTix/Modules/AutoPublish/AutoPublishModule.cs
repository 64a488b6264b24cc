/*
 * Ties AutoPublish into the vault's command system. Register adds the menu commands and subscribes
 * to state-change and scheduled-task events. OnHook sends task commands to ApTask and state
 * changes to OnPostState. Each menu command or transition loads settings, resolves the selected
 * files, and calls Run. Run turns the files into sources, publishes them through ApPublisher with
 * a SolidWorks exporter (none for previews), writes a report, and refreshes the vault folders that
 * received output. It runs either inside a progress job or, in silent mode, with logging only.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using EPDM.Interop.epdm;
using LorriTix.Host;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Core.Settings;
using Sofa.Core.UI;

namespace LorriTix.Modules.AutoPublish
{
    /// <summary>
    /// AutoPublish işlevi: menü komutları (yayınla, önizleme, günlükler, ayarlar),
    /// durum geçişinde yayınlama ve zamanlanmış görev kancaları.
    /// </summary>
    internal sealed class AutoPublishModule : PdmModule
    {
        public override string ProductCode { get { return "AUTOPUBLISH"; } }
        public override string Title { get { return "AutoPublish"; } }
        public override int IdBase { get { return 3000; } }

        public override void Register(IEdmVault5 vault)
        {
            // Clearing both lists first means a repeated Register call starts again from empty
            // lists rather than adding duplicate entries.
            L.Register(typeof(AutoPublishModule).Assembly, "LorriTix.i18n.AutoPublish");
            Menus.Clear();
            Hooks.Clear();

            Menu(1, "AP.Menu.Publish", EdmMenuFlags.EdmMenu_OnlyFiles, PublishNow);
            Menu(2, "AP.Menu.Preview", EdmMenuFlags.EdmMenu_OnlyFiles, Preview);
            Menu(3, "AP.Menu.Logs", EdmMenuFlags.EdmMenu_Nothing, OpenLogs);
            Menu(9, "AP.Menu.Settings", EdmMenuFlags.EdmMenu_Nothing, EditSettings, true);

            // PostState is the only non-task event; OnHook sends it to OnPostState.
            Hook(EdmCmdType.EdmCmd_PostState);
            // Zamanlanmış görev komutları (ApTask)
            Hook(EdmCmdType.EdmCmd_TaskSetup);
            Hook(EdmCmdType.EdmCmd_TaskSetupButton);
            Hook(EdmCmdType.EdmCmd_TaskRun);
            Hook(EdmCmdType.EdmCmd_TaskLaunchButton);
            Hook(EdmCmdType.EdmCmd_TaskDetails);
            Hook(EdmCmdType.EdmCmd_TaskLaunch);
        }

        public override void OnHook(PdmContext ctx)
        {
            var type = ctx.Cmd.meCmdType;
            // Task commands are checked first, so they never reach the transition handler.
            if (ApTask.Handles(type))
            {
                ApTask.Dispatch(ctx);
                return;
            }
            if (type == EdmCmdType.EdmCmd_PostState)
                OnPostState(ctx);
        }

        internal static ApSettings Load(PdmContext ctx)
        {
            // Every entry point reads settings through this method, so each command sees the
            // latest stored values.
            return SettingsStore.Load<ApSettings>(ctx.Settings, "AutoPublish").Normalize();
        }

        // ---------------------------------------------------------------- menüler

        private static void PublishNow(PdmContext ctx)
        {
            var settings = Load(ctx);
            // Only profiles that are enabled and allow menu runs are offered. If there are none,
            // the command stops before looking at the selection.
            var names = settings.Profiles.Where(p => p.Enabled && p.RunOnMenu).Select(p => p.Name).ToList();
            if (names.Count == 0)
            {
                Msg.Warn(L.T("AP.NoProfiles"));
                return;
            }

            // Recursive resolution lets a selected folder contribute the files beneath it.
            var files = ApSelection.Resolve(ctx.Vault, ctx.Data, recursive: true);
            if (files.Count == 0)
            {
                Msg.Info(L.T("Pdm.NoSelection"));
                return;
            }

            // The "all profiles" entry is placed first and is the default choice, so the dialog
            // opens with every menu profile selected.
            var any = L.T("AP.AllProfiles"); // "tüm profiller" seçeneği
            var dlg = FormDialog.Ask(L.T("AP.Publish.Title"), L.F("AP.Publish.Desc", files.Count),
                520,
                new FormField
                {
                    Key = "profile",
                    Label = L.T("AP.Profile"),
                    Kind = FieldKind.Choice,
                    Options = new[] { any }.Concat(names).ToList(),
                    Value = any,
                },
                new FormField { Key = "changed", Label = L.T("AP.Publish.OnlyChanged"), Kind = FieldKind.Check },
                new FormField { Label = L.T("AP.Publish.TaskHint"), Kind = FieldKind.Note });
            // A null result means the dialog was cancelled.
            if (dlg == null)
                return;

            var chosen = dlg["profile"];
            var opt = new ApRunOptions
            {
                Trigger = "Menu",
                Profiles = chosen == any || string.IsNullOrEmpty(chosen) ? null : new List<string> { chosen },
                OnlyIfChanged = dlg.Checked("changed"),
            };

            Run(ctx, settings, files, opt, L.T("AP.Publish.Title"), silent: false);
        }

        private static void Preview(PdmContext ctx)
        {
            var settings = Load(ctx);
            var files = ApSelection.Resolve(ctx.Vault, ctx.Data, recursive: true);
            if (files.Count == 0)
            {
                Msg.Info(L.T("Pdm.NoSelection"));
                return;
            }
            // DryRun makes Run skip the exporter, the report and the folder refresh, and report
            // only the summary.
            Run(ctx, settings, files, new ApRunOptions { Trigger = "Preview", DryRun = true }, L.T("AP.Preview.Title"), silent: false);
        }

        private static void OpenLogs(PdmContext ctx)
        {
            var settings = Load(ctx);
            var dir = ApReport.Folder(settings.General);
            // The folder is quoted so paths with spaces reach Explorer as a single argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
        }

        private static void EditSettings(PdmContext ctx)
        {
            var settings = Load(ctx);
            var win = new ApSettingsWindow(settings, ctx.Vault);
            // Nothing is saved unless the dialog returns true and produces a result.
            if (win.ShowDialogOwned(ctx.ParentWindow) != true || win.Result == null)
                return;
            SettingsStore.Save(ctx.Settings, "AutoPublish", win.Result);
            Log.Info("AutoPublish ayarları kaydedildi (" + win.Result.Profiles.Count + " profil)");
            Msg.Info(L.T("Common.SavedOk"));
        }

        // ----------------------------------------------------- hook çalıştırıcı

        private static void OnPostState(PdmContext ctx)
        {
            var settings = Load(ctx);
            // Transition publishing is switched off entirely unless the general settings allow it.
            if (!settings.General.AllowInProcessTransition)
                return;

            // Profiles without states are left out, because a transition is matched only through
            // its new state.
            var profiles = settings.Profiles.Where(p => p.Enabled && p.RunOnTransition && p.States.Count > 0).ToList();
            if (profiles.Count == 0)
                return;

            // Unlike the menu commands, only the files in the command itself are used, with no
            // recursion into folders.
            var files = ApSelection.Resolve(ctx.Vault, ctx.Data, recursive: false);

            // Dosyaları, bir profilin beklediği yeni duruma göre grupla.
            var byState = new Dictionary<string, List<(IEdmFile5, int)>>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in files)
            {
                string state;
                // Refresh is called first so the state read is the new one after the transition.
                // Files whose state can't be read are skipped.
                try { item.Item1.Refresh(); state = item.Item1.CurrentState?.Name ?? ""; }
                catch { continue; }
                // Example: two files now in "Released" and one in "Draft". If no profile lists
                // "Draft", only "Released" gets a group, and it holds two files.
                if (!profiles.Any(p => p.States.Any(s => string.Equals(s, state, StringComparison.OrdinalIgnoreCase))))
                    continue;
                List<(IEdmFile5, int)> list;
                if (!byState.TryGetValue(state, out list))
                    byState[state] = list = new List<(IEdmFile5, int)>();
                list.Add(item);
            }

            // Each state gets its own run and report, with State set so the publisher knows which
            // state triggered it.
            foreach (var pair in byState)
            {
                var opt = new ApRunOptions { Trigger = "Transition", State = pair.Key };
                // Silent mode follows the command's own flag, so a transition without a UI uses
                // logging only.
                Run(ctx, settings, pair.Value, opt, L.F("AP.Transition.Title", pair.Key), silent: ctx.Cmd.mbSilentMode != 0);
            }
        }

        private static void Run(PdmContext ctx, ApSettings settings, List<(IEdmFile5 file, int folderId)> items,
            ApRunOptions opt, string title, bool silent)
        {
            // One vault wrapper is shared by source creation and the publisher for the whole run.
            var pdm = new ApPdmVault(ctx.Vault, settings.General, ctx.ParentWnd);
            ApRunResult result = null;

            Action<IApLog, Action<string>> work = (log, info) =>
            {
                var sources = new List<ApSource>();
                foreach (var (file, folderId) in items)
                {
                    // A file that cannot become a source is logged and skipped; the remaining
                    // files still publish.
                    try { sources.Add(pdm.CreateSource(file, folderId)); }
                    catch (Exception ex) { log.Write(ApLogLevel.Error, file?.Name ?? "?", ex.GetBaseException().Message); }
                }

                // A preview has no exporter at all. The finally block disposes the exporter even
                // if publishing throws.
                var exporter = opt.DryRun ? null : new ApSwExporter(settings.General);
                try { result = new ApPublisher(settings, pdm, exporter, log).Run(sources, opt); }
                finally { exporter?.Dispose(); }

                // When the publisher throws, control never reaches here, so result stays null and
                // no report is written.
                if (!opt.DryRun)
                {
                    // Çalıştırma raporu her gerçek çalıştırmada yazılır.
                    var reportPath = ApTask.SaveReport(settings, result, title, opt.Trigger);
                    // The summary line includes the report path when SaveReport returned one.
                    info(ApReport.Summary(result) + (reportPath != null ? " — " + reportPath : ""));
                    // Çıktıların yazıldığı klasörleri kasada yenile.
                    RefreshFolders(ctx.Vault, result);
                }
                else
                    info(ApReport.Summary(result));
            };

            // The silent path catches and logs any exception, so a failing run does not propagate
            // out of the hook.
            if (silent)
            {
                // Sessiz modda ilerleme penceresi yok; yalnız günlüğe yazılır.
                try { work(new ApSilentLog(), Log.Info); }
                catch (Exception ex) { Log.Error("AutoPublish: " + title, ex); }
                return;
            }

            JobRunner.Run(title, job =>
            {
                // Progress is counted in input files, including any that failed to become sources.
                job.Total = items.Count;
                work(new ApJobLog(job), job.Info);
            }, false, ctx.ParentWindow);
        }

        private static void RefreshFolders(IEdmVault5 vault, ApRunResult result)
        {
            if (result == null)
                return;
            // Example: outputs in "X:\\Out\\a.pdf" and "x:\\out\\b.dxf" give the same directory
            // when case is ignored, so it is refreshed once. Empty directory names are skipped.
            foreach (var folder in result.Outputs.Select(Path.GetDirectoryName).Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try { vault.RefreshFolder(folder); } catch { /* kayıt artık yoksa */ }
            }
        }
    }
}
