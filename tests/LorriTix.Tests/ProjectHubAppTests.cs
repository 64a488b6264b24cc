/*
 * Tests ProjectHub.exe from three sides: the add-in's launch arguments must parse back to the same
 * values, the licence check must refuse a vault that has no licence, and the generator must export
 * a missing drawing PDF into the vault. Argv splits a command line by the C runtime's quoting
 * rules, so the launcher's serialised arguments reach PhArgs.Parse as Main would receive them. The
 * generator test builds a project whose drawing references its main assembly and scans the BOM. It
 * turns the drawing's missing PDF into one job, generates it, then rescans to check that the state
 * has changed.
 */
extern alias App;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using App::ProjectHub.App;
using App::Sofa.ProjectHub;
using EPDM.Interop.epdm;
using LorriTix.Modules.ProjectHub;
using Sofa.Core.UI;
using Sofa.Pdm;
using Xunit;
using AddIn = Sofa.ProjectHub;

namespace LorriTix.Tests
{
    /// <summary>ProjectHub.exe: its arguments from the add-in, its licence decision and output generation, on the stand-ins.</summary>
    public class ProjectHubAppTests
    {
        /// <summary>Splits a command line as the C runtime does for Main's args (quotes group, and are dropped).</summary>
        private static string[] Argv(string line)
        {
            // The loop appends a trailing space so the last token is flushed by the same branch as
            // every other token. The flag 'any' lets a quoted empty pair still yield an empty
            // argument, while runs of spaces yield none. Example: a b "c d" "" gives a, b, c d and
            // an empty string.
            var args = new List<string>();
            var cur = new StringBuilder();
            bool quoted = false, any = false;
            foreach (var c in line + " ")
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (c == ' ' && !quoted) { if (any) args.Add(cur.ToString()); cur.Clear(); any = false; }
                else { cur.Append(c); any = true; }
            }
            return args.ToArray();
        }

        [Fact]
        public void Args_round_trip_through_the_command_line_the_add_in_builds()
        {
            var caller = typeof(ProjectHubModule).Assembly;
            // With an empty exe path the test expects a start info back. Its Arguments go through
            // Argv into the app's own PhArgs.Parse, so the add-in's output is checked against the
            // app's parser.
            var start = AddIn.PhLauncher.StartInfo("", new AddIn.PhArgs { Vault = "Main Vault", FolderId = 42 }, caller);
            var args = PhArgs.Parse(Argv(start.Arguments));
            Assert.Equal(("Main Vault", 42, false), (args.Vault, args.FolderId, args.Settings));

            // In settings mode no folder is passed, so FolderId parses back as its default 0.
            var settings = PhArgs.Parse(Argv(new PhArgs { Vault = "V", Settings = true }.ToCommandLine()));
            Assert.Equal(("V", 0, true), (settings.Vault, settings.FolderId, settings.Settings));
            // A named exe that does not exist makes StartInfo return null instead of a start info.
            Assert.Null(AddIn.PhLauncher.StartInfo("missing.exe", new AddIn.PhArgs(), caller));
        }

        [Fact]
        public void Licence_check_refuses_an_unlicensed_vault()
        {
            var v = TestVault.Open();
            // The vault must be listed among the views before Connect opens it by that name.
            Assert.Contains(v.Name, PhVault.Views().Select(x => x.Name));
            var connected = PhVault.Connect(v.Name);

            // No licence is stored in this vault, so the status is disabled and not installed. Its
            // message must be the localized text for whatever State it reports.
            var status = PhLicense.Check(connected, "1.0.0");
            Assert.False(status.Enabled);
            Assert.True(status.NotInstalled);
            Assert.Equal(Sofa.Core.Localization.L.T("License.State." + status.State), status.Message);
        }

        [Fact]
        public void Generator_makes_a_missing_drawing_output_into_the_vault_and_the_state_turns_current()
        {
            var v = TestVault.Open();
            var s = new PhSettings();
            // The starter template supplies the formats, PDF among them, that ActiveFormats yields
            // below.
            s.ApplyStarterTemplate();
            s.SolidWorksProgId = typeof(SolidWorks.Interop.sldworks.SldWorks).AssemblyQualifiedName;
            var ctx = new PhContext(v, PhSettings.Normalize(s));
            var root = PdmFolders.EnsurePath(v.RootFolder, "Projects", 0);
            var p = new PhProject { Code = "P-1", Name = "Gen" };
            PhProjects.Create(ctx, root, p, null);
            var cad = PdmFolders.SubFolder(PdmVault.Folder(v, p.FolderId), "CAD");
            var asm = ProjectHubJobTests.CheckedIn(v, cad, "unit.sldasm");
            var drw = TestVault.AddFile(v, cad, "unit.slddrw");
            // The drawing references the assembly, so the scan lists it under the assembly. In the
            // flattened list the root assembly is at index 0 and this drawing at index 1.
            v.AddReference(drw.ID, asm.ID);
            drw.UnlockFile(0, "first", 0, null);
            p.MainAssemblyPath = asm.GetLocalPath(cad.ID);
            var pdf = ctx.Settings.ActiveFormats.Where(f => f.Name == "PDF").ToList();

            var drawing = PhBomNode.Flatten(new PhBomScanner(v, ctx.Settings, p, null, null, true).Build())[1];
            Assert.Equal(PhOutputState.Missing, drawing.GetOutput("PDF").State);
            // Only the drawing and only the PDF format are given, so Jobs yields one job and
            // exactly one result is expected.
            var jobs = PhOutputRules.Jobs(new[] { drawing }, pdf, true);
            List<PhExportResult> results;
            // The using block disposes the generator as soon as Generate returns.
            using (var gen = new PhGenerator()) results = gen.Generate(ctx, p, jobs, new JobContext());

            Assert.True(results.Single().Ok, results.Single().Error);
            var output = drawing.GetOutput("PDF");
            IEdmFolder5 folder;
            // The output path must resolve to a vault file that is checked in (not locked) and
            // whose content starts with the PDF header.
            var file = v.GetFileFromPath(output.Path, out folder);
            Assert.True(file != null && !file.IsLocked && File.ReadAllText(output.Path).StartsWith("%PDF"));
            // A fresh scan, not the earlier node, shows the output as current and linked, with the
            // generated file's ID.
            var after = PhBomNode.Flatten(new PhBomScanner(v, ctx.Settings, p, null, null, true).Build())[1].GetOutput("PDF");
            Assert.Equal((PhOutputState.Current, true, file.ID), (after.State, after.Linked, after.FileId));

            // Publishing again from a temp file that cannot be copied leaves the output checked in.
            Assert.ThrowsAny<IOException>(() => PhPublisher.Publish(v, ctx.Settings, p, drawing, pdf[0], output.Path + ".missing"));
            // Refresh reloads the file's state, so IsLocked shows what Publish left behind after
            // its copy threw.
            file.Refresh();
            Assert.False(file.IsLocked);
        }
    }
}
