/*
 * A modal dialog that asks for a password for a named vault. It shows a title, a help line built
 * from the vault name, a password box and OK/Cancel buttons. Ask shows it and returns the typed
 * text, or null when the dialog is not confirmed.
 */
using System.Windows;
using System.Windows.Controls;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace Sofa.ProjectHub
{
    /// <summary>SQL parola sorgusu.</summary>
    internal sealed class PhPassphraseDialog : SofaWindow
    {
        /// <summary>
        /// Reads the box directly, so the value only means something after the dialog has closed
        /// with a true result, which is how Ask uses it.
        /// </summary>
        public string Passphrase { get { return _box.Password; } }

        readonly PasswordBox _box = new PasswordBox { Margin = new Thickness(0, 10, 0, 0) };

        public PhPassphraseDialog(string vaultName)
        {
            Title = "ProjectHub";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;

            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new TextBlock { Text = L.T("PH.Pass.Title"), Style = (Style)Theme["Title"] });
            panel.Children.Add(new TextBlock
            {
                Text = L.F("PH.Pass.Help", vaultName ?? ""),
                Style = (Style)Theme["Subtitle"],
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
            panel.Children.Add(_box);

            var buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            var ok = new Button { Content = L.T("Common.Ok"), IsDefault = true, Style = (Style)Theme["PrimaryButton"] };
            // IsDefault lets Enter trigger this handler, but the dialog only closes when something
            // was typed, so a confirmed dialog never yields an empty string.
            ok.Click += delegate { if (_box.Password.Length > 0) DialogResult = true; };
            // IsCancel lets Escape close the dialog with a false result, which Ask turns into
            // null.
            var cancel = new Button { Content = L.T("Common.Cancel"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);

            Content = panel;
            // Focus is set on Loaded because the box cannot take keyboard focus before it is
            // shown.
            Loaded += delegate { _box.Focus(); };
        }

        /// <summary>Parolayı sorar; iptalde null döner.</summary>
        public static string Ask(string vaultName)
        {
            var d = new PhPassphraseDialog(vaultName);
            // Comparing with true makes both a false and a null result return null.
            return d.ShowDialogOwned() == true ? d.Passphrase : null;
        }
    }
}
