using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Modules.Tunnels.Application.Abstractions;
using SshTunnelManager.Modules.Tunnels.Application.DTO;
using SshTunnelManager.Modules.Tunnels.Domain.Entities;
using SshTunnelManager.Modules.Tunnels.Domain.Enums;
using SshTunnelManager.Modules.Tunnels.Domain.ValueObjects;
using SshTunnelManager.Shared.Persistence;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Reactive.Subjects;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace SshTunnelManager.Modules.Tunnels.Infrastructure.Services;

/// <summary>
/// Runs tunnels with SSH.NET. Every tunnel type forwards through a chain of SSH clients that connect
/// to one another in order (providing a ProxyJump chain); forwarding is started on the last client.
/// Each SSH link is an independent <see cref="SshClient"/>, started incrementally for hops, over which
/// a gateway is used to establish connection to endpoint of the next one. On the last SSH client, actual forward starts.
/// Local and dynamic (SOCKS5) forwards listen on loopback with an ephemeral port and are relayed
/// from a fresh listener on the profile's local host and port.
/// <see cref="ForwardedPortRemote"/> delivers to a <see cref="TrafficRelay"/> listening on loopback,
/// which connects on to the profile's local host and port.
/// </summary>
public class SshTunnelService : ISshTunnelService, IDisposable
{
    private readonly ConcurrentDictionary<TunnelId, RunningTunnel> _runningTunnels = new();
    /// <summary>
    /// Used as a set of tunnels that are connecting (the byte is ignored), so concurrent starts of
    /// one tunnel collapse into one.
    /// </summary>
    private readonly ConcurrentDictionary<TunnelId, byte> _startingTunnels = new();
    private readonly Subject<TunnelStatusChanged> _statusChanges = new();

    private const string LoopbackHost = "127.0.0.1";

    /// <summary>
    /// Static, so every instance serializes its reads and appends of the known hosts file.
    /// </summary>
    private static readonly Lock KnownHostsLock = new();

    public IObservable<TunnelStatusChanged> StatusChanges => _statusChanges;

    public bool IsRunning(TunnelId id) => _runningTunnels.ContainsKey(id);

    public TunnelTraffic? GetTraffic(TunnelId id) => _runningTunnels.TryGetValue(id, out var running) 
            ? running.Relay.Traffic 
            : null;

    public Task StartAsync(Tunnel tunnel, IReadOnlyList<SshHop> route, CancellationToken cancellationToken)
    {
        // SSH.NET connects block, so the work runs on the thread pool; the token only stops it
        // before it begins.
        return Task.Run(() =>
        {
            // Another start of this tunnel is still connecting; it reports how that ends.
            if (!_startingTunnels.TryAdd(tunnel.Id, 0))
            {
                return;
            }

            // Already running: report Connected again so that subscribers see the current state.
            if (_runningTunnels.ContainsKey(tunnel.Id))
            {
                _startingTunnels.TryRemove(tunnel.Id, out _);
                _statusChanges.OnNext(new TunnelStatusChanged(tunnel.Id, TunnelConnectionStatus.Connected));

                return;
            }

            // The early returns above sit outside the try, so the finally that clears the starting
            // mark does not cover them.
            _statusChanges.OnNext(new TunnelStatusChanged(tunnel.Id, TunnelConnectionStatus.Connecting));

            var links = new List<SshLink>();
            ForwardedPort? forwardedPort = null;
            TrafficRelay? relay = null;

            try
            {
                // An empty route leads to an Error status through the catch below.
                if (route.Count == 0)
                {
                    throw new InvalidOperationException("The tunnel has no SSH host to connect to.");
                }

                foreach (var hop in route)
                {
                    try
                    {
                        // From the second hop on, the client connects to a loopback gateway on the
                        // previous link rather than to the hop itself.
                        var (gatewayHost, gatewayPort) = OpenEndpoint(hop.Host, hop.Port, links);

                        var link = new SshClient(new ConnectionInfo(gatewayHost, gatewayPort, hop.User, BuildAuthenticationMethods(hop)));
                        // The handler is attached before Connect so the key is checked during the
                        // handshake. The link is added first so that a failed connect is still
                        // torn down.
                        link.HostKeyReceived += (_, e) => EnsureKnownHostKey(hop, e);
                        links.Add(new SshLink(link));

                        link.Connect();
                    }
                    catch (Exception ex) when (route.Count > 1)
                    {
                        // For multi-hop routes the message names the failing hop; a single hop
                        // lets the original exception through.
                        throw new InvalidOperationException($"{hop.Name}: {ex.Message}", ex);
                    }
                }

                // The remote relay must be listening first, because the remote forward needs its
                // bound port.
                if (tunnel.Type == TunnelType.Remote)
                {
                    relay = new TrafficRelay(LoopbackHost, 0, tunnel.Binding.LocalHost, tunnel.Binding.LocalPort, acceptedSideIsLocal: false);
                    relay.Start();
                }

                forwardedPort = CreateForwardedPort(tunnel, relay);
                links[^1].Client.AddForwardedPort(forwardedPort);

                forwardedPort.Exception += (_, e) =>
                    _statusChanges.OnNext(new TunnelStatusChanged(tunnel.Id, TunnelConnectionStatus.Error, e.Exception.Message));

                forwardedPort.Start();

                // For local and dynamic forwards, the relay is built after Start, since the
                // ephemeral bound port is only known then.
                if (relay == null)
                {
                    relay = new TrafficRelay(tunnel.Binding.LocalHost, tunnel.Binding.LocalPort, LoopbackHost, BoundPort(forwardedPort), acceptedSideIsLocal: true);
                    relay.Start();
                }
                
                // Fails if the same id was registered meanwhile; this chain is then discarded.
                if (!_runningTunnels.TryAdd(tunnel.Id, new RunningTunnel(forwardedPort, relay, links)))
                {
                    TearDown(relay, forwardedPort, links);

                    _statusChanges.OnNext(new TunnelStatusChanged(tunnel.Id, TunnelConnectionStatus.Error, "Cannot connect to server"));

                    return;
                }

                _statusChanges.OnNext(new TunnelStatusChanged(tunnel.Id, TunnelConnectionStatus.Connected));
            }
            catch (Exception ex)
            {
                // Tears down whatever part was built; null relay or forward and a partial link
                // list are all accepted.
                TearDown(relay, forwardedPort, links);

                _statusChanges.OnNext(new TunnelStatusChanged(tunnel.Id, TunnelConnectionStatus.Error, ex.Message));
            }
            finally
            {
                // Always cleared, so a later start can proceed whatever the outcome.
                _startingTunnels.TryRemove(tunnel.Id, out _);
            }
        }, cancellationToken);
    }

