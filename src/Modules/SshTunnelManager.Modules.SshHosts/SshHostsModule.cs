/*
 * Wires the SSH hosts feature into the dependency injection container and the navigation menu.
 * Services are singletons, so one repository and one interactor serve the whole application, while
 * view models and views are created fresh on each resolution.
 */
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Binding;
using SshTunnelManager.Modules.SshHosts.Application.Interactors;
using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Modules.SshHosts.Domain.Repositories;
using SshTunnelManager.Modules.SshHosts.Infrastructure.Persistence.Repositories;
using SshTunnelManager.Modules.SshHosts.UI.ViewModels;
using SshTunnelManager.Modules.SshHosts.UI.Views;
using SshTunnelManager.Shared.Modularity;
using SshTunnelManager.Shared.Persistence;
using SshTunnelManager.Shared.UI;

namespace SshTunnelManager.Modules.SshHosts;

public sealed class SshHostsModule : IModule
{
    public void RegisterServices(IServiceCollection services)
    {
        // The factory builds the JSON-backed repository only when it is first resolved.
        services.AddSingleton<ISshHostRepository>(_ =>
            new JsonSshHostRepository(AppPaths.SshHostsFilePath));

        services.AddSingleton<SshHostsInteractor>();
        // Resolving through the registered interactor makes the catalog that same instance, not a
        // second interactor with separate state.
        services.AddSingleton<ISshHostCatalog>(serviceProvider => serviceProvider.GetRequiredService<SshHostsInteractor>());
    }

    public void RegisterViews(IServiceCollection services)
    {
        services.AddTransient<SshHostsViewModel>();
        services.AddTransient<IViewFor<SshHostsViewModel>, SshHostsView>();
        services.AddTransient<IViewFor<SshHostEditViewModel>, SshHostEditView>();
    }

    public IEnumerable<MenuEntry> GetMenuEntries()
        => [new MenuEntry("SSH hosts", "Icon.ServerLine", typeof(SshHostsViewModel))];
}
