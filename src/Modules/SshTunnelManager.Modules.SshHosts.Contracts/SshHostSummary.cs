/*
 * Pairs a host's id with text for its name, endpoint and route.
 */
namespace SshTunnelManager.Modules.SshHosts.Contracts;

public sealed record SshHostSummary(
    SshHostId Id,
    string Name,
    string Endpoint,
    string Route);
