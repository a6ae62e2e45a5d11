using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using SshTunnelManager.Shared.Modularity;
using SshTunnelManager.Shared.UI;
using SshTunnelManager.Shared.UI.Dialogs;

namespace SshTunnelManager.Host.UI.ViewModels;

// Inside the namespace, so that its operators are preferred over System.Reactive's.
using ReactiveUI.Primitives;

/// <summary>
/// The main window: the sidebar of the modules' menu entries and the page that the selected entry opens.
/// </summary>
public sealed class ShellViewModel : ReactiveObject, IScreen
{
    public ShellViewModel(IServiceProvider serviceProvider, IEnumerable<IModule> modules, DialogService dialogService)
    {
        DialogService = dialogService;
        MenuEntries = [.. modules.SelectMany(module => module.GetMenuEntries())];
        ToggleSidebarCommand = ReactiveCommand.Create(() =>
        {
            IsSidebarCollapsed = !IsSidebarCollapsed;
        });

        // Choosing an entry opens its page, resolved from the service provider.
        this.WhenAnyValue(shellViewModel => shellViewModel.SelectedEntry)
            .Where(entry => entry is not null)
            .Subscribe(entry => Router.NavigateAndReset
                .Execute((IRoutableViewModel)serviceProvider.GetRequiredService(entry!.ViewModelType))
                .Subscribe());
    }

    public RoutingState Router { get; } = new();

    public DialogService DialogService { get; }

    public IReadOnlyList<MenuEntry> MenuEntries { get; }

    public MenuEntry? SelectedEntry { get; set => this.RaiseAndSetIfChanged(ref field, value); }

    public bool IsSidebarCollapsed { get; set => this.RaiseAndSetIfChanged(ref field, value); }

    public ReactiveCommand<RxVoid, RxVoid> ToggleSidebarCommand { get; }
}
