/*
 * Runs JobContext.Execute with a failing job, a clean job and a cancelled job, and checks the
 * result lines, the order of undo steps and the cancel flag.
 */
using System;
using System.Linq;
using Sofa.Core.UI;
using Xunit;

namespace LorriTix.Tests
{
    /// <summary>How a job ends, as JobRunner runs it behind its window: failures and cancellation become result lines,
    /// and with undoAll the job's undo steps run, the last first.</summary>
    public class CoreJobTests
    {
        [Fact]
        public void A_failing_or_cancelled_job_ends_with_a_result_line_and_undoAll_rolls_it_back()
        {
            var undone = new System.Collections.Generic.List<string>();
            var failed = new JobContext();
            // With undoAll true, the throw after two OnUndo calls runs both steps, the last
            // registered first, and Execute returns false.
            Assert.False(failed.Execute(j =>
            {
                j.OnUndo(() => undone.Add("first"));
                j.Ok("a", "done");
                j.OnUndo(() => undone.Add("second"));
                throw new InvalidOperationException("broke");
            }, true));
            Assert.Equal(new[] { "second", "first" }, undone);
            // The job's own Ok line comes first, then an error carrying the exception message,
            // then an info line.
            Assert.Equal(new[] { ResultStatus.Ok, ResultStatus.Error, ResultStatus.Info }, failed.Results.Select(i => i.Status).ToArray());
            Assert.Equal("broke", failed.Results[1].Message);
            Assert.False(failed.IsCancelled);
            // A job that ends normally runs no undo step even with undoAll, so the count stays at
            // two.
            Assert.True(new JobContext().Execute(j => j.OnUndo(() => undone.Add("kept")), true));
            Assert.Equal(2, undone.Count);

            var cancelled = new JobContext();
            // Cancel makes the next Check stop the job, so the Ok after it never runs and the one
            // result line is a warning.
            cancelled.Execute(j => { j.Check(); j.Cancel(); j.Check(); j.Ok("b", "not reached"); }, false);
            Assert.True(cancelled.IsCancelled);
            Assert.Equal(ResultStatus.Warning, cancelled.Results.Single().Status);
        }
    }
}
