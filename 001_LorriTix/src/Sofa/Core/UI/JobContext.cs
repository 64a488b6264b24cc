using System;
using System.Collections.Generic;
using System.Linq;
using Sofa.Core.Logging;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("LorriTix.Tests")]

namespace Sofa.Core.UI
{
    /// <summary>Outcome class of one result line of a job.</summary>
    public enum ResultStatus
    {
        Ok,
        Info,
        Warning,
        Error,
        Skipped,
    }

    /// <summary>One result line: what it is about and what happened.</summary>
    public sealed class JobItem
    {
        public JobItem(ResultStatus status, string item, string message)
        {
            Status = status;
            Item = item ?? "";
            Message = message ?? "";
        }

        public ResultStatus Status { get; }
        public string Item { get; }
        public string Message { get; }
    }

    /// <summary>What <see cref="JobRunner.Run"/> returns once the job has ended.</summary>
    public sealed class JobResult
    {
        public bool IsCancelled { get; internal set; }
    }

    /// <summary>
    /// The job's side of a running job: progress, result lines, cancellation and roll-back steps. It holds
    /// no window, so logic can be given one that was made with <c>new JobContext()</c>. Thread-safe.
    /// </summary>
    public sealed class JobContext
    {
        private readonly object _sync = new object();
        private readonly List<JobItem> _items = new List<JobItem>();
        private readonly List<Action> _undo = new List<Action>();
        private volatile bool _cancelled;
        private volatile int _total;
        private volatile string _current;
        private int _done;

        /// <summary>Number of steps the job expects; 0 when unknown.</summary>
        public int Total { get { return _total; } set { _total = value; } }

        /// <summary>Steps done so far.</summary>
        public int Done { get { return _done; } }

        /// <summary>What the job is working on now.</summary>
        public string Current { get { return _current; } }

        public bool IsCancelled { get { return _cancelled; } }

        /// <summary>Asks the job to stop; it stops at its next <see cref="Check"/>.</summary>
        public void Cancel() { _cancelled = true; }

        /// <summary>Throws <see cref="OperationCanceledException"/> once the job was cancelled.</summary>
        public void Check()
        {
            if (_cancelled) throw new OperationCanceledException();
        }

        /// <summary>Counts one step done; a non-null <paramref name="current"/> also becomes the current text.</summary>
        public void Step(string current)
        {
            System.Threading.Interlocked.Increment(ref _done);
            if (current != null) _current = current;
        }

        /// <summary>Sets the current text without counting a step.</summary>
        public void SetCurrent(string current) { _current = current; }

        public void Ok(string item, string msg) { Add(ResultStatus.Ok, item, msg); }

        public void Warn(string item, string msg) { Add(ResultStatus.Warning, item, msg); }

        public void Error(string item, string msg) { Add(ResultStatus.Error, item, msg); }

        /// <summary>Logs the exception and adds its message as an error line.</summary>
        public void Error(string item, Exception ex)
        {
            Log.Error("Job: " + item, ex);
            Add(ResultStatus.Error, item, ex?.Message);
        }

        public void Skip(string item, string msg) { Add(ResultStatus.Skipped, item, msg); }

        public void Info(string msg) { Add(ResultStatus.Info, "", msg); }

        public void Add(ResultStatus status, string item, string msg)
        {
            lock (_sync) _items.Add(new JobItem(status, item, msg));
        }

        /// <summary>The result lines so far, in order.</summary>
        public IReadOnlyList<JobItem> Results
        {
            get { lock (_sync) return _items.ToArray(); }
        }

        /// <summary>Number of result lines of one status.</summary>
        public int Count(ResultStatus status)
        {
            lock (_sync) return _items.Count(i => i.Status == status);
        }

        /// <summary>
        /// Registers a step that undoes work just done. A job run with <c>undoAll</c> that fails or is
        /// cancelled runs these steps, the last first.
        /// </summary>
        public void OnUndo(Action undo)
        {
            if (undo != null) lock (_sync) _undo.Add(undo);
        }

        /// <summary>
        /// Runs <paramref name="work"/> on the calling thread. Cancellation and exceptions end the job with a
        /// result line instead of escaping; with <paramref name="undoAll"/> a failed or cancelled job is
        /// rolled back. Returns false when the job failed or was cancelled.
        /// </summary>
        internal bool Execute(Action<JobContext> work, bool undoAll)
        {
            bool ok = false;
            try
            {
                work(this);
                ok = !_cancelled;
            }
            catch (OperationCanceledException)
            {
                _cancelled = true;
            }
            catch (Exception ex)
            {
                Error("", ex);
            }
            if (_cancelled) Warn("", Localization.L.T("Job.Cancelled"));
            if (!ok && undoAll) RollBack();
            return ok;
        }

        private void RollBack()
        {
            Action[] steps;
            lock (_sync) { steps = _undo.ToArray(); _undo.Clear(); }
            for (int i = steps.Length - 1; i >= 0; i--)
            {
                try { steps[i](); }
                catch (Exception ex) { Error("", ex); }
            }
            Info(Localization.L.T("Job.RolledBack"));
        }
    }
}
