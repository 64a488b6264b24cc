using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EPDM.Interop.epdm;
using LorriTix.Modules.AutoPublish;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using Xunit;

namespace LorriTix.Tests
{
    /// <summary>The rules AutoPublish's publishing rests on.</summary>
    [Collection("AutoPublish")]
    public class AutoPublishRuleTests
    {
        [Fact]
        public void Conditions_combine_all_or_any_and_configuration_ones_wait_for_a_configuration()
        {
            // ReadVar answers "R" only for configuration Red and null for any other, so variable
            // and configuration conditions can be tested per configuration.
            var ctx = new ApTokenContext { Source = new ApSource { LocalPath = "/v/P/a-1.SLDPRT", State = "Approved", ReadVar = (n, c) => c == "Red" ? "R" : null } };
            // The path's extension is upper case and still matches, so the In list compares
            // without regard to case.
            var ext = new ApCondition { Field = "Extension", Op = "In", Value = "*.sldprt;.sldasm" };
            var wip = new ApCondition { Field = "State", Op = "Equals", Value = "Work in Progress" };
            var cfg = new ApCondition { Field = "Configuration", Op = "Like", Value = "R*" };

            Assert.True(ApConditions.Matches(new[] { ext }, "All", ctx, false));
            Assert.False(ApConditions.Matches(new[] { ext, wip }, "All", ctx, false));
            Assert.True(ApConditions.Matches(new[] { ext, wip }, "Any", ctx, false));
            // The last argument false means no configuration is known yet, so the configuration
            // condition is not held against the file and Any still passes.
            Assert.True(ApConditions.Matches(new[] { wip, cfg }, "Any", ctx, false));
            Assert.True(ApConditions.Matches(new[] { cfg }, "All", ctx.With("Red"), true));
            Assert.False(ApConditions.Matches(new[] { cfg }, "All", ctx.With("Blue"), true));
            Assert.True(ApConditions.Evaluate(new ApCondition { Field = "Variable", Name = "Color", Value = "R" }, ctx.With("Red")));
            // An invalid pattern counts as no match rather than throwing, so NotRegex holds for
            // it.
            Assert.False(ApConditions.Compare("x", "Regex", "("));
            Assert.True(ApConditions.Compare("x", "NotRegex", "("));
        }

        [Fact]
        public void Output_names_are_made_unique_per_sheet_and_configuration_and_folders_stay_in_the_vault()
        {
            var ctx = new ApTokenContext { Source = new ApSource { LocalPath = "/v/Proj/A-1.slddrw", FolderPath = "/v/Proj", Revision = "B" } }
                .With("Blue", "Sheet2", 2);

            // With perSheet and multiConfig the sheet and configuration names are appended, in
            // that order, before the extension.
            Assert.Equal("A-1_B_Sheet2_Blue.pdf", ApNaming.FileName("{FileName}_{Rev}", ctx, ".pdf", perSheet: true, multiConfig: true));
            // The template already ends in ".pdf" and the extension is given without its dot, yet
            // the extension appears only once.
            Assert.Equal("A-1-2.pdf", ApNaming.FileName("{FileName}-{SheetNo}.pdf", ctx, "pdf", perSheet: true));
            // ".." is taken from the source folder, so /v/Proj gives \v\PDF.
            Assert.Equal(@"\v\PDF", ApNaming.Folder(@"..\PDF", ctx, "/v/Proj", "/v"));
            // "$" stands for the vault root given as the last argument.
            Assert.Equal(@"\v\Out\B", ApNaming.Folder(@"$\Out\{Rev}", ctx, "/v/Proj", "/v"));
            Assert.Equal(@"\v\Proj", ApNaming.Folder("", ctx, "/v/Proj", "/v"));
            // A folder that climbs above the vault root is refused with an exception.
            Assert.Throws<ApException>(() => ApNaming.Folder(@"..\..\x", ctx, "/v/Proj", "/v"));
            Assert.Equal(@"\\srv\v\PDF", ApNaming.Folder(@"\\srv\v\PDF", ctx, @"\\srv\v\Proj", @"\\srv\v"));
        }

        [Fact]
        public void Merge_keeps_the_selection_order_unless_ordered_by_name()
        {
            // The same Setup publishes twice, so the second run writes the same Set_2.pdf again
            // and its order is what gets checked.
            var s = new AutoPublishTests.Setup();
            var settings = s.Settings();
            foreach (var order in new[] { "Selection", "Name" })
            {
                settings.Profiles[0].Merge.Order = order;
                s.Publish(settings, new ApRunOptions { Trigger = "Menu" }, s.DrawB, s.DrawA);
                var merged = AutoPublishTests.Pdf(s.Local("PDF", "Set_2.pdf"));
                // The selection passes B before A, so only ordering by name puts A-100 first.
                Assert.Equal(order == "Name" ? new[] { "A-100", "B-200" } : new[] { "B-200", "A-100" }, merged.Outlines.Select(o => o.Title));
            }
        }

        /// <summary>Cancels the run once an output of the named file is put into the vault.</summary>
        private sealed class CancelAfter : IApLog
        {
            private readonly string _file;
            public CancelAfter(string file) { _file = file; }
            public bool IsCancelled { get; private set; }
            /// <summary>
            /// "|=" keeps the flag set once it has been raised, whatever entries follow.
            /// </summary>
            public void Write(ApLogLevel level, string item, string message) { IsCancelled |= level == ApLogLevel.Ok && item.StartsWith(_file); }
            public void Progress(int done, int total, string current) { }
        }

