using SshTunnelManager.Modules.ErrorReporting.Application.DTO;

namespace SshTunnelManager.Modules.ErrorReporting.Application.Abstractions;

public interface ICrashReportStore
{
    /// <summary>Appends the report to the error log.</summary>
    void Log(ErrorReport report);

    /// <summary>Keeps the report of a crash so that the next start can show it.</summary>
    void SavePending(ErrorReport report);

    /// <summary>The report of the last crash, once; null when there is none.</summary>
    ErrorReport? TakePending();
}
