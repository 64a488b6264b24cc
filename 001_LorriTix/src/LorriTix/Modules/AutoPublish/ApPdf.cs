/*
 * Stamps text blocks and a centred diagonal watermark onto every selected page of a PDF,
 * concatenates PDFs with a bookmark per file, and reads page counts and top-level bookmark titles.
 * Every entry point reads the whole file into memory before PdfSharp opens it, so no file handle
 * stays open on that path. Stamp and Merge both go through EnsureFonts, which installs font
 * resolution once for the process; Stamp calls it before creating any XFont. For each page, Stamp
 * calls ApplyRotation to turn the drawing plane to match /Rotate, then passes that plane's size to
 * DrawBlock, which places each text block in those upright coordinates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace LorriTix.Modules.AutoPublish
{
    /// <summary>
    /// PDF post-processing done with PdfSharp:
    /// text stamps (rotation / opacity / position / per-page), diagonal
    /// background watermarks, page counting, bookmark listing and PDF
    /// merging.
    /// Coordinates handled during stamping follow the page's /Rotate
    /// (the drawing plane is the *unrotated* page rectangle, the viewer
    /// shows it rotated).
    /// </summary>
    public static class ApPdf
    {
        /// <summary>
        /// Converts the millimetre offsets in stamp items to PDF points; for example, 10 mm becomes
        /// 10 × 72 / 25.4 ≈ 28.35 pt.
        /// </summary>
        private const double MmToPt = 72.0 / 25.4;

        /// <summary>
        /// Stamps text blocks and an optional watermark onto a PDF
        /// in place. Returns the number of drawn items.
        /// </summary>
        public static int Stamp(string path, ApStamp stamp, Func<string, string> render = null)
        {
            // A null or disabled stamp leaves the file untouched and is not saved again.
            if (stamp == null || !stamp.Enabled)
                return 0;

            // Drops null, disabled and blank items up front, so later steps can dereference each
            // item without checks.
            var items = (stamp.Items ?? new List<ApStampItem>())
                .Where(i => i != null && i.Enabled && !string.IsNullOrWhiteSpace(i.Text))
                .ToList();
            // If render returns null, the raw watermark text is used, so a resolver with no result
            // never blanks the watermark.
            string wmText = string.IsNullOrWhiteSpace(stamp.WatermarkText)
                ? null
                : (render?.Invoke(stamp.WatermarkText) ?? stamp.WatermarkText);
            // Returning before the file is opened means a stamp with nothing to draw never
            // rewrites the PDF.
            if (items.Count == 0 && string.IsNullOrWhiteSpace(wmText))
                return 0;
            EnsureFonts();

            // Resolve variables once per text item (project metadata is
            // document-wide, not page-specific).
            var resolved = items.Select(i =>
                (Item: i, Text: (render?.Invoke(i.Text) ?? i.Text).Replace("\\n", "\n"))).ToList();

            PdfDocument doc;
            // Modify mode is what lets pages be drawn on and saved back to the same path at the
            // end.
            using (var rs = new MemoryStream(File.ReadAllBytes(path)))
                doc = PdfReader.Open(rs, PdfDocumentOpenMode.Modify);

            int drawn = 0;
            string fontName = string.IsNullOrWhiteSpace(stamp.FontName) ? "Arial" : stamp.FontName;
            var opts = new XPdfFontOptions(PdfFontEncoding.Unicode);

            for (int idx = 0; idx < doc.PageCount; idx++)
            {
                var page = doc.Pages[idx];
                // Append draws on top of the page's existing content instead of beneath it.
                using (var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
                {
                    // From here on, coordinates are in the upright plane; on a 90° page of 595×842
                    // pt, view is 842×595.
                    XSize view = ApplyRotation(gfx, page);

                    foreach (var (it, t) in resolved)
                    {
                        // Each item is counted once per page it lands on; for example, two items
                        // on every page of a three-page file plus a watermark give 9.
                        if (!PageSelected(it.Pages, idx, doc.PageCount)) continue;
                        if (string.IsNullOrWhiteSpace(t)) continue;
                        // Clamping the size to at least 1 keeps a zero or negative font size from
                        // reaching XFont.
                        var font = new XFont(fontName, Math.Max(1, it.FontSize),
                            it.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular, opts);
                        var brush = new XSolidBrush(ParseColor(it.Color, it.Opacity));
                        DrawBlock(gfx, view, t, font, brush, it.Position,
                            it.OffsetX * MmToPt, it.OffsetY * MmToPt, it.Rotation);
                        drawn++;
                    }

                    if (!string.IsNullOrWhiteSpace(wmText))
                    {
                        var font = new XFont(fontName, Math.Max(1, stamp.WatermarkFontSize),
                            XFontStyleEx.Bold, opts);
                        var brush = new XSolidBrush(ParseColor(stamp.WatermarkColor, stamp.WatermarkOpacity));
                        // Save/Restore limits the watermark rotation to this draw, so the next
                        // page starts from a fresh transform anyway.
                        var state = gfx.Save();
                        // Watermark is drawn in the un-rotated drawing
                        // plane and spins with the page so it always
                        // reads diagonally in the displayed page.
                        var center = new XPoint(view.Width / 2, view.Height / 2);
                        gfx.RotateAtTransform(stamp.WatermarkAngle, center);
                        var sz = gfx.MeasureString(wmText, font);
                        // Subtracting half the measured size puts the text's middle on the
                        // rotation centre, so any angle keeps it centred on the page.
                        gfx.DrawString(wmText, font, brush, center.X - sz.Width / 2, center.Y - sz.Height / 2, XStringFormats.TopLeft);
                        gfx.Restore(state);
                        drawn++;
                    }
                }
            }

            doc.Save(path);
            return drawn;
        }

        /// <summary>
        /// Concatenates PDFs in list order (per-file bookmark + optional
        /// per-page bookmarks). Returns total pages written.
        /// </summary>
        public static int Merge(IEnumerable<ApMergeItem> items, string outputPath, List<string> errors = null)
        {
            // The output starts empty; pages are only ever added from inputs that open
            // successfully.
            var output = new PdfDocument();
            output.PageLayout = PdfPageLayout.SinglePage;
            // UseOutlines opens the viewer with the bookmark panel showing the per-file bookmarks
            // built below.
            output.PageMode = PdfPageMode.UseOutlines;

            foreach (var src in items ?? Enumerable.Empty<ApMergeItem>())
            {
                try
                {
                    PdfDocument input;
                    // PdfSharp only allows AddPage with pages from a document opened in Import
                    // mode.
                    using (var rs = new MemoryStream(File.ReadAllBytes(src.Path)))
                        input = PdfReader.Open(rs, PdfDocumentOpenMode.Import);
                    PdfOutline bm = null;
                    for (int p = 0; p < input.PageCount; p++)
                    {
                        var page = output.AddPage(input.Pages[p]);
                        // The file-level bookmark points at the file's first page and is created
                        // expanded; when a file has no pages, it gets no bookmark, and none of its
                        // page bookmarks are added.
                        if (p == 0)
                            bm = output.Outlines.Add(string.IsNullOrWhiteSpace(src.Bookmark) ? Path.GetFileNameWithoutExtension(src.Path) : src.Bookmark, page, true);
                        // PageBookmarks is indexed by page number within the source file; missing,
                        // short or blank entries just skip that page's child bookmark.
                        if (bm != null && src.PageBookmarks != null && p < src.PageBookmarks.Count && !string.IsNullOrWhiteSpace(src.PageBookmarks[p]))
                            bm.Outlines.Add(src.PageBookmarks[p], page, false);
                    }
                }
                catch (Exception ex)
                {
                    // A failing file is recorded and skipped, so the merge continues with the
                    // remaining files.
                    errors?.Add(Path.GetFileName(src.Path) + ": " + ex.Message);
                }
            }

            // Reached when the list is empty or every file failed; nothing is written in that
            // case.
            if (output.PageCount == 0)
                throw new ApException("Nothing to merge");
            string dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // A saved PDFsharp 6 document can no longer be used, so the count is taken first.
            int pages = output.PageCount;
            output.Save(outputPath);
            return pages;
        }

        /// <summary>
        /// PDFsharp 6 resolves no font by itself: set once, before the first XFont, Windows fonts
        /// under Windows and the package's failsafe fonts elsewhere.
        /// </summary>
        internal static void EnsureFonts()
        {
            // A non-null fallback resolver serves as the marker that setup has already run, so
            // repeated calls do nothing.
            if (GlobalFontSettings.FallbackFontResolver != null) return;
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
        }

        // ---------------------------------------------------------------

        /// <summary>
        /// Translates/rotates the drawing plane to match the page's /Rotate
        /// and returns the size of the resulting drawing plane.
        /// </summary>
        private static XSize ApplyRotation(XGraphics gfx, PdfPage page)
        {
            double w = gfx.PageSize.Width, h = gfx.PageSize.Height;
            // Normalises any multiple of 90, including negatives: -90 gives ((-90 % 360) + 360) %
            // 360 = 270, and 450 gives 90; other values take the default.
            switch (((page.Rotate % 360) + 360) % 360)
            {
                case 90:
                    // Translating before rotating moves the origin to the corner the viewer shows
                    // at top left, so (0,0) of the new plane is the displayed top-left corner.
                    gfx.TranslateTransform(0, h);
                    gfx.RotateTransform(-90);
                    return new XSize(h, w);
                case 180:
                    gfx.TranslateTransform(w, h);
                    gfx.RotateTransform(180);
                    return new XSize(w, h);
                case 270:
                    gfx.TranslateTransform(w, 0);
                    gfx.RotateTransform(90);
                    return new XSize(h, w);
                default:
                    return new XSize(w, h);
            }
        }

        private static void DrawBlock(XGraphics gfx, XSize view, string text, XFont font, XBrush brush,
            string position, double dx, double dy, double rotation)
        {
            // An input of "\r\n" splits on '\n', and the trailing '\r' is trimmed, so Windows and
            // Unix line breaks both work.
            var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            // Blank lines are measured as a space so they still have a height and keep the spacing
            // between lines.
            var sizes = lines.Select(l => gfx.MeasureString(l.Length == 0 ? " " : l, font)).ToArray();
            double blockW = sizes.Max(s => s.Width);
            double blockH = sizes.Max(s => s.Height);
            // Every line advances by the tallest line's height, so three 12 pt-high lines give a
            // totalH of 36.
            double lineStep = blockH;
            double totalH = lineStep * lines.Length;

            string pos = (position ?? "BottomRight").ToLowerInvariant();
            // Matching works on the lower-cased name's prefix and suffix, so "TopLeft",
            // "BottomCenter" and similar combine freely; any other name is centred on that axis,
            // and a null position acts as BottomRight. For example, bottomright on a 595 pt wide
            // plane with dx 28.35 and blockW 100 gives left = 466.65.
            double left = pos.EndsWith("left") ? dx
                        : pos.EndsWith("right") ? view.Width - dx - blockW
                        : (view.Width - blockW) / 2.0;
            double top = pos.StartsWith("top") ? dy
                       : pos.StartsWith("bottom") ? view.Height - dy - totalH
                       : (view.Height - totalH) / 2.0;
            if (pos == "center") { left = (view.Width - blockW) / 2.0; top = (view.Height - totalH) / 2.0; }

            var state = gfx.Save();
            // The block rotates about its own centre, so the anchor position stays the same
            // whatever the angle.
            if (Math.Abs(rotation) > 0.01)
                gfx.RotateAtTransform(rotation, new XPoint(left + blockW / 2.0, top + totalH / 2.0));

            for (int i = 0; i < lines.Length; i++)
            {
                // Lines are aligned within the block on the same side as the anchor; for example,
                // in a right-anchored block, shorter lines end at its right edge.
                double x = pos.EndsWith("right") ? left + blockW - sizes[i].Width
                         : pos.EndsWith("left")  ? left
                                                 : left + (blockW - sizes[i].Width) / 2.0;
                gfx.DrawString(lines[i], font, brush, x, top + i * lineStep, XStringFormats.TopLeft);
            }

            gfx.Restore(state);
        }

        private static bool PageSelected(string pages, int index, int count)
        {
            // Case-insensitive; anything other than first or last, including null, selects every
            // page. In a one-page file, first and last both select page 0.
            switch ((pages ?? "All").ToLowerInvariant())
            {
                case "first": return index == 0;
                case "last":  return index == count - 1;
                default:      return true;
            }
        }

        public static XColor ParseColor(string hex, double opacity)
        {
            int r = 0, g = 0, b = 0, a = 255;
            // Accepts RRGGBB or AARRGGBB with or without '#'; any other length leaves opaque
            // black.
            string s = (hex ?? "").Trim().TrimStart('#');
            try
            {
                if (s.Length == 6)
                {
                    r = int.Parse(s.Substring(0, 2), NumberStyles.HexNumber);
                    g = int.Parse(s.Substring(2, 2), NumberStyles.HexNumber);
                    b = int.Parse(s.Substring(4, 2), NumberStyles.HexNumber);
                }
                else if (s.Length == 8)
                {
                    a = int.Parse(s.Substring(0, 2), NumberStyles.HexNumber);
                    r = int.Parse(s.Substring(2, 2), NumberStyles.HexNumber);
                    g = int.Parse(s.Substring(4, 2), NumberStyles.HexNumber);
                    b = int.Parse(s.Substring(6, 2), NumberStyles.HexNumber);
                }
            }
            catch (FormatException) { }
            // Opacity is a percentage, and values of 0 or less or above 100 mean fully opaque. For
            // example, "#80FF0000" at 50 gives alpha round(128 × 50 / 100) = 64.
            double o = opacity <= 0 || opacity > 100 ? 100 : opacity;
            a = (int)Math.Round(a * o / 100.0);
            return XColor.FromArgb(a, r, g, b);
        }

        public static int PageCount(string path)
        {
            using (var rs = new MemoryStream(File.ReadAllBytes(path)))
                return PdfReader.Open(rs, PdfDocumentOpenMode.Import).PageCount;
        }

        public static List<string> Bookmarks(string path)
        {
            using (var rs = new MemoryStream(File.ReadAllBytes(path)))
            {
                var doc = PdfReader.Open(rs, PdfDocumentOpenMode.Modify);
                // Only top-level outline titles are returned; nested bookmarks are not listed.
                return doc.Outlines.Select(o => o.Title).ToList();
            }
        }
    }
}
