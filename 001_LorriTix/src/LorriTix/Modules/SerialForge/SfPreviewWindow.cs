/*
 * Shows naming preview rows in a resizable, read-only grid with eight columns bound to row
 * properties. A header above the grid shows the row counts. An Apply button appears only when
 * canApply is true; it sets ApplyRequested and closes with DialogResult true. Closing with the
 * Close button, Escape or the window frame leaves ApplyRequested false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>Adlandırma önizleme penceresi — büyütülebilir, listeli.</summary>
    internal sealed class SfPreviewWindow : SofaWindow
    {
        public bool ApplyRequested { get; private set; }

        public SfPreviewWindow(List<SfPreviewRow> rows, bool canApply)
        {
            // Texts are registered before any L.T lookup below, so the keys resolve.
            SerialForgeModule.RegisterTexts();
            // A null list is treated as empty, so the header counts show zero.
            rows = rows ?? new List<SfPreviewRow>();
            Title = "SerialForge — " + L.T("SF.Cmd.Preview");
            Width = 1100; Height = 560; MinWidth = 700; MinHeight = 320;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            DataGrid grid = SfUi.Table(rows, false);
            grid.IsReadOnly = true;
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Pv.Status"), "Status", 110));
            grid.Columns.Add(SfUi.TextColumn(L.T("Common.File"), "File", 200));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Pv.NewName"), "NewName", 210));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Rule"), "Rule", 130));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Pv.Vars"), "Variables", 220));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Pv.Drawings"), "Drawings", 200));
            grid.Columns.Add(SfUi.TextColumn(L.T("SF.Pv.Detail"), "Detail", 260));
            grid.Columns.Add(SfUi.TextColumn(L.T("Common.Folder"), "Folder", 220));

            var header = new StackPanel
            { Margin = new System.Windows.Thickness(16, 12, 16, 4) };
            header.Children.Add(new TextBlock
            { Text = L.T("SF.Cmd.Preview"), Style = (Style)Theme["Title"] });
            // Renames are counted by comparing Status with the localized rename text, so rows must
            // have been built with the same key and language. For example, 5 rows of which 3 are
            // renames pass 5 and 3 to the help text.
            header.Children.Add(SfUi.Help(L.F("SF.Pv.Help", rows.Count,
                rows.Count(r => r.Status == L.T("SF.Pv.Rename")))));

            var bar = new StackPanel
            { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
              Margin = new System.Windows.Thickness(16, 8, 16, 14) };
            if (canApply)
                bar.Children.Add(SfUi.Btn(L.T("SF.Pv.Apply"), () => { ApplyRequested = true; DialogResult = true; }, true));
            // IsCancel lets Escape trigger this button, which closes the dialog without setting
            // ApplyRequested.
            var close = new Button { Content = L.T("Common.Close"), IsCancel = true };
            bar.Children.Add(close);

            var dock = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(bar, Dock.Bottom);
            grid.Margin = new System.Windows.Thickness(16, 0, 16, 0);
            // The grid is added last so that, as the DockPanel's last child, it fills the space
            // left between header and bar.
            dock.Children.Add(header); dock.Children.Add(bar); dock.Children.Add(grid);
            Content = dock;
        }
    }
}
