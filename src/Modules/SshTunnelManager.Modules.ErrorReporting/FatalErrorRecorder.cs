/*
 * Builds a crash report and writes it to the logs directory without the DI container, both logging
 * it and saving it as the pending report.
 */
using SshTunnelManager.Modules.ErrorReporting.Application;
using SshTunnelManager.Modules.ErrorReporting.Infrastructure.Persistence;
using SshTunnelManager.Shared.Persistence;

namespace SshTunnelManager.Modules.ErrorReporting;

public static class FatalErrorRecorder
{
    public static void Record(Exception exception, string source)
    {
        // Any failure is swallowed, so recording can never throw out of a crash path.
        try
        {
            var report = ErrorReportFactory.Create(exception, source);
            var store = new FileCrashReportStore(AppPaths.LogsDirectory);
            store.Log(report);
            store.SavePending(report);
        }
        catch
        {
        }
    }
}
