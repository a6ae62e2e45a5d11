/*
 * Declares how a report is sent with a comment and an email address, and the result of sending it:
 * success is one shared instance, and a failure carries a message.
 */
using SshTunnelManager.Modules.ErrorReporting.Application.DTO;

namespace SshTunnelManager.Modules.ErrorReporting.Application.Abstractions;

public sealed record ErrorReportSendResult(bool IsSuccess, string? ErrorMessage)
{
    public static ErrorReportSendResult Success { get; } = new(true, null);

    public static ErrorReportSendResult Failure(string errorMessage) => new(false, errorMessage);
}

public interface IErrorReportSender
{
    Task<ErrorReportSendResult> SendAsync(ErrorReport report, string comment, string email, CancellationToken cancellationToken);
}
