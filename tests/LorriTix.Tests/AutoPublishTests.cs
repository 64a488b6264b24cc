/*
 * Drives the AutoPublish module end to end against a vault from TestVault.Open. Setup builds a
 * vault whose \Parts folder holds three checked-in files, and supplies the settings, command
 * contexts and path helpers the tests use. A test either passes a PdmContext to the registered
 * module's OnHook, as the host dispatches commands, or calls Publish, which joins selection,
 * sources, exporter and publisher directly. Results are checked in the vault (output files,
 * versions, locks, card values, references, the ledger dictionary) and in the written PDF, STEP
 * and DXF files. Each test builds its own Setup, so no vault state passes from one test to
 * another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EPDM.Interop.epdm;
using LorriTix.Host;
using LorriTix.Modules.AutoPublish;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Sofa.Core.Settings;
using Sofa.Pdm;
using Xunit;

namespace LorriTix.Tests
{
    /// <summary>
    /// AutoPublish's jobs on a stand-in vault with the SOLIDWORKS stand-in, behind the licence gate: the gate
    /// refuses (every run here is unlicensed), then the handler PdmHost calls after the gate runs.
    /// </summary>
    [Collection("AutoPublish")]
    public class AutoPublishTests
    {
        /// <summary>The SwProgId setting naming the SOLIDWORKS stand-in by its .NET type.</summary>
        internal const string Sw = "SolidWorks.Interop.sldworks.SldWorks, SolidWorks.Interop";

        /// <summary>A vault whose \Parts holds two drawings (B: two sheets) and a sheet-metal part, checked in.</summary>
        internal sealed class Setup
        {
            public EdmVault5 V;
            public IEdmFolder5 Parts;
            public IEdmFile5 DrawB, DrawA, Part;
            /// <summary>
            /// Each Setup gets its own log folder under the temp path, named with a fresh GUID, so
            /// separate Setups never write into the same log folder; the settings point LogFolder
            /// here.
            /// </summary>
            public string Logs = Path.Combine(Path.GetTempPath(), "ap-logs-" + Guid.NewGuid().ToString("N"));
            public IApLog Log;

            /// <summary>
            /// Order matters: the Description variable must exist and be on the card for the pdf
            /// extension before files are checked in with a value for it, so the published PDFs can
            /// hold the carried-over value the first test reads back.
            /// </summary>
            public Setup()
            {
                V = TestVault.Open();
                V.AddVariable("Description");
                V.SetCard("pdf", "Description");
                Parts = V.RootFolder.AddFolder(0, "Parts");
                // DrawB is added before DrawA, and the tests pass B before A, so A-100 coming
                // first in the merged PDF shows name order rather than selection order. The file
                // text gives B two sheets and A one, matching the page counts asserted later.
                DrawB = Add("B-200.slddrw", "Sheets=S1;S2", "Second");
                DrawA = Add("A-100.slddrw", "Sheets=Sheet1", "First");
                Part = Add("P-300.sldprt", "Configurations=Default\nFeatures=SheetMetal", "Plate");
            }

            private IEdmFile5 Add(string name, string text, string description)
            {
                // Each file goes through ModuleHost.CheckIn with its Description at file level, so
                // it starts at version 1 and unlocked.
                return ModuleHost.CheckIn(TestVault.AddFile(V, Parts, name, text), "Description", description);
            }

            /// <summary>Profile "Std": stamped PDFs merged by name, STEP and flat DXF, the description carried over.</summary>
            public ApSettings Settings()
            {
                // Target folders are relative to the source folder: ..\PDF from \Parts is the PDF
                // folder under the vault root, where Local("PDF", ...) looks. PDF leaves Stamp and
                // Merge unset, and the tests show its files stamped and merged, while STEP and DXF
                // switch both off. Merging names the set by its count, so two drawings give Set_2.
                return new ApSettings
                {
                    General = new ApGeneral { SwProgId = Sw, LogFolder = Logs },
                    Profiles =
                    {
                        new ApProfile
                        {
                            Name = "Std",
                            Outputs =
                            {
                                new ApOutput { Format = "PDF", TargetFolder = @"..\PDF" },
                                new ApOutput { Format = "STEP", TargetFolder = @"..\STEP", Stamp = false, Merge = false },
                                new ApOutput { Format = "FLATDXF", TargetFolder = @"..\DXF", Stamp = false, Merge = false },
                            },
                            Variables = { new ApVarMap { Target = "Description", Template = "{Var:Description}" } },
                            Stamp = new ApStamp { Enabled = true, Items = { new ApStampItem { Text = "{State} v{Version}" } } },
                            Merge = new ApMerge { Enabled = true, NameTemplate = "Set_{Count}", Order = "Name" },
                        },
                    },
                };
            }

            /// <summary>
            /// Silent mode is on. Each file becomes one data row holding the file ID and the \Parts
            /// folder ID, so every file passed must sit in \Parts. extra carries the task instance
            /// for task commands and is null otherwise.
            /// </summary>
            public PdmContext Ctx(EdmCmdType type, object extra, params IEdmFile5[] files)
            {
                return ModuleHost.Ctx(V, new EdmCmd { meCmdType = type, mpoExtra = extra, mbSilentMode = 1 },
                    files.Select(f => new EdmCmdData { mlObjectID1 = f.ID, mlObjectID2 = Parts.ID }).ToArray());
            }

            /// <summary>The gate refuses; the module is registered as PdmHost does and the settings stored in the vault.</summary>
            public AutoPublishModule Module(ApSettings settings)
            {
                // Settings are saved to the vault dictionary before the module is created, because
                // the module reads them from the vault and is not handed them.
                SettingsStore.Save(new VaultSettingsBackend(V), "AutoPublish", settings);
                return ModuleHost.Registered<AutoPublishModule>(V);
            }

            /// <summary>Beneath the Publish and Preview dialogs: selection, sources, exporter and engine as AutoPublishModule.Run joins them.</summary>
            public ApRunResult Publish(ApSettings settings, ApRunOptions opt, params IEdmFile5[] files)
            {
                var pdm = new ApPdmVault(V, settings.General, 0);
                // The selection is resolved from a menu context with recursion on; each resolved
                // file becomes a source together with its folder ID.
                var sources = ApSelection.Resolve(V, Ctx(EdmCmdType.EdmCmd_Menu, null, files).Data, recursive: true)
                    .Select(f => pdm.CreateSource(f.File, f.FolderId)).ToList();
                // A dry run creates no SOLIDWORKS exporter and passes null, so a preview plans
                // outputs without exporting; otherwise the exporter is disposed when Run returns.
                using (var sw = opt.DryRun ? null : new ApSwExporter(settings.General))
                    return new ApPublisher(settings, pdm, sw, Log).Run(sources, opt);
            }

            /// <summary>
            /// Joins the parts under the vault's local root with the platform separator;
            /// Local("PDF", "A-100.pdf") gives root, PDF and A-100.pdf joined.
            /// </summary>
            public string Local(params string[] rel) { return Path.Combine(new[] { V.RootFolderPath }.Concat(rel).ToArray()); }

            /// <summary>
            /// Gives null when no vault file exists at the path, which the tests use to prove an
            /// output was not made.
            /// </summary>
            public IEdmFile5 Out(params string[] rel) { return V.GetFileFromPath(Local(rel), out IEdmFolder5 _); }

            /// <summary>
            /// The Std profile keeps one ledger entry per source file, keyed "Std|" plus the file
            /// ID; after a version 1 source is published the tests expect it to start with "1|".
            /// </summary>
            public string Ledger(IEdmFile5 f) { return PdmVault.DictGet(V, ApPdmVault.LedgerDict, "Std|" + f.ID); }
        }

        internal static PdfDocument Pdf(string path)
        {
            // The bytes are read in full first, so the PDF opens from memory and the file on disk
            // is closed before parsing.
            using (var s = new MemoryStream(File.ReadAllBytes(path)))
                return PdfReader.Open(s, PdfDocumentOpenMode.Import);
        }

        [Fact]
        public void Task_launch_and_run_publish_two_drawings_and_a_part()
        {
            var s = new Setup();
            var inst = new EdmTaskInstance { TaskName = "Nightly" };
            var m = s.Module(s.Settings());
            // TaskLaunch carries no files; it only fills the instance, here with who launched it.
            // The files come later with TaskRun.
            m.OnHook(s.Ctx(EdmCmdType.EdmCmd_TaskLaunch, inst));
            Assert.Equal("Admin", inst.GetValEx(ApTask.VarLaunchedBy));
            m.OnHook(s.Ctx(EdmCmdType.EdmCmd_TaskRun, inst, s.DrawB, s.DrawA, s.Part));

            Assert.Equal(EdmTaskStatus.EdmTaskStat_DoneOK, inst.Status);
            foreach (var (name, pages) in new[] { ("A-100.pdf", 1), ("B-200.pdf", 2) })
            {
                var f = s.Out("PDF", name);
                // Each PDF is a new vault file checked in once: version 1 and left unlocked.
                Assert.Equal((1, false), (f.CurrentVersion, f.IsLocked));
                var pdf = Pdf(s.Local("PDF", name));
                Assert.Equal(pages, pdf.PageCount);
                // The stamp is a content stream appended to every page.
                Assert.All(pdf.Pages.Cast<PdfPage>(), p => Assert.Equal(2, p.Contents.Elements.Count));
            }
            // Two merged drawings make Set_2 through the {Count} token; 1 page from A-100 plus 2
            // from B-200 give 3 pages, one outline entry per drawing.
            var merged = Pdf(s.Local("PDF", "Set_2.pdf"));
            Assert.Equal(3, merged.PageCount);
            Assert.Equal(new[] { "A-100", "B-200" }, merged.Outlines.Select(o => o.Title));
            // A STEP file opens with the ISO-10303-21; header line.
            Assert.StartsWith("ISO-10303-21;", File.ReadAllText(s.Local("STEP", "P-300.step")));
            Assert.EndsWith("EOF\n", File.ReadAllText(s.Local("DXF", "P-300.dxf")));
            Assert.False(s.Out("STEP", "P-300.step").IsLocked);

            // Card value and the reference back to the source.
            var a = s.Out("PDF", "A-100.pdf");
            // "@" reads the file-level value, which was carried over from the source through the
            // {Var:Description} template.
            a.GetEnumeratorVariable("").GetVar("Description", "@", out object description);
            Assert.Equal("First", description);
            // The output carries a custom reference back to its source, and the first reference
            // must be the drawing it came from.
            var refs = (IEdmEnumeratorCustomReference6)a;
            int id = 0, folder = 0;
            refs.GetNextRef(refs.GetFirstRefPosition(), ref id, ref folder);
            Assert.Equal(s.DrawA.ID, id);

            Assert.StartsWith("1|", s.Ledger(s.Part));
            // The task stores the path of its last report; a .txt file with the same base name
            // lists the outputs, including the STEP file.
            var report = (string)inst.GetValEx(ApTask.VarLastLog);
            Assert.True(File.Exists(report));
            Assert.Contains("P-300.step", File.ReadAllText(Path.ChangeExtension(report, ".txt")));
        }

        [Fact]
        public void Transition_to_a_profile_state_publishes_the_file()
        {
            var s = new Setup();
            var settings = s.Settings();
            // Publishing on a state change is switched on both in General and in the profile, and
            // limited to the Approved state.
            settings.General.AllowInProcessTransition = true;
            settings.Profiles[0].RunOnTransition = true;
            settings.Profiles[0].States.Add("Approved");
            object state = "Approved";
            // Only A-100 moves to Approved; B-200 keeps its first state, so the post-state hook
            // given both files publishes A-100 alone.
            s.DrawA.ChangeState(ref state, s.Parts.ID, "", 0);

            s.Module(settings).OnHook(s.Ctx(EdmCmdType.EdmCmd_PostState, null, s.DrawA, s.DrawB));

            Assert.NotNull(s.Out("PDF", "A-100.pdf"));
            Assert.Null(s.Out("PDF", "B-200.pdf"));
            Assert.StartsWith("1|", s.Ledger(s.DrawA));
        }

        [Fact]
        public void Publish_and_preview_beneath_the_dialogs()
        {
            var s = new Setup();
            var settings = s.Settings();
            // The condition limits Std to .slddrw files, so the part P-300 gets no STEP or DXF
            // output in either run.
            settings.Profiles[0].Conditions.Add(new ApCondition { Field = "Extension", Op = "In", Value = "*.slddrw" });
            // TaskOnly has RunOnMenu off. The preview below still lists its \Other output, but the
            // menu run makes no \Other folder; its leading backslash resolves from the vault root.
            settings.Profiles.Add(new ApProfile { Name = "TaskOnly", RunOnMenu = false, Outputs = { new ApOutput { TargetFolder = @"\Other" } } });

            var preview = s.Publish(settings, new ApRunOptions { Trigger = "Preview", DryRun = true }, s.DrawA, s.Part);
            Assert.Equal(new[] { s.Local("PDF", "A-100.pdf"), s.Local("Other", "A-100.pdf") }, preview.Outputs.Select(o => o.Replace('\\', '/')));
            // The dry run created no folder, so nothing was written.
            Assert.Null(s.V.GetFolderFromPath(s.Local("PDF")));

            var run = s.Publish(settings, new ApRunOptions { Trigger = "Menu" }, s.DrawA, s.Part);
            // The two produced items are A-100.pdf and the one-drawing merge Set_1.pdf; the one
            // skipped item fits the part, which the .slddrw condition leaves out.
            Assert.Equal((2, 1, 0), (run.Produced, run.Skipped, run.Failed));
            Assert.Equal(new[] { "A-100.pdf", "Set_1.pdf" }, run.Outputs.Select(Path.GetFileName));
            Assert.Null(s.V.GetFolderFromPath(s.Local("Other")));
        }

        [DisplayFact]
        public void Task_setup_page_shows_the_task_profiles_and_its_choice_drives_the_run()
        {
            var s = new Setup();
            var settings = s.Settings();
            // MenuOnly has RunInTask off, so the setup page lists only Std and Night.
            settings.Profiles.Add(new ApProfile { Name = "MenuOnly", RunInTask = false });
            settings.Profiles.Add(new ApProfile { Name = "Night" });
            var task = new EdmTaskInstance();
            // The instance already names Night as its profile choice, so the page opens with Night
            // alone checked.
            task.SetValEx(ApTask.VarProfiles, "Night");
            var ctx = s.Ctx(EdmCmdType.EdmCmd_TaskSetup, task);
            var m = s.Module(settings);
            m.OnHook(ctx);

            Assert.Equal(30, task.TaskFlags);
            var page = (Control)task.SetupPages.Single().mpoPageImpl;
            var list = page.Controls.OfType<CheckedListBox>().Single();
            Assert.Equal(new[] { "Std", "Night" }, list.Items.Cast<string>());
            Assert.Equal(new[] { "Night" }, list.CheckedItems.Cast<string>());
            // Std is checked and Night unchecked, the only-changed box is ticked and a folder name
            // with surrounding spaces is typed; OK stores Std, "1" for the box and the trimmed
            // name Parts.
            list.SetItemChecked(0, true);
            list.SetItemChecked(1, false);
            page.Controls.OfType<CheckBox>().Single().Checked = true;
            page.Controls.OfType<TextBox>().Single().Text = " Parts ";
            // The same context is sent again with the command set to the setup button and the
            // comment OK, which writes the page values back to the task variables.
            ctx.Cmd.meCmdType = EdmCmdType.EdmCmd_TaskSetupButton;
            ctx.Cmd.mbsComment = "OK";
            m.OnHook(ctx);
            Assert.Equal(new object[] { "Std", "1", "Parts" }, new[] { ApTask.VarProfiles, ApTask.VarOnlyChanged, ApTask.VarFolder }.Select(task.GetValEx));

            // Run with nothing selected: the scheduled folder's files, through the chosen profile.
            m.OnHook(s.Ctx(EdmCmdType.EdmCmd_TaskRun, task));
            Assert.Equal(EdmTaskStatus.EdmTaskStat_DoneOK, task.Status);
            // Std publishes the two drawings found in Parts, so their merge is Set_2.
            Assert.NotNull(s.Out("PDF", "Set_2.pdf"));
        }
    }

    /// <summary>A fact that needs an X display under Mono (run the tests under xvfb-run); skipped without one.</summary>
    public sealed class DisplayFactAttribute : FactAttribute
    {
        /// <summary>
        /// Setting Skip in the constructor makes xUnit report the fact as skipped; on Windows, or
        /// with DISPLAY set, it runs normally.
        /// </summary>
        public DisplayFactAttribute()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                Skip = "WinForms under Mono needs an X display: run under xvfb-run";
        }
    }
}