        [Fact]
        public void Cancel_during_the_last_file_puts_no_merged_PDF()
        {
            var s = new AutoPublishTests.Setup { Log = new CancelAfter("P-300") };

            // A-100 is published before P-300, so its PDF is in the vault while the merge after
            // the last file never happens.
            var run = s.Publish(s.Settings(), new ApRunOptions { Trigger = "Menu" }, s.DrawA, s.Part);

            Assert.True(run.Cancelled);
            Assert.NotNull(s.Out("PDF", "A-100.pdf"));
            Assert.Null(s.Out("PDF", "Set_1.pdf"));
        }

        [Fact]
        public void Only_if_changed_publishes_again_after_a_new_version()
        {
            var s = new AutoPublishTests.Setup();
            var settings = s.Settings();
            settings.Profiles[0].OnlyIfChanged = true;
            var opt = new ApRunOptions { Trigger = "Menu" };

            Assert.Equal(2, s.Publish(settings, opt, s.DrawA).Produced);
            var again = s.Publish(settings, opt, s.DrawA);
            // An unchanged file is counted once as skipped, not once per output.
            Assert.Equal((0, 1), (again.Produced, again.Skipped));
            // Checking the file out and in again makes version 2, so it is seen as changed.
            s.DrawA.LockFile(s.Parts.ID, 0);
            s.DrawA.UnlockFile(0, "v2");
            Assert.Equal(2, s.Publish(settings, opt, s.DrawA).Produced);
            // The ledger value begins with the version that was last published.
            Assert.StartsWith("2|", s.Ledger(s.DrawA));
        }

        [Fact]
        public void One_files_error_does_not_stop_the_others()
        {
            var s = new AutoPublishTests.Setup();
            var broken = TestVault.AddFile(s.V, s.Parts, "C-300.slddrw", "Sheets=S1");
            // The vault still lists the file but its local copy is gone, so only that file fails.
            File.Delete(broken.GetLocalPath(s.Parts.ID));

            var run = s.Publish(s.Settings(), new ApRunOptions { Trigger = "Menu" }, broken, s.DrawA);

            Assert.Equal((2, 1), (run.Produced, run.Failed));
            Assert.Contains(run.Entries, e => e.Level == ApLogLevel.Error && e.Item == "C-300.slddrw");
            Assert.NotNull(s.Out("PDF", "A-100.pdf"));
        }

        [Fact]
        public void Format_names_match_in_any_case()
        {
            var s = new AutoPublishTests.Setup();
            // An empty text gives a part without a SheetMetal feature, so the flat DXF is skipped
            // rather than failed.
            var plain = TestVault.AddFile(s.V, s.Parts, "Q-400.sldprt", "");
            var settings = s.Settings();
            settings.Profiles[0].Outputs = new List<ApOutput> { new ApOutput { Format = "flatdxf" }, new ApOutput { Format = "edrawings", TargetFolder = @"..\E" } };

            var run = s.Publish(settings, new ApRunOptions { Trigger = "Menu" }, plain, s.DrawA);

            Assert.Equal((2, 0), (run.Produced, run.Failed));
            Assert.Contains(run.Entries, e => e.Level == ApLogLevel.Skipped && e.Message.Contains("not sheet metal"));
        }

        [Fact]
        public void The_exclude_pattern_leaves_the_active_configuration_when_the_choice_is_unset()
        {
            var s = new AutoPublishTests.Setup();
            var settings = s.Settings();
            // "Default" is the part's only configuration; with Configs unset the active one is
            // still exported despite the pattern.
            settings.General.ExcludeConfigPattern = "Default";
            settings.Profiles[0].Outputs = new List<ApOutput> { new ApOutput { Format = "STEP", TargetFolder = @"..\STEP", Configs = null } };

            Assert.Equal(1, s.Publish(settings, new ApRunOptions { Trigger = "Menu" }, s.Part).Produced);
        }

        [Fact]
        public void Stamp_places_items_by_position_offset_in_millimetres_on_the_chosen_pages()
        {
            string path = Path.GetTempFileName();
            var doc = new PdfDocument();
            doc.AddPage();
            doc.AddPage();
            doc.Save(path);
            var stamp = new ApStamp
            {
                Enabled = true,
                Items =
                {
                    new ApStampItem { Text = "BR" },
                    new ApStampItem { Text = "TL", Position = "TopLeft", Pages = "First" },
                    new ApStampItem { Text = "off", Enabled = false },
                },
            };

            // 3 placements: "BR" on both pages, "TL" on the first only, and the disabled item
            // none.
            Assert.Equal(3, ApPdf.Stamp(path, stamp));

            var pdf = AutoPublishTests.Pdf(path);
            var first = TextAt(pdf.Pages[0]);
            Assert.Single(TextAt(pdf.Pages[1]));
            double w = pdf.Pages[0].Width.Point, h = pdf.Pages[0].Height.Point;
            // With no position given, the item lands in the bottom-right quarter.
            Assert.True(first[0].X > w / 2 && first[0].Y < h / 2);
            // 10 mm at 72 points per 25.4 mm is about 28.35 points from the left edge.
            Assert.Equal(10 * 72 / 25.4, first[1].X, 2);
            Assert.True(first[1].Y > h / 2);
        }

        /// <summary>Where each text is set on the page (PDF units, origin bottom left).</summary>
        private static List<(double X, double Y)> TextAt(PdfPage page)
        {
            // PDF numbers always use a dot, so they are parsed with the invariant culture.
            double N(CObject o) => double.Parse(o.ToString(), CultureInfo.InvariantCulture);
            return ContentReader.ReadContent(page).OfType<COperator>().Where(o => o.OpCode.Name == "Td")
                .Select(o => (N(o.Operands[0]), N(o.Operands[1]))).ToList();
        }
    }
}
