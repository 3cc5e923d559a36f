/*
 * Mutable record of one run, shared by the executing service and the monitor logger. The service
 * writes State, Start, Duration and Exception as the run goes on.
 */
using System;

namespace QuaraNo.Cms.MonitorExecution
{
    public class CmsMonitorExecutionTask
    {
        public virtual CmsMonitorExecutionSettings Settings { get; set; }
        public virtual MonitorExecutionState State { get; set; }
        public virtual DateTime? Start { get; set; }
        public virtual TimeSpan Duration { get; set; }
        public virtual Exception Exception { get; set; }
    }
}
