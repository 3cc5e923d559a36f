/*
 * Input for one monitored run: the action, its time limit, an optional error callback, and the
 * identifier and source that the monitor logger records.
 */
using System;
using System.Threading;
using QuaraNo.Common.Threading;

namespace QuaraNo.Cms.MonitorExecution
{
    public class CmsMonitorExecutionSettings
    {
        public string Source { get; set; }
        public string Identifier { get; set; }
        public Action Action { get; set; }
        public Action<Exception> Error { get; set; }

        /// <summary>
        /// The default InfiniteTimeSpan makes HandleAction wait for the action without a limit.
        /// </summary>
        public TimeSpan MaxExecutionTime { get; set; } = Timeout.InfiniteTimeSpan;
        /// <summary>
        /// Not read by the execution code.
        /// </summary>
        public bool? UniqueExecution { get; set; }
        public CancellationToken? CancellationToken { get; set; }
    }
}
