/*
 * Declares the entry points for monitored execution and the states a run passes through.
 */
using System;
using System.Threading.Tasks;

namespace QuaraNo.Cms.MonitorExecution
{
    public interface ICmsMonitorExecutionService
    {
        CmsMonitorExecutionTask Execute(string identifier, Action execute);
        CmsMonitorExecutionTask Execute(string identifier, TimeSpan maxTimeout, Action execute);
        CmsMonitorExecutionTask Execute(CmsMonitorExecutionSettings settings);
        Task<CmsMonitorExecutionTask> ExecuteAsync(string identifier, TimeSpan maxTimeout, Action execute);
        Task<CmsMonitorExecutionTask> ExecuteAsync(CmsMonitorExecutionSettings settings);
        Task<CmsMonitorExecutionTask> ExecuteAsync(CmsMonitorExecutionTask task);
    }

    /// <summary>
    /// A normal run is Unknown when created, Pending after registration and Active once the action
    /// starts, then ends as one of Finished, Cancelled or Exception.
    /// </summary>
    public enum MonitorExecutionState
    {
        Unknown,
        Pending,
        Active,
        Finished,
        Cancelled,
        Exception
    }
}
