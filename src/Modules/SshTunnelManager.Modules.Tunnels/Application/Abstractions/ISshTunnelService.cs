/*
 * Runs tunnels: starts one over a given list of SSH hops, stops one by id, tells whether one is
 * running and what traffic it has, and publishes status changes as an observable.
 */
using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Modules.Tunnels.Application.DTO;
using SshTunnelManager.Modules.Tunnels.Domain.Entities;
using SshTunnelManager.Modules.Tunnels.Domain.ValueObjects;

namespace SshTunnelManager.Modules.Tunnels.Application.Abstractions;

public interface ISshTunnelService
{
    IObservable<TunnelStatusChanged> StatusChanges { get; }

    bool IsRunning(TunnelId id);

    TunnelTraffic? GetTraffic(TunnelId id);

    Task StartAsync(Tunnel tunnel, IReadOnlyList<SshHop> route, CancellationToken cancellationToken);

    Task StopAsync(TunnelId id, CancellationToken cancellationToken);
}
