/*
 * Checks the settings page end to end. The view model is activated and its properties changed,
 * then the test polls until IAppBehaviorSettingsProvider and the settings file hold the new
 * values. It also checks that the autostart .desktop entry under the test home's .config/autostart
 * appears and disappears with IsAutostart.
 */
using Microsoft.Extensions.DependencyInjection;
using SshTunnelManager.Modules.Settings;
using SshTunnelManager.Modules.Settings.Contracts;
using SshTunnelManager.Modules.Settings.UI.ViewModels;
using SshTunnelManager.Shared.Persistence;

namespace SshTunnelManager.Tests;

public sealed class SettingsTests
{
    [Fact]
    public async Task ChangedSettingsAreSavedAndAutostartFollowsItsCheckBox()
    {
        using var services = TestHost.Build(new Dictionary<string, string?>(), new SettingsModule());
        var provider = services.GetRequiredService<IAppBehaviorSettingsProvider>();
        var viewModel = services.GetRequiredService<SettingsViewModel>();
        var autostartEntry = Path.Combine(TestHost.Home, ".config", "autostart", "SshTunnelManager.desktop");
        using var activation = viewModel.Activator.Activate();
        // The test waits for the loaded defaults, where minimize to tray is on, before changing
        // anything, so the load cannot overwrite the changes.
        await TestHost.WaitUntilAsync(() => Task.FromResult(viewModel.IsMinimizeToTrayOnClose));

        viewModel.IsMinimizeToTrayOnClose = false;
        viewModel.IsStartMinimized = true;
        // Polling on one changed value avoids reading the provider before the save has happened.
        await TestHost.WaitUntilAsync(async () => !(await provider.GetAsync()).IsMinimizeToTrayOnClose);
        Assert.Equal(new AppBehaviorSettings(false, true, true), await provider.GetAsync());
        // The expected text has a space after the colon, matching indented JSON output.
        Assert.Contains("\"isStartMinimized\": true", await File.ReadAllTextAsync(AppPaths.SettingsFilePath));

        viewModel.IsAutostart = true;
        await TestHost.WaitUntilAsync(() => Task.FromResult(File.Exists(autostartEntry)));
        viewModel.IsAutostart = false;
        await TestHost.WaitUntilAsync(() => Task.FromResult(!File.Exists(autostartEntry)));
    }
}
