/*
 * Runs a caller's action on a worker task under a time limit and reports each step of the run to
 * an optional monitor logger. Execute(settings) wraps the settings in a task record, and
 * Execute(task) registers it, marks it Pending, takes the lock and unregisters it when done.
 * HandleExecute calls HandleAction and turns timeouts and failures into a final state, and
 * HandleError passes failures to the settings' Error callback. Every overload, including the async
 * ones, ends in Execute(task). The same task object is shared with the logger, which copies its
 * State after each change.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static QuaraNo.Cms.MonitorExecution.CmsMonitorMemoryLogger;

namespace QuaraNo.Cms.MonitorExecution
{
    /// <summary>
    /// Thrown by HandleAction when the time limit runs out, so that control leaves the wait and
    /// reaches the Cancelled branch in HandleExecute.
    /// </summary>
    public class CancelledException : Exception {
        public CancelledException() : base() { }
    }
    public class CmsExecutionMonitoringBase : ICmsMonitorExecutionService
    {
        public readonly Microsoft.Extensions.Logging.ILogger Logger;
        /// <summary>
        /// Optional; every call on it uses ?., so a null logger just skips monitoring.
        /// </summary>
        public readonly ICmsMonitorLogger MonitorLogger;

        public CmsExecutionMonitoringBase(ICmsMonitorLogger monitorLogger, ILogger<ICmsMonitorExecutionService> logger)
        {
            MonitorLogger = monitorLogger;
            Logger = logger;
        }

        public virtual CmsMonitorExecutionTask Execute(string identifier, Action execute) {
            // InfiniteTimeSpan makes HandleAction wait for the action with no limit, so this
            // overload never ends in a timeout cancellation.
            return Execute(new CmsMonitorExecutionSettings() {  Identifier = identifier, MaxExecutionTime =  Timeout.InfiniteTimeSpan, Action = execute });
        }
        public virtual CmsMonitorExecutionTask Execute(string identifier, TimeSpan maxTimeout, Action execute)
        {
            return Execute(new CmsMonitorExecutionSettings() { Identifier = identifier, MaxExecutionTime = maxTimeout, Action = execute });
        }
        public virtual Task<CmsMonitorExecutionTask> ExecuteAsync(string identifier, TimeSpan maxTimeout, Action execute)
        {
            // The run is still synchronous inside: a thread-pool thread blocks on the lock and on
            // the wait for the action.
            return Task.Run(() => {
                return Execute(identifier, maxTimeout, execute);
            });
        }
        public virtual Task<CmsMonitorExecutionTask> ExecuteAsync(CmsMonitorExecutionSettings settings)
        {
            return Task.Run(() => {
                return Execute(settings);
            });
        }
        public virtual Task<CmsMonitorExecutionTask> ExecuteAsync(CmsMonitorExecutionTask task)
        {
            return Task.Run(() => {
                return Execute(task);
            });
        }
        public virtual CmsMonitorExecutionTask Execute(CmsMonitorExecutionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException();
            }
            if (settings.Action == null)
            {
                throw new ArgumentNullException("Missing action");
            }

            // Start is stamped here, before locking, so the Duration computed later includes any
            // time spent waiting for the lock.
            CmsMonitorExecutionTask task = new CmsMonitorExecutionTask()
            {
                Start = DateTime.Now,
                Settings = settings,
                State = MonitorExecutionState.Unknown
            };

            return Execute(task);
        }

        /// <summary>
        /// Accepts a prepared task directly. It does not check task or task.Settings for null, and
        /// a task without Start gets no Duration.
        /// </summary>
        public virtual CmsMonitorExecutionTask Execute(CmsMonitorExecutionTask task)
        {
            // A missing identifier gets a fresh GUID, so such runs do not share an identifier with
            // other runs.
            if (string.IsNullOrEmpty(task.Settings.Identifier))
            {
                task.Settings.Identifier = Guid.NewGuid().ToString();
            }
            // Register must come before the first UpdateState, because the memory logger finds
            // handles by task reference and ignores updates for tasks it does not hold.
            MonitorLogger?.Register(task);
            // Pending covers the time spent waiting for the lock.
            task.State = MonitorExecutionState.Pending;
            MonitorLogger?.UpdateState(task);

            AquireLockAndExecute(task);

            // Reached after a run ends in any state, because HandleExecute catches the exceptions
            // of the run.
            MonitorLogger?.Unregister(task);
            return task;
        }
        protected virtual void AquireLockAndExecute(CmsMonitorExecutionTask task)
        {
            // Locks on the instance, so all runs through one service object go one at a time,
            // whatever their identifiers. Subclasses can replace this step.
            lock (this) {
                HandleExecute(task, MonitorLogger);
            }
        }
        /// <summary>
        /// Returns the final state, which is also stored on the task; callers in this class use the
        /// task instead.
        /// </summary>
        protected virtual MonitorExecutionState HandleExecute(CmsMonitorExecutionTask executionTask, ICmsMonitorLogger logger)
        {
            try
            {
                HandleAction(executionTask, logger);
            }
            catch (AggregateException e)
            {
                AggregateException(executionTask, logger, e);
            }
            catch (CancelledException)
            {
                executionTask.State = MonitorExecutionState.Cancelled;
                logger?.UpdateState(executionTask);
            }
            catch (Exception ex)
            {
                // Any other exception, including one thrown by the logger during HandleAction, is
                // stored and reported through HandleError.
                executionTask.Exception = ex;
                executionTask.State = MonitorExecutionState.Exception;
                logger?.UpdateState(executionTask);
                HandleError(executionTask);
            }
            finally
            {
                // Start is null only for tasks passed to Execute(task) without it, and Duration
                // then stays zero. Example: 3 s waiting for the lock plus a 5 s limit that runs
                // out give a Duration of about 8 s.
                if (executionTask.Start.HasValue)
                {
                    executionTask.Duration = (DateTime.Now - executionTask.Start.Value);
                }
            }
            return executionTask.State;
        }
        protected virtual void AggregateException(CmsMonitorExecutionTask executionTask, ICmsMonitorLogger logger, AggregateException ex)
        {
            // Any TaskCanceledException among the inner exceptions makes the run Cancelled and
            // skips the Error callback. Otherwise the run is marked Exception and only the first
            // inner exception is kept.
            executionTask.State = ex.InnerExceptions.FirstOrDefault(e => e is TaskCanceledException) == null ? MonitorExecutionState.Exception : MonitorExecutionState.Cancelled;
            logger?.UpdateState(executionTask);
            if (executionTask.State != MonitorExecutionState.Cancelled)
            {
                executionTask.Exception = ex.InnerException;
                HandleError(executionTask);
            }
        }
        /// <summary>
        /// The action runs on a thread-pool task while this thread waits up to MaxExecutionTime. If
        /// the action fails within the limit, Wait rethrows that failure as an AggregateException,
        /// which HandleExecute handles.
        /// </summary>
        protected virtual void HandleAction(CmsMonitorExecutionTask executionTask, ICmsMonitorLogger logger) {
            var settings = executionTask.Settings;
            var cancelTokenSource = new CancellationTokenSource();
            var token = cancelTokenSource.Token;

            Task executionTaskwork = Task.Run(() =>
            {
                // Active is set on the worker thread, just before the action runs.
                executionTask.State = MonitorExecutionState.Active;
                logger?.UpdateState(executionTask);
                settings.Action();
            }, token);

            // True means the action ended in time. Example: with a 5 s limit, a 2 s action is
            // Finished after about 2 s; for an 8 s action, Wait returns false after 5 s.
            if(executionTaskwork.Wait(settings.MaxExecutionTime))
            {
                executionTask.State = MonitorExecutionState.Finished;
                logger?.UpdateState(executionTask);
                return;
            }
            // Covers a fault that lands between the timeout and this check; its AggregateException
            // goes to the same handler as one thrown by Wait.
            if(executionTaskwork.IsFaulted)
            {
                throw executionTaskwork.Exception;
            }

            // The token was passed only to Task.Run, not to the action, so cancelling ends this
            // wait but the action is not given the token.
            cancelTokenSource.Cancel();
            executionTask.State = MonitorExecutionState.Cancelled;
            logger?.UpdateState(executionTask);

            throw new CancelledException();
        }
        /// <summary>
        /// Called only for runs that end in the Exception state, never for cancellations. An
        /// exception thrown by the callback is logged and swallowed, so it cannot change the task's
        /// outcome.
        /// </summary>
        protected virtual void HandleError(CmsMonitorExecutionTask executionTask)
        {
            var settings = executionTask.Settings;
            if (settings.Error == null)
            {
                return;
            }
            try
            {
                settings.Error(executionTask.Exception);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "{Message}", ex.Message);
            }
        }
    }
    /// <summary>
    /// Receives the lifecycle of each run: Register when Execute(task) starts, UpdateState on each
    /// state change, and Unregister at the end. Overview reports what it holds.
    /// </summary>
    public interface ICmsMonitorLogger
    {
        void Register(CmsMonitorExecutionTask task);
        void UpdateState(CmsMonitorExecutionTask task);
        void Unregister(CmsMonitorExecutionTask task);

        List<CmsMonitorExecutionModel> Overview();
    }
}
