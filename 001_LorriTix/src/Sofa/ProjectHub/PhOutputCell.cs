/*
 * Builds the display for one node's output in one format. Colours come from the output's state,
 * text from PhExcel.StateText, and the tooltip is assembled from the path, date, link details and,
 * for stale outputs, the source node's version and date. A null info is treated as NotApplicable
 * and shows a dash. When someone holds the output checked out, a lock line is appended in every
 * other state.
 */
using System;
using System.Windows.Media;
using Sofa.Core.Localization;

namespace Sofa.ProjectHub
{
    /// <summary>Bir çıktı biçimi için tablo hücresi; durum metni, renkleri ve açıklaması.</summary>
    internal sealed class PhOutputCell
    {
        public PhOutputInfo Info { get; }
        public string Text { get; }
        public string ToolTip { get; }
        public Brush Foreground { get; }
        public Brush Background { get; }

        public PhOutputCell(PhOutputInfo info, PhBomNode source)
        {
            Info = info;
            // Null info maps to NotApplicable so the brushes are set before the early return
            // below.
            var (bg, fg) = PhUi.StateBrushes(info?.State ?? PhOutputState.NotApplicable);
            Foreground = fg;
            Background = bg;

            // The early return skips the lock line, so not-applicable cells never show one.
            if (info == null || info.State == PhOutputState.NotApplicable)
            {
                Text = "—";
                ToolTip = L.T("PH.Out.NotApplicableHint");
                return;
            }

            var date = info.Date.HasValue ? info.Date.Value.ToString("g", L.Culture) : "";
            // Linked outputs cite the source version they were made from; other outputs get the
            // name-based hint.
            var how = info.Linked ? L.F("PH.Out.LinkedHint", info.SourceVersion) : L.T("PH.Out.NameHint");

            Text = PhExcel.StateText(info);
            switch (info.State)
            {
                case PhOutputState.Current:
                    ToolTip = info.Path + "\n"
                        + L.F("PH.Out.DateHint", date) + "\n" + how;
                    break;
                // Stale tooltips add the source's current version and date so they can be compared
                // with the output date.
                case PhOutputState.Stale:
                    ToolTip = info.Path + "\n"
                        + L.F("PH.Out.DateHint", date) + "\n"
                        + L.F("PH.Out.SourceHint", source.Version,
                              source.VersionDate.HasValue
                                  ? source.VersionDate.Value.ToString("g", L.Culture) : "") + "\n"
                        + how;
                    break;
                // Every state other than Current and Stale gets the missing hint, without path or
                // date.
                default:
                    ToolTip = L.T("PH.Out.MissingHint");
                    break;
            }
            // Appended after whichever tooltip the switch built, including the missing hint.
            if (!string.IsNullOrEmpty(info.CheckedOutBy))
                ToolTip += "\n" + L.F("PH.Out.LockedHint", info.CheckedOutBy);
        }
    }
}
