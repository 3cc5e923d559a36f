/*
 * Keeps an in-memory table of runs for monitoring, keyed by a run number. Register adds one handle
 * per task. UpdateState and Unregister find that handle by task reference and copy the task's
 * state, and Unregister also stamps the end time and detaches the task. Cleanup is called from
 * Unregister and Overview and drops handles that finished more than four hours ago. Overview turns
 * the remaining handles into models.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace QuaraNo.Cms.MonitorExecution
{
    public class CmsMonitorMemoryLogger : ICmsMonitorLogger
    {
        /// <summary>
        /// Shared counter incremented with Interlocked, so concurrent Register calls get distinct
        /// run numbers starting at 1.
        /// </summary>
        protected int runCounter = 0;

        protected virtual ConcurrentDictionary<int, Handle> Handles { get; } = new ConcurrentDictionary<int, Handle>();

        public virtual void Register(CmsMonitorExecutionTask task)
        {
            var handle = new Handle
            {
                RunID = Interlocked.Increment(ref runCounter),
                Task = task,
                Started = DateTime.Now,
                State = MonitorExecutionState.Unknown,
                Identifier = task.Settings.Identifier,
                Source = task.Settings.Source ?? "Unknown"
            };
            Handles[handle.RunID.Value] = handle;
        }
        public virtual void UpdateState(CmsMonitorExecutionTask task)
        {
            // Linear scan that compares by reference; a task that was never registered is silently
            // ignored.
            var handle = Handles.Values.FirstOrDefault(h => h.Task == task);
            if (handle != null) {
                handle.State = task.State; 
            }
        }
        public virtual void Unregister(CmsMonitorExecutionTask task)
        {
            var handle = Handles.Values.FirstOrDefault(h => h.Task == task);
            if (handle != null) {
                handle.Finished = DateTime.Now;
                handle.State = task.State;
                // Dropping the task reference marks the handle as no longer active and lets
                // Cleanup consider it.
                handle.Task = null; 
            }          

            Cleanup();
        }
        public virtual void Cleanup() {
            // Example: a handle that finished 4 h 1 min ago is removed, while one that finished 3
            // h 59 min ago stays. Handles that still hold a task are never removed.
            DateTime cutoff = DateTime.Now.AddHours(-4);

            foreach (Handle handle in Handles.Values.Where(h => {
                if (h.Task == null && h.Finished != null) {
                    return h.Finished < cutoff;
                }
            
                return false;
            })) {
                 // Removing entries while enumerating Values is allowed, because a
                 // ConcurrentDictionary enumerator tolerates concurrent changes.
                 Handles.TryRemove(handle.RunID.Value, out _);
            }

        }

        public virtual List<CmsMonitorExecutionModel> Overview()
        {
            Cleanup();

            List<CmsMonitorExecutionModel> models = new List<CmsMonitorExecutionModel>();
            var handleList = Handles.Values.ToList();
            // Finished runs come before running ones, each group newest first.
            var handles = handleList.OrderBy(h => h.Task != null ? 1 : 0).ThenByDescending(h =>h.Started);
            foreach (var handle in handles)
            {
                models.Add(new CmsMonitorExecutionModel()
                {
                    RunID = handle.RunID,
                    Identifier = handle.Identifier,
                    State = handle.State,
                    Started = handle.Started,
                    Ended = handle.Finished,
                    Active = handle.Task != null
                });
            }
            return models;
        }

        /// <summary>
        /// Mutable entry for one run; Register sets RunID, which is also the dictionary key.
        /// </summary>
        public class Handle
        {
            public int? RunID { get; set; }
            public MonitorExecutionState State { get; set; }
            public CmsMonitorExecutionTask Task { get; set; }
            public DateTime? Started { get; set; }
            public DateTime? Finished { get; set; }
            public string Identifier { get; set; }
            public string Source { get; set; }
            public Handle() {
                
            }
        }
    }
}
