/*
 * Builds the tray's "Favourite tunnels" submenu, with one Start/Stop entry per favourite tunnel,
 * and keeps it current. The constructor subscribes on the main thread to two streams. A change to
 * the tunnel list rebuilds the whole submenu through RefreshAsync, while a status change only
 * rewrites the header of an entry it finds in _items. Clicking an entry stops the tunnel if it is
 * running, and otherwise starts it through the password-manager unlocker. BuildMenuItem hands out
 * one root instance whose Menu is refilled in place, and Dispose ends both subscriptions.
 */
using System.Collections.Generic;
using System.Reactive;
using Avalonia.Controls;
using Avalonia.Media;
using ReactiveUI;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Modules.Tunnels.Application.Interactors;
using SshTunnelManager.Modules.Tunnels.Domain.ValueObjects;
using SshTunnelManager.Shared.UI;
using SshTunnelManager.Modules.Tunnels.Application.DTO;
using SshTunnelManager.Modules.Tunnels.Domain.Enums;

namespace SshTunnelManager.Modules.Tunnels.UI.Tray;

// Inside the namespace, so that its operators are preferred over System.Reactive's.
using ReactiveUI.Primitives;

public class TunnelsTrayContributor : ITrayContributor, IDisposable
{
    private readonly TunnelsInteractor _tunnelsInteractor;
    private readonly IPasswordManagerUnlocker _passwordManagerUnlocker;
    private readonly NativeMenuItem _rootNativeMenuItem;
    private readonly IDisposable _statusSubscription;
    private readonly IDisposable _tunnelsChangedSubscription;
    /// <summary>
    /// Maps each listed tunnel to its menu item and name, so a status event can rebuild the header
    /// without fetching again. It is cleared and refilled together with the menu on every refresh.
    /// </summary>
    private readonly Dictionary<TunnelId, (NativeMenuItem Item, string Name)> _items = new();

    public TunnelsTrayContributor(TunnelsInteractor tunnelsInteractor, IPasswordManagerUnlocker passwordManagerUnlocker)
    {
        _tunnelsInteractor = tunnelsInteractor;
        _passwordManagerUnlocker = passwordManagerUnlocker;
        _rootNativeMenuItem = new NativeMenuItem("Favourite tunnels")
        {
            Menu = new NativeMenu()
        };

        // Both handlers change menu items, so events are moved to the main thread before they are
        // handled.
        _statusSubscription = _tunnelsInteractor.TunnelStatusChanges
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(OnStatusChanged);

        _tunnelsChangedSubscription = _tunnelsInteractor.TunnelsChanged
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => RefreshAsync());

        // Fills the menu once at construction, so it has content before any TunnelsChanged event
        // arrives.
        RefreshAsync();
    }

    public NativeMenuItem BuildMenuItem()
    {
        // Returns the same instance on every call, so later refreshes show up without calling this
        // again.
        return _rootNativeMenuItem;
    }
    
    public void Dispose()
    {
        _statusSubscription.Dispose();
        _tunnelsChangedSubscription.Dispose();
    }

    private async Task RefreshAsync()
    {
        var favourites = await _tunnelsInteractor.GetFavoritesAsync();

        // Menu is set in the constructor, so the null-forgiving operator holds here.
        _rootNativeMenuItem.Menu!.Items.Clear();
        _items.Clear();

        // An empty favourites list gives a single disabled placeholder, and nothing is added to
        // _items.
        if (favourites.Count is 0)
        {
            _rootNativeMenuItem.Menu.Items.Add(new NativeMenuItem("No favorite tunnels")
            {
                IsEnabled = false
            });

            return;
        }

        foreach (var tunnel in favourites)
        {
            NativeMenuItem item = new()
            {
                Header = BuildHeader(tunnel.Name, _tunnelsInteractor.IsTunnelRunning(tunnel.Id))
            };

            // The handler captures only the id, so ToggleAsync decides from the running state at
            // click time, not from the header text.
            item.Click += async (_, _) =>
            {
                await ToggleAsync(tunnel.Id);
            };

            _items[tunnel.Id] = (item, tunnel.Name);
            _rootNativeMenuItem.Menu.Items.Add(item);
        }
    }

    private async Task ToggleAsync(TunnelId id)
    {
        if (_tunnelsInteractor.IsTunnelRunning(id))
            await _tunnelsInteractor.StopAsync(id);
        else
            await _passwordManagerUnlocker.TryRunAsync(ct => _tunnelsInteractor.StartAsync(id, ct), new UnlockOptions(ShowLoadingOnFirstAttempt: false));
    }

    /// <summary>
    /// Ignores ids that are not in the current favourites, for example a tunnel unfavourited since
    /// the last refresh.
    /// </summary>
    private void OnStatusChanged(TunnelStatusChanged change)
    {
        if (!_items.TryGetValue(change.Id, out var entry)) return;

        // Only Connected gives the "Stop" header, and any other status gives "Start".
        entry.Item.Header = BuildHeader(entry.Name, change.Status == TunnelConnectionStatus.Connected);
    }

    private static string BuildHeader(string name, bool isConnected)
    {
        // For a tunnel named "db", connected gives "⏹ Stop db" and not connected gives "▶ Start
        // db".
        return isConnected ? "⏹ Stop " + name : "▶ Start " + name;
    }
}
