/*
 * Tests CmsExecutionMonitoringService by running jobs through its Execute and ExecuteAsync
 * overloads against a CmsMonitorMemoryLogger, then checking each run's state, the time limit, the
 * error callback, how runs are kept apart, and the logger's overview and cleanup. Two helpers
 * drive the concurrency tests: RunTogether shows whether two actions overlapped, and
 * StartWaitingRun holds a run in the Active state until a test releases it. Every test that holds
 * a run open sets its release event before awaiting that run, so no background action is left
 * waiting.
 */
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace QuaraNo.Cms.MonitorExecution.Tests
{
    public class MonitorExecutionTests
    {
        /// <summary>
        /// Upper bound for every wait, so a hang fails the test after 30 seconds instead of
        /// blocking forever.
        /// </summary>
        private static readonly TimeSpan Generous = TimeSpan.FromSeconds(30);

        private static CmsExecutionMonitoringService NewService(CmsMonitorMemoryLogger logger = null)
        {
            // Framework logging is discarded; tests that read the overview pass in their own
            // memory logger.
            return new CmsExecutionMonitoringService(logger ?? new CmsMonitorMemoryLogger(), NullLogger<CmsExecutionMonitoringService>.Instance);
        }

        // Runs two jobs at once whose actions wait for each other at a barrier: true when they met,
        // that is when both actions ran at the same time.
        private static bool RunTogether(ICmsMonitorExecutionService service, string first, string second, TimeSpan wait)
        {
            using var barrier = new Barrier(2);
            var met = false;
            // An infinite limit keeps the service from cancelling an action while it waits at the
            // barrier.
            var runs = new[] { first, second }.Select(id => service.ExecuteAsync(id, Timeout.InfiniteTimeSpan, () => {
                // SignalAndWait returns true only if both actions arrive within wait. If the runs
                // are serialized, each one waits alone, times out after wait (500 ms in the tests)
                // and leaves met false.
                if (barrier.SignalAndWait(wait)) met = true;
            })).ToArray();
            // The limit allows for two serialized actions that each wait up to Generous.
            Assert.True(Task.WaitAll(runs, Generous * 2));
            // Both runs must still end Finished when the barrier times out, because a timed-out
            // SignalAndWait returns false rather than throwing.
            Assert.All(runs, r => Assert.Equal(MonitorExecutionState.Finished, r.Result.State));
            return met;
        }

        // Starts a run whose action waits until release is set, and returns once the action runs.
        private static Task<CmsMonitorExecutionTask> StartWaitingRun(ICmsMonitorExecutionService service, string identifier, ManualResetEventSlim release)
        {
            using var entered = new ManualResetEventSlim();
            var run = service.ExecuteAsync(identifier, Timeout.InfiniteTimeSpan, () => {
                entered.Set();
                release.Wait(Generous);
            });
            // Returning only after the action signals guarantees the run is Active when the caller
            // inspects it.
            Assert.True(entered.Wait(Generous));
            return run;
        }

        [Fact]
        public void RunJob()
        {
            var service = NewService();
            var ran = false;

            var task = service.Execute("job", () => ran = true);

            Assert.True(ran);
            Assert.Equal(MonitorExecutionState.Finished, task.State);
            Assert.NotNull(task.Start);
            // A duration above zero shows that the service recorded both a start and an end.
            Assert.True(task.Duration > TimeSpan.Zero);

            var unnamed = service.Execute(new CmsMonitorExecutionSettings() { Action = () => { } });
            // A run without an identifier is given a GUID string.
            Assert.True(Guid.TryParse(unnamed.Settings.Identifier, out _));

            Assert.Throws<ArgumentNullException>(() => service.Execute((CmsMonitorExecutionSettings)null));
            // Settings without an Action are rejected just like null settings.
            Assert.Throws<ArgumentNullException>(() => service.Execute(new CmsMonitorExecutionSettings() { Identifier = "none" }));
        }

        [Fact]
        public void RunUnderTimeLimit()
        {
            var service = NewService();
            using var release = new ManualResetEventSlim();
            try
            {
                // The action would block for up to 30 seconds, but the 50 ms limit ends the run as
                // Cancelled with no Exception recorded.
                var overrun = service.Execute("slow", TimeSpan.FromMilliseconds(50), () => release.Wait(Generous));
                Assert.Equal(MonitorExecutionState.Cancelled, overrun.State);
                Assert.Null(overrun.Exception);
            }
            finally
            {
                // This unblocks the action, which may still be waiting after its run was
                // cancelled.
                release.Set();
            }

            // After an overrun, the same service still finishes a quick job.
            Assert.Equal(MonitorExecutionState.Finished, service.Execute("quick", Generous, () => { }).State);
        }

        [Fact]
        public void ReportFailure()
        {
            var service = NewService();
            var thrown = new InvalidOperationException("broken");
            Exception reported = null;

            var task = service.Execute(new CmsMonitorExecutionSettings()
            {
                Identifier = "failing",
                Action = () => throw thrown,
                Error = e => reported = e
            });

            Assert.Equal(MonitorExecutionState.Exception, task.State);
            Assert.Same(thrown, task.Exception);
            Assert.Same(thrown, reported);

            var failingCallback = service.Execute(new CmsMonitorExecutionSettings()
            {
                Identifier = "failing callback",
                Action = () => throw thrown,
                Error = e => throw new InvalidOperationException("callback")
            });
            // A throwing Error callback doesn't escape Execute and leaves the state at Exception.
            Assert.Equal(MonitorExecutionState.Exception, failingCallback.State);

            // A TaskCanceledException thrown by the action counts as Cancelled, not as a failure.
            reported = null;
            var cancelled = service.Execute(new CmsMonitorExecutionSettings()
            {
                Identifier = "cancelled",
                Action = () => throw new TaskCanceledException(),
                Error = e => reported = e
            });
            Assert.Equal(MonitorExecutionState.Cancelled, cancelled.State);
            Assert.Null(cancelled.Exception);
            Assert.Null(reported);
        }

        [Fact]
        public async Task RunInBackground()
        {
            var service = NewService();
            var runs = 0;
            Action action = () => Interlocked.Increment(ref runs);

            // Each overload is awaited before the next one starts, so the three runs on one
            // identifier never overlap.
            var tasks = new[]
            {
                await service.ExecuteAsync("background", Generous, action),
                await service.ExecuteAsync(new CmsMonitorExecutionSettings() { Identifier = "background", Action = action }),
                await service.ExecuteAsync(new CmsMonitorExecutionTask() { Settings = new CmsMonitorExecutionSettings() { Identifier = "background", Action = action } })
            };

            Assert.Equal(3, runs);
            Assert.All(tasks, t => Assert.Equal(MonitorExecutionState.Finished, t.State));
        }

        [Fact]
        public void KeepRunsOfOneIdentifierApart()
        {
            // Runs that are kept apart never meet at the barrier, so their short wait runs out.
            var apart = TimeSpan.FromMilliseconds(500);
            // Runs sharing an identifier are serialized, while different identifiers run at the
            // same time.
            Assert.False(RunTogether(NewService(), "same", "same", apart));
            Assert.True(RunTogether(NewService(), "one", "other", Generous));

            var instance = new CmsExecutionMonitoringBase(new CmsMonitorMemoryLogger(), NullLogger<ICmsMonitorExecutionService>.Instance);
            // With CmsExecutionMonitoringBase used directly, even different identifiers never meet
            // at the barrier.
            Assert.False(RunTogether(instance, "one", "other", apart));
        }

        [Fact]
        public async Task WatchRuns()
        {
            var logger = new CmsMonitorMemoryLogger();
            var service = NewService(logger);
            service.Execute("one", () => { });
            service.Execute("two", () => throw new InvalidOperationException());

            using var release = new ManualResetEventSlim();
            // This run starts third, so it is expected to get RunID 3.
            var running = StartWaitingRun(service, "three", release);

            // Finished runs first, then running ones, each group newest first.
            var overview = logger.Overview();
            // The overview is captured before releasing, so "three" shows as Active with no end
            // time.
            release.Set();
            Assert.Equal(new (int?, string, MonitorExecutionState?, bool?, bool)[]
            {
                (2, "two", MonitorExecutionState.Exception, false, true),
                (1, "one", MonitorExecutionState.Finished, false, true),
                (3, "three", MonitorExecutionState.Active, true, false)
            }, overview.Select(m => (m.RunID, m.Identifier, m.State, m.Active, m.Ended != null)));
            Assert.All(overview, m => Assert.NotNull(m.Started));

            // Once "three" finishes, it moves into the finished group and leads it as the newest
            // run.
            await running;
            var after = logger.Overview();
            Assert.Equal(new (int?, string, MonitorExecutionState?, bool?)[]
            {
                (3, "three", MonitorExecutionState.Finished, false),
                (2, "two", MonitorExecutionState.Exception, false),
                (1, "one", MonitorExecutionState.Finished, false)
            }, after.Select(m => (m.RunID, m.Identifier, m.State, m.Active)));
        }

        /// <summary>
        /// Handles is reached from this subclass so a run's finish time can be moved into the past.
        /// </summary>
        private class BackdatingLogger : CmsMonitorMemoryLogger
        {
            public void Backdate(string identifier, TimeSpan age)
            {
                // Single throws unless exactly one handle has the identifier, so each backdated
                // name must be used only once.
                Handles.Values.Single(h => h.Identifier == identifier).Finished = DateTime.Now - age;
            }
        }

        [Fact]
        public async Task CleanupDropsOnlyRunsFinishedOverFourHoursAgo()
        {
            var logger = new BackdatingLogger();
            var service = NewService(logger);
            using var release = new ManualResetEventSlim();
            var running = StartWaitingRun(service, "running", release);
            try
            {
                service.Execute("expired", () => { });
                // Five hours is past the four-hour cutoff, so "expired" should drop out of the
                // overview.
                logger.Backdate("expired", TimeSpan.FromHours(5));
                service.Execute("older", () => { });
                // Three hours is within the cutoff, so "older" stays.
                logger.Backdate("older", TimeSpan.FromHours(3));
                service.Execute("recent", () => { });

                // "expired" is gone, the finished runs come newest first, and the still-running
                // run comes last.
                Assert.Equal(new[] { "recent", "older", "running" }, logger.Overview().Select(m => m.Identifier));
            }
            finally
            {
                release.Set();
            }
            // Awaiting the released run lets its background action finish before the test ends.
            await running;
        }
    }
}
