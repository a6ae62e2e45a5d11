/*
 * Kinds of SSH port forwarding: local, remote and dynamic.
 */
namespace SshTunnelManager.Modules.Tunnels.Domain.Enums;

public enum TunnelType
{
    Local,
    Remote,
    Dynamic,
}
