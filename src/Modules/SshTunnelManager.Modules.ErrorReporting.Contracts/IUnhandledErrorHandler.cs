namespace SshTunnelManager.Modules.ErrorReporting.Contracts;

public interface IUnhandledErrorHandler
{
    /// <summary>Records an unexpected error and shows the error report window for it.</summary>
    void Handle(Exception exception, string source);

    /// <summary>Shows the report that a crash of the previous run left behind, if any.</summary>
    Task ShowPendingCrashReportAsync();
}
