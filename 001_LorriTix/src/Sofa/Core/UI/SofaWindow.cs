using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Sofa.Core.UI
{
    /// <summary>
    /// Base window of every Sofa dialog: the shared look (<see cref="Theme"/>) and modal display owned
    /// by a native window handle, such as the PDM client's window.
    /// </summary>
    public class SofaWindow : Window
    {
        private static ResourceDictionary _theme;

        /// <summary>Owner of dialogs shown without an explicit owner; the host sets it before each command.</summary>
        public static IntPtr DefaultOwnerHandle { get; set; }

        /// <summary>
        /// Shared styles (PrimaryButton, ToolButton, SectionHeader, FieldLabel, Title, Subtitle) and brushes
        /// (Primary, PrimarySoft, Warning, TextMuted, TextSubtle, Border, Surface, SurfaceAlt, SurfaceMuted).
        /// </summary>
        public static ResourceDictionary Theme => _theme ?? (_theme = BuildTheme());

        public SofaWindow()
        {
            Resources.MergedDictionaries.Add(Theme);
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            Background = (Brush)Theme["Surface"];
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Shows the window modally, owned by <paramref name="owner"/> or, when that is zero, by
        /// <see cref="DefaultOwnerHandle"/>; with neither it is centred on the screen.
        /// </summary>
        public bool? ShowDialogOwned(IntPtr owner = default)
        {
            if (owner == IntPtr.Zero) owner = DefaultOwnerHandle;
            if (owner != IntPtr.Zero) new WindowInteropHelper(this).Owner = owner;
            else if (WindowStartupLocation == WindowStartupLocation.CenterOwner) WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return ShowDialog();
        }

        private static ResourceDictionary BuildTheme()
        {
            var d = new ResourceDictionary();
            Brush primary = Solid(d, "Primary", 0x1F, 0x5F, 0xAD);
            Solid(d, "PrimarySoft", 0xE3, 0xED, 0xF9);
            Solid(d, "Warning", 0xB8, 0x6E, 0x00);
            Brush muted = Solid(d, "TextMuted", 0x5F, 0x6B, 0x7A);
            Solid(d, "TextSubtle", 0x8A, 0x94, 0xA3);
            Brush border = Solid(d, "Border", 0xD5, 0xDA, 0xE1);
            Solid(d, "Surface", 0xFF, 0xFF, 0xFF);
            Brush alt = Solid(d, "SurfaceAlt", 0xF4, 0xF6, 0xF9);
            Solid(d, "SurfaceMuted", 0xEC, 0xEF, 0xF3);

            d["PrimaryButton"] = MakeStyle(typeof(Button),
                (Control.BackgroundProperty, primary), (Control.ForegroundProperty, Brushes.White),
                (Control.BorderBrushProperty, primary), (Control.FontWeightProperty, FontWeights.SemiBold),
                (Control.PaddingProperty, new Thickness(14, 5, 14, 5)), (FrameworkElement.MinWidthProperty, 90.0));
            d["ToolButton"] = MakeStyle(typeof(Button),
                (Control.BackgroundProperty, alt), (Control.BorderBrushProperty, border),
                (Control.PaddingProperty, new Thickness(8, 3, 8, 3)), (FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0)));
            d["SectionHeader"] = MakeStyle(typeof(TextBlock),
                (TextBlock.FontWeightProperty, FontWeights.Bold), (TextBlock.FontSizeProperty, 11.0),
                (TextBlock.ForegroundProperty, primary), (FrameworkElement.MarginProperty, new Thickness(0, 14, 0, 4)));
            d["FieldLabel"] = MakeStyle(typeof(TextBlock),
                (TextBlock.TextWrappingProperty, TextWrapping.Wrap), (FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0)));
            d["Title"] = MakeStyle(typeof(TextBlock),
                (TextBlock.FontSizeProperty, 18.0), (TextBlock.FontWeightProperty, FontWeights.SemiBold),
                (FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4)));
            d["Subtitle"] = MakeStyle(typeof(TextBlock),
                (TextBlock.ForegroundProperty, muted), (TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            return d;
        }

        private static Brush Solid(ResourceDictionary d, string key, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            d[key] = brush;
            return brush;
        }

        private static Style MakeStyle(Type target, params (DependencyProperty Property, object Value)[] setters)
        {
            var style = new Style(target);
            foreach (var s in setters) style.Setters.Add(new Setter(s.Property, s.Value));
            style.Seal();
            return style;
        }
    }
}
