using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using Sofa.Core.Localization;
using Sofa.Core.Logging;

namespace Sofa.Core.UI
{
    /// <summary>
    /// Message boxes captioned with <see cref="AppTitle"/> and owned by the host's window. Where no box can
    /// be shown (no WPF on this machine), the text goes to the log instead and Confirm answers no.
    /// </summary>
    public static class Msg
    {
        /// <summary>Caption of every message box.</summary>
        public static string AppTitle { get; set; } = "Sofa";

        public static void Info(string text) { Show(text, Kind.Info); }

        public static void Warn(string text) { Show(text, Kind.Warn); }

        public static void Error(string text)
        {
            Log.Error(text);
            Show(text, Kind.Error);
        }

        /// <summary>Logs the exception with its stack and shows the text with the exception's message.</summary>
        public static void Error(string text, Exception ex)
        {
            Log.Error(text, ex);
            Show(ex == null ? text : text + "\n\n" + ex.Message, Kind.Error);
        }

        /// <summary>Asks a yes/no question; true for yes.</summary>
        public static bool Confirm(string text)
        {
            return Show(text, Kind.Question);
        }

        /// <summary>Runs <paramref name="action"/>; any exception is logged and shown, never rethrown.</summary>
        public static void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex) { Error(L.T("Common.UnexpectedError"), ex); }
        }

        private enum Kind { Info, Warn, Error, Question }

        /// <summary>Shows the box; true when a question is answered yes.</summary>
        private static bool Show(string text, Kind kind)
        {
            try { return Box(text, kind); }
            catch (Exception ex)
            {
                Log.Warn("Message not shown (" + ex.GetType().Name + "): " + text);
                return false;
            }
        }

        // Kept apart, with no WPF type in the signatures above, so WPF is loaded only when a box is shown.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Box(string text, Kind kind)
        {
            var buttons = kind == Kind.Question ? MessageBoxButton.YesNo : MessageBoxButton.OK;
            var image = kind == Kind.Info ? MessageBoxImage.Information : kind == Kind.Warn ? MessageBoxImage.Warning
                      : kind == Kind.Error ? MessageBoxImage.Error : MessageBoxImage.Question;
            return Box(text, buttons, image) == MessageBoxResult.Yes;
        }

        private static MessageBoxResult Box(string text, MessageBoxButton buttons, MessageBoxImage image)
        {
            var app = Application.Current;
            Window active = app != null && app.Dispatcher.CheckAccess() ? app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) : null;
            if (active != null) return MessageBox.Show(active, text, AppTitle, buttons, image);
            if (SofaWindow.DefaultOwnerHandle == IntPtr.Zero || Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                return MessageBox.Show(text, AppTitle, buttons, image);
            // A hidden window owned by the host's window passes that ownership on to the box.
            var anchor = new Window { ShowInTaskbar = false, WindowStyle = WindowStyle.None, Width = 0, Height = 0 };
            new WindowInteropHelper(anchor) { Owner = SofaWindow.DefaultOwnerHandle }.EnsureHandle();
            try { return MessageBox.Show(anchor, text, AppTitle, buttons, image); }
            finally { anchor.Close(); }
        }
    }
}
