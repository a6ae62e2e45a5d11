/*
 * Turns unhandled exceptions into reports, logs each one to the crash store, and then posts to the
 * UI thread to show an error window. It can also show a pending report left from a previous run. A
 * shared interlocked flag allows only one window at a time, so a report that arrives while a
 * window is open is dropped rather than queued.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using SshTunnelManager.Modules.ErrorReporting.Application;
using SshTunnelManager.Modules.ErrorReporting.Application.Abstractions;
using SshTunnelManager.Modules.ErrorReporting.Application.DTO;
using SshTunnelManager.Modules.ErrorReporting.Contracts;
using SshTunnelManager.Modules.ErrorReporting.UI.ViewModels;
using SshTunnelManager.Modules.ErrorReporting.UI.Views;
using SshTunnelManager.Shared.UI;

namespace SshTunnelManager.Modules.ErrorReporting.UI;

public sealed class UnhandledErrorHandler(
    IErrorReportSender sender,
    ICrashReportStore crashReportStore,
    MainWindowAccessor mainWindowAccessor) : IUnhandledErrorHandler
{
    private readonly IErrorReportSender _sender = sender;
    private readonly ICrashReportStore _crashReportStore = crashReportStore;
    private readonly MainWindowAccessor _mainWindowAccessor = mainWindowAccessor;
    /// <summary>
    /// Holds 1 while an error window is shown and 0 otherwise, and is changed only through
    /// Interlocked.
    /// </summary>
    private int _isWindowOpen;

    public void Handle(Exception exception, string source)
    {
        ErrorReport report;
        try
        {
            report = ErrorReportFactory.Create(exception, source);
            _crashReportStore.Log(report);
        }
        catch
        {
            // If building or logging the report fails, no window is shown.
            return;
        }

        // Posting lets Handle run on any thread. The returned task is discarded because ShowAsync
        // swallows its own exceptions.
        Dispatcher.UIThread.Post(() => _ = ShowAsync(report, false));
    }

    public Task ShowPendingCrashReportAsync()
    {
        var report = _crashReportStore.TakePending();
        return report is null ? Task.CompletedTask : ShowAsync(report, true);
    }

    private async Task ShowAsync(ErrorReport report, bool isFromPreviousRun)
    {
        // Exchange sets the flag and returns the old value. A returned 1 means a window is already
        // open.
        if (Interlocked.Exchange(ref _isWindowOpen, 1) == 1)
        {
            return;
        }

        try
        {
            var viewModel = new ErrorReportViewModel(report, isFromPreviousRun, _sender);
            var window = new ErrorReportWindow(viewModel);
            var owner = _mainWindowAccessor.Current;

            // A visible main window gets a modal dialog. Otherwise the window opens centered on
            // its own, and the code awaits Closed so the flag stays set until the user closes it.
            if (owner is not null && owner.IsVisible)
            {
                await window.ShowDialog(owner);
                return;
            }

            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.Show();
            await closed.Task;
        }
        catch
        {
        }
        finally
        {
            // Resetting in finally keeps a failed display from blocking every later window.
            Interlocked.Exchange(ref _isWindowOpen, 0);
        }
    }
}
