/*
 * Replaces the base class's lock on the whole instance with a LockedExecution keyed by each task's
 * identifier, then runs the same HandleExecute.
 */
using Microsoft.Extensions.Logging;
using QuaraNo.Common.Threading;

namespace QuaraNo.Cms.MonitorExecution
{
    public class CmsExecutionMonitoringService : CmsExecutionMonitoringBase
    {
        private LockedExecution<string> uniqueExecute = new LockedExecution<string>();

        public CmsExecutionMonitoringService(ICmsMonitorLogger monitorLogger, Microsoft.Extensions.Logging.ILogger<CmsExecutionMonitoringService> logger) : base(monitorLogger, logger)
        {
        }

        protected override void AquireLockAndExecute(CmsMonitorExecutionTask task)
        {
                // The key passed back to the callback is not used; the task captured from the
                // enclosing call is the one that runs.
                uniqueExecute.Execute(task.Settings.Identifier, (string currentUid) => {
                    HandleExecute(task, MonitorLogger);
                });

        }
    }
}
