using Microsoft.Extensions.DependencyInjection;
using SshTunnelManager.Shared.UI;

namespace SshTunnelManager.Shared.Modularity;

public interface IModule
{
    void RegisterServices(IServiceCollection services);

    void RegisterViews(IServiceCollection services);

    IEnumerable<MenuEntry> GetMenuEntries() => [];

    ITrayContributor? GetTrayContributor(IServiceProvider serviceProvider) => null;

    /// <summary>Runs once when the program has started, after the main window and the tray are set up.</summary>
    Task OnStartedAsync(IServiceProvider serviceProvider) => Task.CompletedTask;
}
