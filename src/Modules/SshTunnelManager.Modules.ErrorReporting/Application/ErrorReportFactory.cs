/*
 * Turns an exception and the place it was caught into an error report with the local time, app
 * version and runtime environment. It also renders a report as the plain text that both the error
 * log and the report server receive.
 */
using System.Runtime.InteropServices;
using System.Text;
using SshTunnelManager.Modules.ErrorReporting.Application.DTO;
using SshTunnelManager.Shared.System.Updates;

namespace SshTunnelManager.Modules.ErrorReporting.Application;

public static class ErrorReportFactory
{
    /// <summary>
    /// FullName can be null, so the short type name stands in.
    /// </summary>
    public static ErrorReport Create(Exception exception, string source) => new(
        exception.GetType().FullName ?? exception.GetType().Name,
        exception.Message,
        source,
        DateTimeOffset.Now,
        UpdateCheckService.CurrentVersion.ToString(3),
        $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), {RuntimeInformation.FrameworkDescription}",
        exception.ToString());

    /// <summary>The plain text that the report window shows and the sender sends.</summary>
    public static string ToText(ErrorReport report) => new StringBuilder()
        .AppendLine($"Time: {report.OccurredAt:yyyy-MM-dd HH:mm:ss zzz}")
        .AppendLine($"Source: {report.Source}")
        .AppendLine($"Version: {report.AppVersion}")
        .AppendLine($"Operating system: {report.OperatingSystem}")
        .AppendLine()
        .AppendLine(report.StackTrace)
        .ToString();
}
