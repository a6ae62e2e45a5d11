/*
 * Plugs the tunnels feature into the host application. It registers storage, the interactor, the
 * SSH tunnel service and the host-usage adapter as singletons, and views as transient. It also
 * contributes a menu entry and a tray contributor. Once the application has started, it starts
 * every tunnel marked autostart. The tray contributor and the startup pass resolve the same
 * singleton TunnelsInteractor, so they share its state.
 */
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Binding;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Modules.Tunnels.Application.Abstractions;
using SshTunnelManager.Modules.Tunnels.Application.Interactors;
using SshTunnelManager.Modules.Tunnels.Domain.Repositories;
using SshTunnelManager.Modules.Tunnels.Infrastructure.Persistence.Repositories;
using SshTunnelManager.Modules.Tunnels.Infrastructure.Services;
using SshTunnelManager.Modules.Tunnels.Infrastructure.SshHosts;
using SshTunnelManager.Modules.Tunnels.UI.Tray;
using SshTunnelManager.Modules.Tunnels.UI.ViewModels;
using SshTunnelManager.Modules.Tunnels.UI.Views;
using SshTunnelManager.Shared.Modularity;
using SshTunnelManager.Shared.Persistence;
using SshTunnelManager.Shared.UI;

namespace SshTunnelManager.Modules.Tunnels;

public sealed class TunnelsModule : IModule
{
    public void RegisterServices(IServiceCollection services)
    {
        // Each repository is a single instance tied to a fixed file path from AppPaths, so every
        // consumer reads and writes the same file through one object.
        services.AddSingleton<ITunnelRepository>(_ => new JsonTunnelRepository(AppPaths.TunnelsFilePath));
        services.AddSingleton<ITunnelListPreferencesRepository>(_ => new JsonTunnelListPreferencesRepository(AppPaths.TunnelListPreferencesFilePath));
        services.AddSingleton<TunnelsInteractor>();
        services.AddSingleton<ISshTunnelService, SshTunnelService>();
        services.AddSingleton<ISshHostUsageProvider, SshHostUsageAdapter>();
    }

    public void RegisterViews(IServiceCollection services)
    {
        // Being transient, each resolution yields a fresh view model and view.
        services.AddTransient<TunnelsViewModel>();
        services.AddTransient<IViewFor<TunnelsViewModel>, TunnelsView>();
        services.AddTransient<IViewFor<TunnelEditViewModel>, TunnelEditView>();
    }

    public IEnumerable<MenuEntry> GetMenuEntries() =>
    [
        new MenuEntry("Tunnels", "Icon.RouteLine", typeof(TunnelsViewModel))
    ];

    /// <summary>
    /// Always returns a contributor, even though the return type allows null.
    /// </summary>
    public ITrayContributor? GetTrayContributor(IServiceProvider serviceProvider) =>
        new TunnelsTrayContributor(
            serviceProvider.GetRequiredService<TunnelsInteractor>(),
            serviceProvider.GetRequiredService<IPasswordManagerUnlocker>());

    /// <summary>Starts the tunnels marked "autostart", each the way its Start button does.</summary>
    public async Task OnStartedAsync(IServiceProvider serviceProvider)
    {
        var tunnelsInteractor = serviceProvider.GetRequiredService<TunnelsInteractor>();
        var passwordManagerUnlocker = serviceProvider.GetRequiredService<IPasswordManagerUnlocker>();
        // Tunnels are loaded once and filtered by IsAutostart; if none match, the loop does
        // nothing.
        foreach (var tunnel in (await tunnelsInteractor.GetAllAsync(CancellationToken.None)).Where(tunnel => tunnel.IsAutostart))
        {
            // Each start is awaited before the next begins, so tunnels start one at a time through
            // the unlocker, with no loading indicator on the first attempt.
            await passwordManagerUnlocker.TryRunAsync(
                ct => tunnelsInteractor.StartAsync(tunnel.Id, ct),
                new UnlockOptions(ShowLoadingOnFirstAttempt: false));
        }
    }
}
