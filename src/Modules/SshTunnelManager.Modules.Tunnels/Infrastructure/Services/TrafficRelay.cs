/*
 * Forwards each TCP connection accepted on a listener to a fixed target host and port, copying
 * bytes both ways and adding them to two shared counters. Start opens the listener and launches a
 * background accept loop. Each accepted client gets its own target connection and two pumps, one
 * per direction. Open pairs are kept in a dictionary so that Dispose can cancel the token, stop
 * the listener and close every pair still live. Traffic can be read from any thread while the
 * pumps update the counters.
 */
using SshTunnelManager.Modules.Tunnels.Application.DTO;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace SshTunnelManager.Modules.Tunnels.Infrastructure.Services;

/// <summary>
/// Relays TCP connections accepted on a listener to a fixed target and counts the bytes
/// passed each way, which serve as the tunnel's traffic counters.
/// </summary>
public sealed class TrafficRelay : IDisposable
{
    private const int BufferSize = 81920;

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly ConcurrentDictionary<Guid, (TcpClient Accepted, TcpClient Target)> _connections = new();
    private readonly string _targetHost;

    private readonly int _targetPort;
    // `true` when the accepted side is the local client, in view of `TunnelTraffic` (sent = towards target,
    // received = from target); `false` swaps the two counters.
    private readonly bool _acceptedSideIsLocal;

    private long _bytesSent;
    private long _bytesReceived;

    public TrafficRelay(string listenHost, int listenPort, string targetHost, int targetPort, bool acceptedSideIsLocal)
    {
        _listener = new TcpListener(ResolveListenAddress(listenHost), listenPort);
        _targetHost = targetHost;
        _targetPort = targetPort;
        _acceptedSideIsLocal = acceptedSideIsLocal;
    }

    /// <summary>
    /// With a listen port of 0 the system picks the port when the listener starts, so this gives
    /// the real port only after Start.
    /// </summary>
    public int BoundPort => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// Interlocked reads keep each 64-bit counter whole while pumps add to it on other threads.
    /// </summary>
    public TunnelTraffic Traffic => new(Interlocked.Read(in _bytesSent), Interlocked.Read(in _bytesReceived));

    public void Start()
    {
        _listener.Start();
        _ = AcceptLoopAsync(_cancellation.Token);
    }

    public void Dispose()
    {
        // Cancelling first stops the accept loop and pumps. Stopping the listener also ends a
        // pending accept with an exception that the loop treats as a stop.
        _cancellation.Cancel();
        _listener.Stop();

        foreach (var (accepted, target) in _connections.Values)
        {
            accepted.Dispose();
            target.Dispose();
        }

        _connections.Clear();
        _cancellation.Dispose();
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient accepted;

            try
            {
                accepted = await _listener.AcceptTcpClientAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                // Cancellation, a stopped listener or a socket failure ends accepting. Connections
                // already being relayed keep running.
                break;
            }

            // Not awaited, so the next client can be accepted while this one is relayed.
            _ = RelayAsync(accepted, cancellationToken);
        }
    }

    private async Task RelayAsync(TcpClient accepted, CancellationToken cancellationToken)
    {
        var id = Guid.NewGuid();
        var target = new TcpClient();

        try
        {
            accepted.NoDelay = true;
            target.NoDelay = true;

            // Registered before connecting, so Dispose also closes a pair whose target connect is
            // still pending.
            _connections[id] = (accepted, target);

            await target.ConnectAsync(_targetHost, _targetPort, cancellationToken);

            var tasks = new[]
            {
                PumpAsync(accepted, target, countAsSent: _acceptedSideIsLocal, cancellationToken),
                PumpAsync(target, accepted, countAsSent: !_acceptedSideIsLocal, cancellationToken)
            };

            // The pair stays open until both directions end. Network and cancellation errors are
            // swallowed, and the finally block closes both clients.
            await Task.WhenAll(tasks);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException or IOException)
        {
        }
        finally
        {
            _connections.TryRemove(id, out _);

            accepted.Dispose();
            target.Dispose();
        }
    }

    private async Task PumpAsync(TcpClient from, TcpClient to, bool countAsSent, CancellationToken cancellationToken)
    {
        var buffer = new byte[BufferSize];
        var source = from.GetStream();
        var destination = to.GetStream();

        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken);

            if (read == 0)
            {
                // Passes the end of stream on, so that the other side's pump ends too.
                to.Client.Shutdown(SocketShutdown.Send);
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);

            // Bytes are counted only after the write completes. For example, with
            // acceptedSideIsLocal false, bytes read from the accepted side add to _bytesReceived.
            if (countAsSent)
            {
                Interlocked.Add(ref _bytesSent, read);
            }
            else
            {
                Interlocked.Add(ref _bytesReceived, read);
            }
        }
    }

    /// <summary>
    /// Resolves the listening address: <see cref="IPAddress.TryParse(string?,out IPAddress?)"/> for literals,
    /// otherwise the first IPv4 answer, then the first of any family.
    /// </summary>
    private static IPAddress ResolveListenAddress(string host)
    {
        if (IPAddress.TryParse(host, out var literal))
        {
            return literal;
        }

        var addresses = Dns.GetHostAddresses(host);

        return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
               ?? addresses.FirstOrDefault()
               ?? throw new InvalidOperationException($"Cannot resolve local address '{host}'.");
    }
}
