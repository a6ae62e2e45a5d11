/*
 * Fixed row for the host list. It holds display strings already formatted by the caller, plus two
 * commands that pass this row's Id (and, for delete, its Name) back to callbacks from the owning
 * screen.
 */
using System;
using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Shared.UI;
using ReactiveUI;
using ReactiveUI.Primitives;

namespace SshTunnelManager.Modules.SshHosts.UI.ViewModels;

public sealed class SshHostListItemViewModel: ViewModelBase
{
    public SshHostListItemViewModel(SshHostId id, string name, string endpointDisplay, string routeDisplay, string authDisplay,
        Func<SshHostId, Task> onEdit, Func<SshHostId, string, Task> onDelete)
    {
        Id = id;
        Name = name;
        EndpointDisplay = endpointDisplay;
        RouteDisplay = routeDisplay;
        AuthDisplay = authDisplay;
        // Each command stays busy until the callback's Task completes.
        EditCommand = ReactiveCommand.CreateFromTask(() => onEdit(Id));
        DeleteCommand = ReactiveCommand.CreateFromTask(() => onDelete(Id, Name));
    }
    
    public SshHostId Id { get; }
    public string Name { get; }
    public string EndpointDisplay { get; }
    public string RouteDisplay { get; }
    public string AuthDisplay { get; }
    
    public ReactiveCommand<RxVoid, RxVoid> EditCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> DeleteCommand { get; }
}
