using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QuaraNo.Cms.MonitorExecution;
using System;
using System.Threading;

// Wires the library as a CMS back end does and runs one job that finishes, one that overruns its
// limit and one that throws, then prints the monitor's overview.
var services = new ServiceCollection()
    .AddLogging(builder => builder.AddConsole())
    .AddSingleton<ICmsMonitorLogger, CmsMonitorMemoryLogger>()
    .AddSingleton<ICmsMonitorExecutionService, CmsExecutionMonitoringService>();

using (var provider = services.BuildServiceProvider())
{
    var monitor = provider.GetRequiredService<ICmsMonitorExecutionService>();

    var finished = monitor.Execute("publish-pages", () => Console.WriteLine("Publishing pages"));
    Console.WriteLine($"publish-pages: {finished.State}");

    var overrun = monitor.Execute("rebuild-index", TimeSpan.FromMilliseconds(200), () => Thread.Sleep(TimeSpan.FromSeconds(1)));
    Console.WriteLine($"rebuild-index: {overrun.State}");

    var failed = monitor.Execute(new CmsMonitorExecutionSettings()
    {
        Identifier = "import-feed",
        Action = () => throw new InvalidOperationException("Feed not reachable"),
        Error = e => Console.WriteLine($"Error callback: {e.Message}")
    });
    Console.WriteLine($"import-feed: {failed.State}");

    foreach (var run in provider.GetRequiredService<ICmsMonitorLogger>().Overview())
    {
        Console.WriteLine($"#{run.RunID} {run.Identifier} {run.State} started {run.Started:T} ended {run.Ended:T} active {run.Active}");
    }
}
