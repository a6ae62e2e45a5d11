namespace SshTunnelManager.Modules.ErrorReporting.Application;

/// <summary>The "ErrorReporting" configuration section: where reports are posted.</summary>
public sealed record ErrorReportingOptions(Uri ServerUrl);
