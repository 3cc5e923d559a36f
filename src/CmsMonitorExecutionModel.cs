/*
 * Snapshot of one run as returned by Overview; Active is true while the run still has its task
 * attached.
 */
using System;

namespace QuaraNo.Cms.MonitorExecution
{
    public class CmsMonitorExecutionModel
    {
        public int? RunID { get; set; }
        public bool? Active { get; set; }
        public string? Identifier { get; set; }
        public MonitorExecutionState? State { get; set; }
        public DateTime? Started { get; set; }
        public DateTime? Ended { get; set; }

    }
}
