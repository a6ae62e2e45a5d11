/*
 * Holds a named group of tunnel list items that can be expanded or collapsed; the toggle command
 * flips the expanded flag, which notifies bound views of the change.
 */
using System.Collections.ObjectModel;
using ReactiveUI;
using ReactiveUI.Primitives;
using System.Runtime.CompilerServices;
using SshTunnelManager.Shared.UI;

namespace SshTunnelManager.Modules.Tunnels.UI.ViewModels;

/// <summary>
/// A group of <see cref="TunnelListItemViewModel"/> shown together under a collapsible header.
/// </summary>
public sealed class TunnelGroupViewModel : ViewModelBase
{
    /// <summary>
    /// Groups start expanded until toggled.
    /// </summary>
    private bool _isExpanded = true;

    public TunnelGroupViewModel()
    {
        // Each run inverts IsExpanded and emits the new value, so true becomes false.
        ToggleExpandCommand = ReactiveCommand.Create<bool>(() => IsExpanded = !IsExpanded);
    }

    public required string DisplayName { get; init; }

    public required ObservableCollection<TunnelListItemViewModel> Tunnels { get; init; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
    }

    public ReactiveCommand<RxVoid, bool> ToggleExpandCommand { get; }
}