    public Task StopAsync(TunnelId id, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            // TryRemove makes stopping idempotent: only one caller gets the entry and tears it
            // down.
            if (!_runningTunnels.TryRemove(id, out var running))
            {
                return;
            }

            TearDown(running.Relay, running.ForwardedPort, running.Links);

            _statusChanges.OnNext(new TunnelStatusChanged(id, TunnelConnectionStatus.Disconnected));
        }, cancellationToken);
    }

    public void Dispose()
    {
        foreach (var id in _runningTunnels.Keys)
        {
            // TryRemove keeps a concurrent StopAsync from tearing the same tunnel down twice.
            if (_runningTunnels.TryRemove(id, out var running))
            {
                TearDown(running.Relay, running.ForwardedPort, running.Links);
            }
        }
    }

    /// <summary>
    /// Makes the endpoint to connect to reachable and returns the address client should connect to.
    /// For the first client (links are empty) it is the hop itself. For other hops, a forwarding of that host
    /// is made over the previous client and the hop's route is established using a gateway, returning that
    /// gateway's address.
    /// </summary>
    private static (string Host, int Port) OpenEndpoint(string host, int port, List<SshLink> links)
    {
        if (links.Count == 0)
        {
            return (host, port);
        }

        var previous = links[^1];
        // Port 0 asks for an ephemeral port; BoundPort is read only after Start.
        var gateway = new ForwardedPortLocal(LoopbackHost, 0, host, (uint)port);

        previous.Client.AddForwardedPort(gateway);
        // Kept on the link so TearDown stops it before that client disconnects.
        previous.Forward = gateway;
        gateway.Start();

        return (LoopbackHost, (int)gateway.BoundPort);
    }

    /// <summary>
    /// Tears the chain down best-effort, from the forwarding down and in reverse.
    /// </summary>
    private static void TearDown(TrafficRelay? relay, ForwardedPort? forwardedPort, IReadOnlyList<SshLink> links)
    {
        IgnoreErrors(() => relay?.Dispose());
        IgnoreErrors(() => forwardedPort?.Stop());

        // Reverse order: each later link runs over a gateway of an earlier one.
        for (var i = links.Count - 1; i >= 0; i--)
        {
            var link = links[i];

            IgnoreErrors(() => link.Forward?.Stop());
            IgnoreErrors(() => link.Client.Disconnect());
            IgnoreErrors(() => link.Client.Dispose());
        }
    }

    /// <summary>
    /// Checks the key a hop's server shows against the known hosts file, a line per host and port
    /// ("[host]:port key-name base64-key"). The first key of a host and port is recorded and trusted;
    /// from then on only that key is, and any other ends the connection before the credentials are sent.
    /// </summary>
    private static void EnsureKnownHostKey(SshHop hop, HostKeyEventArgs hostKey)
    {
        var hostPattern = $"[{hop.Host}]:{hop.Port}";
        var entry = $"{hostPattern} {hostKey.HostKeyName} {Convert.ToBase64String(hostKey.HostKey)}";

        lock (KnownHostsLock)
        {
            var known = File.Exists(AppPaths.KnownHostsFilePath)
                ? File.ReadLines(AppPaths.KnownHostsFilePath).Where(line => line.StartsWith(hostPattern + " ")).ToList()
                : [];

            // Trust on first use: a host and port with no line yet gets this key appended.
            if (known.Count == 0)
            {
                File.AppendAllLines(AppPaths.KnownHostsFilePath, [entry]);
            }
            else if (!known.Contains(entry))
            {
                // The whole line is compared, so a different key type is also refused; any one of
                // several recorded lines may match.
                throw new SshConnectionException($"The host key of {hostPattern} is not the one recorded in {AppPaths.KnownHostsFilePath}.");
            }
        }
    }

    private static void IgnoreErrors(Action action)
    {
        try { action(); } catch { }
    }

    /// <summary>
    /// The password is offered both as a plain password and through keyboard-interactive, for
    /// servers that accept only one of them; a null secret becomes empty.
    /// </summary>
    private static AuthenticationMethod[] BuildAuthenticationMethods(SshHop hop) =>
        hop.AuthMethod switch
        {
            SshHostAuthMethod.Password =>
            [
                new PasswordAuthenticationMethod(hop.User, hop.Secret ?? string.Empty),
                BuildKeyboardInteractivePassword(hop.User, hop.Secret ?? string.Empty)
            ],

            SshHostAuthMethod.PrivateKey =>
            [
                new PrivateKeyAuthenticationMethod(hop.User, new PrivateKeyFile(hop.PrivateKeyPath ?? throw new InvalidOperationException("Missing path to private key"), string.IsNullOrEmpty(hop.Secret) ? null : hop.Secret))
            ],

            _ => throw new NotSupportedException($"Not supported auth method: {hop.AuthMethod}")
        };

    private static KeyboardInteractiveAuthenticationMethod BuildKeyboardInteractivePassword(string user, string password)
    {
        var kbdInteractiveAuthMethod = new KeyboardInteractiveAuthenticationMethod(user);

        kbdInteractiveAuthMethod.AuthenticationPrompt += (_, eventArgs) =>
        {
            // Every prompt gets the password, whatever it asks.
            foreach (var authenticationPrompt in eventArgs.Prompts)
            {
                authenticationPrompt.Response = password;
            }
        };

        return kbdInteractiveAuthMethod;
    }

    /// <summary>
    /// Local and dynamic forwards listen on loopback port 0; the profile's local host and port are
    /// served by the relay.
    /// </summary>
    private static ForwardedPort CreateForwardedPort(Tunnel tunnel, TrafficRelay? remoteRelay) => 
        tunnel.Type switch
        {
            TunnelType.Local => new ForwardedPortLocal(LoopbackHost, 0, tunnel.Binding.RemoteHost ?? throw new InvalidOperationException("Missing remote host for local type"), (uint)tunnel.Binding.RemotePort),
            TunnelType.Remote => new ForwardedPortRemote((uint)tunnel.Binding.RemotePort, LoopbackHost, (uint)(remoteRelay ?? throw new InvalidOperationException("Missing traffic relay for remote type")).BoundPort),
            TunnelType.Dynamic => new ForwardedPortDynamic(LoopbackHost, 0),
            _ => throw new NotSupportedException($"Not supported tunnel type: {tunnel.Type}")
        };

    /// <summary>
    /// Returns the port an ephemeral local or dynamic forwarding actually listens on.
    /// </summary>
    private static int BoundPort(ForwardedPort forwardedPort) => forwardedPort switch
    {
        ForwardedPortLocal local => (int)local.BoundPort,
        ForwardedPortDynamic dynamic => (int)dynamic.BoundPort,
        _ => throw new NotSupportedException("Not supported forwarded port: " + forwardedPort.GetType().Name)
    };

    /// <summary>
    /// Forward is the gateway opened on this link to reach the next hop; the last link has none.
    /// </summary>
    private sealed class SshLink(SshClient client)
    {
        public SshClient Client { get; } = client;

        public ForwardedPortLocal? Forward { get; set; }
    }

    /// <param name="ForwardedPort">Forwarding started on the last client.</param>
    /// <param name="Relay">Relay of the host side, up and running for the lifetime of the tunnel.</param>
    /// <param name="Links">The chain of SSH links used to reach the endpoint.</param>
    private sealed record RunningTunnel(ForwardedPort ForwardedPort, TrafficRelay Relay, IReadOnlyList<SshLink> Links);
}
