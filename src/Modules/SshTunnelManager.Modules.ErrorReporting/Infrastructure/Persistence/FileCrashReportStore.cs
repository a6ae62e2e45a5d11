/*
 * Keeps crash data in two files in the given folder: a text log that grows and one pending report
 * stored as JSON. Log appends, while SavePending overwrites, so only the latest pending crash
 * survives. TakePending reads it once and removes it.
 */
using System.Text.Json;
using SshTunnelManager.Modules.ErrorReporting.Application;
using SshTunnelManager.Modules.ErrorReporting.Application.Abstractions;
using SshTunnelManager.Modules.ErrorReporting.Application.DTO;

namespace SshTunnelManager.Modules.ErrorReporting.Infrastructure.Persistence;

/// <summary>Keeps errors.log and the pending crash report in the logs folder.</summary>
public sealed class FileCrashReportStore(string logsDirectory) : ICrashReportStore
{
    private readonly string _logPath = Path.Combine(logsDirectory, "errors.log");
    private readonly string _pendingPath = Path.Combine(logsDirectory, "pending-crash-report.json");

    public void Log(ErrorReport report)
    {
        Directory.CreateDirectory(logsDirectory);
        // Each entry ends with a line of 72 dashes that separates it from the next one.
        File.AppendAllText(_logPath, ErrorReportFactory.ToText(report) + new string('-', 72) + Environment.NewLine);
    }

    public void SavePending(ErrorReport report)
    {
        Directory.CreateDirectory(logsDirectory);
        File.WriteAllText(_pendingPath, JsonSerializer.Serialize(report));
    }

    public ErrorReport? TakePending()
    {
        if (!File.Exists(_pendingPath))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ErrorReport>(File.ReadAllText(_pendingPath));
        }
        catch (JsonException)
        {
            return null;
        }
        finally
        {
            // This runs whether the read succeeds, the JSON is malformed or the read throws, so a
            // bad file is never offered a second time.
            File.Delete(_pendingPath);
        }
    }
}
