/*
 * Registers the settings module: the JSON settings repository on the settings file path, the
 * interactor, and the adapter through which behaviour settings are offered as
 * IAppBehaviorSettingsProvider, all as singletons. The view model and its view are transient, so
 * each navigation gets new ones, and one menu entry opens the settings view model.
 */
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Binding;
using SshTunnelManager.Modules.Settings.Application.Interactors;
using SshTunnelManager.Modules.Settings.Contracts;
using SshTunnelManager.Modules.Settings.Domain.Repository;
using SshTunnelManager.Modules.Settings.Infrastructure.Persistence.Repository;
using SshTunnelManager.Modules.Settings.Infrastructure.System;
using SshTunnelManager.Modules.Settings.UI.ViewModels;
using SshTunnelManager.Modules.Settings.UI.Views;
using SshTunnelManager.Shared.Modularity;
using SshTunnelManager.Shared.Persistence;
using SshTunnelManager.Shared.UI;

namespace SshTunnelManager.Modules.Settings;

public sealed class SettingsModule : IModule
{
    public void RegisterServices(IServiceCollection services)
    {
        // The repository takes a file path, so it is built by a lambda rather than resolved by the
        // container.
        services.AddSingleton<IAppSettingsRepository>(_ => new JsonAppSettingsRepository(AppPaths.SettingsFilePath));
        services.AddSingleton<SettingsInteractor>();
        services.AddSingleton<IAppBehaviorSettingsProvider, AppBehaviorSettingsAdapter>();
    }

    public void RegisterViews(IServiceCollection services)
    {
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<IViewFor<SettingsViewModel>, SettingsView>();
    }

    public IEnumerable<MenuEntry> GetMenuEntries()
        => [new MenuEntry("Settings", "Icon.SettingsLine", typeof(SettingsViewModel))];
}
