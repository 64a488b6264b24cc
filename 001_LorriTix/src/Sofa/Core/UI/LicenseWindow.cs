/*
 * Builds a fixed-width dialog that shows the licence manager's status and, when licence info
 * exists, its customer, expiry and products, with buttons to load a licence file, remove the
 * licence or close. Load and Remove run through Msg.Guard, so an exception is logged and shown
 * rather than escaping the click handler. Each of them ends by calling ShowState, which rebuilds
 * the rows from the manager's current state.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Sofa.Core.Licensing;
using Sofa.Core.Localization;

namespace Sofa.Core.UI
{
    /// <summary>Shows the licence's state, customer and products; loads a licence file or removes the licence.</summary>
    public sealed class LicenseWindow : SofaWindow
    {
        private readonly LicenseManager _manager;
        /// <summary>
        /// Holds the rows that Line adds; ShowState clears it first, so rows are never added twice.
        /// </summary>
        private readonly StackPanel _details = new StackPanel();

        public LicenseWindow(LicenseManager manager)
        {
            _manager = manager;
            Title = L.T("Pdm.License");
            Width = 480;
            // The height follows the content, so a longer product list makes the window taller.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;

            var load = new Button { Content = L.T("License.Load"), Style = (Style)Theme["PrimaryButton"], Margin = new Thickness(0, 0, 8, 0) };
            load.Click += delegate { Msg.Guard(Load); };
            var remove = new Button { Content = L.T("License.Remove"), Style = (Style)Theme["ToolButton"] };
            remove.Click += delegate { Msg.Guard(Remove); };
            var close = new Button { Content = L.T("Common.Close"), IsCancel = true, MinWidth = 90 };
            close.Click += delegate { Close(); };
            // With LastChildFill off, Close keeps its own size at the right edge, while Load and
            // Remove stay on the left.
            var buttons = new DockPanel { Margin = new Thickness(0, 18, 0, 0), LastChildFill = false };
            DockPanel.SetDock(close, Dock.Right);
            buttons.Children.Add(load);
            buttons.Children.Add(remove);
            buttons.Children.Add(close);

            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new TextBlock { Text = L.T("Common.License"), Style = (Style)Theme["Title"] });
            panel.Children.Add(_details);
            panel.Children.Add(buttons);
            Content = panel;
            ShowState();
        }

        private void ShowState()
        {
            _details.Children.Clear();
            var info = _manager.Info;
            // The status row is shown even without info; its text key is "License.State." followed
            // by the state value's text.
            Line(L.T("Common.Status"), L.T("License.State." + _manager.State));
            if (info == null) return;
            Line(L.T("License.Customer"), info.Customer);
            // A missing expiry date shows a dash; otherwise it is a short date in L.Culture.
            Line(L.T("License.Expires"), info.Expires?.ToString("d", L.Culture) ?? "—");
            // Each product goes on its own line, with a check mark when the manager reports it
            // enabled, otherwise a dash.
            Line(L.T("License.Products"), string.Join("\n", info.Products.Select(p => (_manager.IsEnabled(p) ? "✓ " : "— ") + p)));
        }

        private void Line(string label, string value)
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            row.Children.Add(new TextBlock { Text = label, Width = 130, Style = (Style)Theme["FieldLabel"] });
            row.Children.Add(new TextBlock { Text = value ?? "", TextWrapping = TextWrapping.Wrap });
            _details.Children.Add(row);
        }

        private void Load()
        {
            // A null path ends the method with nothing changed; a read error goes to Msg.Guard.
            string path = FormDialog.PickOpen(null, L.T("License.FileFilter") + "|*.lic;*.txt");
            if (path == null) return;
            if (_manager.Install(File.ReadAllText(path))) Msg.Info(L.T("License.Installed"));
            else Msg.Warn(L.T("License.Refused"));
            ShowState();
        }

        private void Remove()
        {
            // Confirm also answers no when no box can be shown, so nothing is removed then.
            if (!Msg.Confirm(L.T("License.ConfirmRemove"))) return;
            _manager.Remove();
            ShowState();
        }
    }
}
