namespace SshTunnelManager.Modules.ErrorReporting.Application.DTO;

/// <summary>An unexpected error as it is shown to the user and sent to the report server.</summary>
public sealed record ErrorReport(
    string ExceptionType,
    string Message,
    string Source,
    DateTimeOffset OccurredAt,
    string AppVersion,
    string OperatingSystem,
    string StackTrace);
