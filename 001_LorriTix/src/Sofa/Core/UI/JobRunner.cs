using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Sofa.Core.Localization;

namespace Sofa.Core.UI
{
    /// <summary>Runs a job off the UI thread behind a modal progress window with its result list.</summary>
    public static class JobRunner
    {
        /// <summary>
        /// Runs <paramref name="work"/> on a worker thread and blocks until it has ended and the window is
        /// closed. Exceptions from the work are shown in the result list, not rethrown.
        /// </summary>
        /// <param name="autoClose">Close the window by itself when the job ends without warnings or errors.</param>
        /// <param name="owner">Owner window; zero means <see cref="SofaWindow.DefaultOwnerHandle"/>.</param>
        /// <param name="undoAll">Roll the whole job back (its <see cref="JobContext.OnUndo"/> steps) when it fails or is cancelled.</param>
        public static JobResult Run(string title, Action<JobContext> work, bool autoClose = false, IntPtr owner = default,
                                    bool undoAll = false)
        {
            var job = new JobContext();
            var window = new JobWindow(title, job, autoClose);
            // STA, so the work may use COM objects and show message boxes as the UI thread does.
            var worker = new Thread(() =>
            {
                try { job.Execute(work, undoAll); }
                finally { window.Dispatcher.BeginInvoke(new Action(window.Finish)); }
            }) { IsBackground = true, Name = "Sofa job: " + title };
            worker.SetApartmentState(ApartmentState.STA);
            window.Loaded += delegate { worker.Start(); };
            window.ShowDialogOwned(owner);
            if (worker.IsAlive) worker.Join();
            return new JobResult { IsCancelled = job.IsCancelled };
        }

        private sealed class JobWindow : SofaWindow
        {
            private readonly JobContext _job;
            private readonly bool _autoClose;
            private readonly DispatcherTimer _timer;
            private readonly TextBlock _current = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 6) };
            private readonly ProgressBar _bar = new ProgressBar { Height = 14 };
            private readonly ListBox _list = new ListBox { Margin = new Thickness(0, 10, 0, 10) };
            private readonly TextBlock _summary = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            private readonly Button _button = new Button { MinWidth = 90 };
            private int _shown;
            private bool _running = true;

            public JobWindow(string title, JobContext job, bool autoClose)
            {
                _job = job;
                _autoClose = autoClose;
                Title = title;
                Width = 640;
                Height = 420;
                MinWidth = 400;
                MinHeight = 260;
                _button.Content = L.T("Common.Cancel");
                _button.Click += delegate
                {
                    if (_running) { _job.Cancel(); _button.IsEnabled = false; }
                    else Close();
                };
                var bottom = new DockPanel();
                DockPanel.SetDock(_button, Dock.Right);
                bottom.Children.Add(_button);
                bottom.Children.Add(_summary);
                var root = new DockPanel { Margin = new Thickness(14) };
                foreach (UIElement e in new UIElement[] { _current, _bar, bottom }) DockPanel.SetDock(e, Dock.Top);
                DockPanel.SetDock(bottom, Dock.Bottom);
                root.Children.Add(_current);
                root.Children.Add(_bar);
                root.Children.Add(bottom);
                root.Children.Add(_list);
                Content = root;
                _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(150), DispatcherPriority.Background, delegate { Refresh(); }, Dispatcher);
                // Closing while the job runs asks it to stop instead; the window closes once it has ended.
                Closing += (s, e) => { if (_running) { e.Cancel = true; _job.Cancel(); _button.IsEnabled = false; } };
            }

            private void Refresh()
            {
                int total = _job.Total, done = _job.Done;
                _bar.IsIndeterminate = _running && total <= 0;
                _bar.Maximum = Math.Max(1, total);
                _bar.Value = Math.Min(done, _bar.Maximum);
                _current.Text = _job.Current ?? "";
                var items = _job.Results;
                for (; _shown < items.Count; _shown++) _list.Items.Add(Line(items[_shown]));
                if (items.Count > 0) _list.ScrollIntoView(_list.Items[_list.Items.Count - 1]);
                _summary.Text = "✓ " + _job.Count(ResultStatus.Ok) + "   ⚠ " + _job.Count(ResultStatus.Warning)
                                + "   ✖ " + _job.Count(ResultStatus.Error) + "   ⤼ " + _job.Count(ResultStatus.Skipped);
            }

            private TextBlock Line(JobItem i)
            {
                string mark = i.Status == ResultStatus.Ok ? "✓" : i.Status == ResultStatus.Warning ? "⚠"
                            : i.Status == ResultStatus.Error ? "✖" : i.Status == ResultStatus.Skipped ? "⤼" : "•";
                Brush color = i.Status == ResultStatus.Error ? Brushes.Firebrick : i.Status == ResultStatus.Warning
                            ? (Brush)Theme["Warning"] : i.Status == ResultStatus.Skipped ? (Brush)Theme["TextMuted"] : Foreground;
                return new TextBlock
                {
                    Text = mark + " " + (i.Item.Length > 0 ? i.Item + " — " : "") + i.Message,
                    Foreground = color,
                    TextWrapping = TextWrapping.Wrap,
                };
            }

            /// <summary>Called on the UI thread once the job has ended.</summary>
            public void Finish()
            {
                _running = false;
                _timer.Stop();
                Refresh();
                _bar.IsIndeterminate = false;
                _bar.Value = _bar.Maximum;
                _button.Content = L.T("Common.Close");
                _button.IsEnabled = true;
                _button.IsDefault = true;
                if (_autoClose && !_job.IsCancelled && _job.Count(ResultStatus.Error) == 0 && _job.Count(ResultStatus.Warning) == 0)
                    Close();
            }
        }
    }
}
