/*
 * Runs the application as assembled, on a headless Avalonia platform, with each test passed to
 * TestHost.OnUiThread. One test walks the shell's menu and checks that each entry shows its view.
 * The others point the update manifest URL at a LocalHttpServer, set up the settings file, rerun
 * OnFrameworkInitializationCompleted and register dialog handlers. They then check the start-up
 * update question, hiding on close, and starting minimized. The tests share App.Services, its
 * configuration and the settings file.
 */
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.VisualTree;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.Avalonia;
using SshTunnelManager.Host;
using SshTunnelManager.Host.UI.ViewModels;
using SshTunnelManager.Host.UI.Views;
using SshTunnelManager.Modules.Licensing.UI.Views;
using SshTunnelManager.Modules.Settings.UI.ViewModels;
using SshTunnelManager.Shared.Persistence;
using SshTunnelManager.Shared.System.Updates;
using SshTunnelManager.Shared.UI;
using SshTunnelManager.Shared.UI.Dialogs;

namespace SshTunnelManager.Tests;

/// <summary>The program as Program.BuildAvaloniaApp puts it together, on a headless Avalonia platform.</summary>
public sealed class ProgramTests
{
    [Fact]
    public Task EachMenuEntryOpensItsPageInTheMainWindow() => TestHost.OnUiThread(async () =>
    {
        var shell = App.Services.GetRequiredService<ShellViewModel>();
        var window = new ShellView { DataContext = shell };
        window.Show();
        // Single fails if the window holds anything other than exactly one RoutedViewHost.
        var host = window.GetVisualDescendants().OfType<RoutedViewHost>().Single();
        Assert.Equal(["Tunnels", "SSH hosts", "Password managers", "Settings"], shell.MenuEntries.Select(entry => entry.Title));

        foreach (var entry in shell.MenuEntries)
        {
            shell.SelectedEntry = entry;
            // The expected view is the view model's type name with ViewModel replaced by View, so
            // SettingsViewModel must show SettingsView.
            await TestHost.WaitUntilAsync(() => Task.FromResult(
                host.Content?.GetType().Name == entry.ViewModelType.Name.Replace("ViewModel", "View")));
            Assert.IsType(entry.ViewModelType, shell.Router.GetCurrentViewModel());
        }

        // After the loop, the last entry, Settings, is current.
        var settings = Assert.IsType<SettingsViewModel>(shell.Router.GetCurrentViewModel());
        // The settings page has one section, and ViewLocator maps it to LicenseView.
        Assert.IsType<LicenseView>(new Shared.UI.ViewLocator().Build(settings.Sections.Single()));
        await shell.ToggleSidebarCommand.Execute();
        Assert.True(shell.IsSidebarCollapsed);
    });

    [Fact]
    public Task StartUpAsksAboutANewerReleaseAndClosingHidesTheWindow() => TestHost.OnUiThread(async () =>
    {
        var current = UpdateCheckService.CurrentVersion;
        // The manifest version is one major version ahead, for example 2.0.0 when the app is
        // 1.4.2, so it is always newer.
        var latest = $"{current.Major + 1}.0.0";
        // With $$, single braces stay literal JSON and only {{latest}} is interpolated.
        using var server = new LocalHttpServer((_, _) => (200, $$"""{"version":"{{latest}}","downloadUrl":"https://example.invalid/get"}"""));
        // The live configuration is changed before start-up so the update check queries the local
        // server.
        App.Services.GetRequiredService<IConfiguration>()["Updates:ManifestUrl"] = server.Url + "latest.json";
        File.Delete(AppPaths.SettingsFilePath); // the default settings: check for updates, minimize to tray on close
        var app = (App)Application.Current!;
        var desktop = (IClassicDesktopStyleApplicationLifetime)app.ApplicationLifetime!;
        // Start-up runs now that the manifest URL and default settings are in place.
        app.OnFrameworkInitializationCompleted();

        var dialogs = App.Services.GetRequiredService<DialogService>();
        ConfirmationRequest? question = null;
        Uri? opened = null;
        using var confirm = dialogs.Confirm.RegisterHandler(interaction =>
        {
            question = interaction.Input;
            // Answering yes leads to the OpenUrl request, which the handler below records instead
            // of opening.
            interaction.SetOutput(true);
        });
        using var openUrl = dialogs.OpenUrl.RegisterHandler(interaction =>
        {
            opened = interaction.Input;
            interaction.SetOutput(default);
        });
        var window = desktop.MainWindow!;
        window.Show();

        // Waiting for the URL, the last step, also guarantees that question has been set.
        await TestHost.WaitUntilAsync(() => Task.FromResult(opened is not null));
        Assert.Equal("Update available", question!.Title);
        Assert.StartsWith($"Version {latest} is available (you have {current.ToString(3)}).", question.Message);
        Assert.Equal(new Uri("https://example.invalid/get"), opened);

        window.Close();
        // With the default settings, closing only hides the window, so the test waits for
        // IsVisible to turn false.
        await TestHost.WaitUntilAsync(() => Task.FromResult(!window.IsVisible));
    });

    [Fact]
    public Task StartMinimizedStartsHidden() => TestHost.OnUiThread(async () =>
    {
        var latest = $"{UpdateCheckService.CurrentVersion.Major + 1}.0.0";
        using var server = new LocalHttpServer((_, _) => (200, $$"""{"version":"{{latest}}","downloadUrl":"https://example.invalid/get"}"""));
        App.Services.GetRequiredService<IConfiguration>()["Updates:ManifestUrl"] = server.Url + "latest.json";
        // Automatic update checks stay on so the check still runs while the window is hidden.
        File.WriteAllText(AppPaths.SettingsFilePath, """{ "appSettings": { "isStartMinimized": true, "isAutoCheckForUpdates": true } }""");
        var app = (App)Application.Current!;
        var desktop = (IClassicDesktopStyleApplicationLifetime)app.ApplicationLifetime!;
        app.OnFrameworkInitializationCompleted();
        var questions = new List<string>();
        using var confirm = App.Services.GetRequiredService<DialogService>().Confirm.RegisterHandler(interaction =>
        {
            questions.Add(interaction.Input.Title);
            interaction.SetOutput(false);
        });
        // The window comes from MainWindowAccessor, and the wait below checks that
        // desktop.MainWindow ends up as the same window.
        var window = App.Services.GetRequiredService<MainWindowAccessor>().Current!;
        var opened = false;
        // The Opened flag shows whether the window was ever opened.
        window.Opened += (_, _) => opened = true;
        desktop.MainWindow?.Show(); // what the lifetime does when it starts

        await TestHost.WaitUntilAsync(() => Task.FromResult(server.Requests.Count == 1 && desktop.MainWindow == window));
        // The extra delay gives a late Show or update question time to appear before the test
        // asserts that none did.
        await Task.Delay(300);
        Assert.Equal((false, false, 0), (opened, window.IsVisible, questions.Count));

        ((INativeMenuItemExporterEventsImplBridge)TrayIcon.GetIcons(app)![0].Menu!.Items[0]).RaiseClicked(); // "Show window"
        await TestHost.WaitUntilAsync(() => Task.FromResult(questions.Count == 1));
        Assert.Equal(["Update available"], questions);
        Assert.True(window.IsVisible);
        window.Close();
    });
}
