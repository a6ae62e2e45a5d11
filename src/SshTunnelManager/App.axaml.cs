/*
 * Sets up the running Avalonia application: it installs global error handlers, builds the shell
 * window from the service container and, if settings ask for it, holds the window back so the app
 * starts minimized. It then starts the update check and the pending crash report without awaiting
 * them; both use WaitUntilOpenedAsync to keep their dialogs back until the window is visible.
 * Last, it inserts module-supplied items into the tray menu and calls each module's OnStartedAsync
 * without awaiting. Every service lookup goes through the static Services, so it must be assigned
 * before OnFrameworkInitializationCompleted runs.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Primitives;
using SshTunnelManager.Host.UI.ViewModels;
using SshTunnelManager.Host.UI.Views;
using SshTunnelManager.Modules.ErrorReporting.Contracts;
using SshTunnelManager.Modules.Settings.Contracts;
using SshTunnelManager.Shared.Modularity;
using SshTunnelManager.Shared.System.Updates;
using SshTunnelManager.Shared.UI;
using SshTunnelManager.Shared.UI.Dialogs;

namespace SshTunnelManager.Host;

public class App : Application
{
    /// <summary>
    /// Menu of the first tray icon declared for the app. It is null when there is no icon list, and
    /// SetUpTray then does nothing.
    /// </summary>
    private NativeMenu? _trayMenu;
    /// <summary>
    /// Holds every tray contributor that implements IDisposable; SetUpTray adds to it as it inserts
    /// menu items.
    /// </summary>
    private readonly List<IDisposable> _trayContributors = [];

    /// <summary>
    /// Assigned by the service-provider callback in Program.BuildAvaloniaApp; it starts as null!,
    /// and the members here read it without checking.
    /// </summary>
    public static IServiceProvider Services { get; set; } = null!;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        var errorHandler = Services.GetRequiredService<IUnhandledErrorHandler>();
        SetUpErrorHandling(errorHandler);

        _trayMenu = TrayIcon.GetIcons(this)?[0].Menu;

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var parentViewModel = Services.GetRequiredService<ShellViewModel>();
            // Opens the shell on its first page, so MenuEntries must hold at least one entry.
            parentViewModel.SelectedEntry = parentViewModel.MenuEntries[0];
            var mainWindow = new ShellView { DataContext = parentViewModel };
            desktop.MainWindow = mainWindow;
            // Publishes the window through the shared MainWindowAccessor singleton so other
            // services can reach it.
            Services.GetRequiredService<MainWindowAccessor>().Current = mainWindow;

            // Blocks until the settings are loaded. Task.Run starts the load off the UI thread, so
            // its continuations do not need the UI thread, which is blocked here.
            var appBehaviorSettings = Task.Run(() => Services.GetRequiredService<IAppBehaviorSettingsProvider>().GetAsync()).GetAwaiter().GetResult();
            if (appBehaviorSettings.IsStartMinimized)
            {
                // The lifetime shows its main window once this method returns; hand it the window only after that.
                desktop.MainWindow = null;
                Dispatcher.UIThread.Post(() => desktop.MainWindow = mainWindow);
            }
            // Neither task is awaited; each runs to its first await here and continues later. A
            // failure in ShowPendingCrashReportAsync is not caught and only reaches the
            // UnobservedTaskException handler.
            CheckForUpdatesOnStartupAsync(mainWindow, appBehaviorSettings);
            ShowPendingCrashReportAsync(mainWindow, appBehaviorSettings, errorHandler);
        }

        SetUpTray(Services, Services.GetServices<IModule>());
        foreach (var module in Services.GetServices<IModule>())
        {
            // The task is discarded, so a module's startup failure is reported only through the
            // UnobservedTaskException handler.
            _ = module.OnStartedAsync(Services);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The filter marks every dispatcher exception as catchable, which lets the UnhandledException
    /// handler below mark it handled and report it instead of ending the process.
    /// </summary>
    private static void SetUpErrorHandling(IUnhandledErrorHandler errorHandler)
    {
        // Avalonia rethrows exceptions from the async void UI event handlers (for example
        // window-closing handlers) by default, which aborts the application. Claim responsibility
        // so the global handling below decides what happens.
        Dispatcher.UIThread.UnhandledExceptionFilter += (_, e) => e.RequestCatch = true;

        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            e.Handled = true;
            errorHandler.Handle(e.Exception, "UI thread");
        };

        // A task nobody observes would otherwise disappear silently.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            e.SetObserved();
            errorHandler.Handle(e.Exception, "Background task");
        };
    }

    /// <summary>
    /// When starting minimized, the report is shown at once: the window opens only when the user
    /// asks for it, so waiting here could wait indefinitely.
    /// </summary>
    private static async Task ShowPendingCrashReportAsync(Window window, AppBehaviorSettings appBehaviorSettings, IUnhandledErrorHandler errorHandler)
    {
        if (!appBehaviorSettings.IsStartMinimized)
        {
            await WaitUntilOpenedAsync(window);
        }
        await errorHandler.ShowPendingCrashReportAsync();
    }

    private async Task CheckForUpdatesOnStartupAsync(Window window, AppBehaviorSettings appBehaviorSettings)
    {
        try
        {
            if (!appBehaviorSettings.IsAutoCheckForUpdates)
            {
                return;
            }

            var updateCheckService = Services.GetRequiredService<UpdateCheckService>();
            var dialogService = Services.GetRequiredService<DialogService>();
            var result = await updateCheckService.CheckForUpdatesAsync();
            // All three values are needed; DownloadUrl in particular feeds the Uri constructor
            // below.
            if (!result.IsUpdateAvailable || result.LatestVersion is null || result.DownloadUrl is null)
            {
                return;
            }

            // Unlike the crash report, this waits even when starting minimized, so the prompt
            // appears only once the user opens the window.
            await WaitUntilOpenedAsync(window);
            var openDownloadPage = await dialogService.Confirm.Handle(new ConfirmationRequest(
                "Update available",
                $"Version {result.LatestVersion} is available (you have {result.CurrentVersion}). Open the download page now?",
                IsDestructive: false)).ToTask();
            // A true answer from the confirmation interaction opens the download page; any
            // exception from the dialogs is swallowed below.
            if (openDownloadPage)
            {
                await dialogService.OpenUrl.Handle(new Uri(result.DownloadUrl)).ToTask();
            }
        }
        catch
        {
            // A failed or rejected startup check must never disturb the user.
        }
    }

    /// <summary>
    /// Completes when the window has been shown at least once — used to hold startup dialogs back until the user can see them.
    /// </summary>
    private static Task WaitUntilOpenedAsync(Window window)
    {
        // A window that is already visible will not raise Opened again, so waiting for it would
        // never complete.
        if (window.IsVisible)
        {
            return Task.CompletedTask;
        }

        var opened = new TaskCompletionSource();
        window.Opened += OnOpened;
        return opened.Task;

        void OnOpened(object? sender, EventArgs e)
        {
            // Unsubscribes first so the handler runs only once and the window stops referencing
            // this completion source.
            window.Opened -= OnOpened;
            opened.TrySetResult();
        }
    }

    private void ShowWindow_OnClick(object? sender, EventArgs e) => ShowMainWindow();

    private void TrayIcon_OnClicked(object? sender, EventArgs e) => ShowMainWindow();

    private void ShowMainWindow()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
            desktop.MainWindow is { } mainWindow)
        {
            // Shows the window, restores it if minimized, then brings it to the front.
            mainWindow.Show();
            mainWindow.WindowState = WindowState.Normal;
            mainWindow.Activate();
        }
    }

    /// <summary>
    /// During a minimized start MainWindow is null until the posted assignment runs, so Exit does
    /// nothing in that short window.
    /// </summary>
    private void Exit_OnClick(object? sender, EventArgs e)
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
            desktop.MainWindow is ShellView shell)
        {
            shell.ExitApplication();
        }
    }

    private void SetUpTray(IServiceProvider services, IEnumerable<IModule> modules)
    {
        if (_trayMenu is null)
        {
            return;
        }

        // Module items go in from position 2, after the first two items of the declared menu. With
        // two contributors, the items land at 2 and 4, with separators at 3 and 5.
        var index = 2;
        foreach (var module in modules)
        {
            if (module.GetTrayContributor(services) is { } contributor)
            {
                _trayMenu.Items.Insert(index++, contributor.BuildMenuItem());
                _trayMenu.Items.Insert(index++, new NativeMenuItemSeparator());
                if (contributor is IDisposable disposable)
                {
                    _trayContributors.Add(disposable);
                }
            }
        }
    }
}
