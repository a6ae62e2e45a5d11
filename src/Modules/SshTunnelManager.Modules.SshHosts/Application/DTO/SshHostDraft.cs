/*
 * Holds an SSH host's connection settings and credentials as one immutable record with value
 * equality.
 */
using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Modules.PasswordManagers.Contracts;

namespace SshTunnelManager.Modules.SshHosts.Application.DTO;

/// <summary>
/// Id, LinkedSecretRef and ProxyJumpId may be null, while the passphrase and password are held as
/// plain strings.
/// </summary>
public sealed record SshHostDraft(
    SshHostId? Id,
    string Name,
    string Host,
    int Port,
    string User,
    SshHostAuthMethod AuthMethod,
    string PrivateKeyPath,
    string PlainPrivateKeyPassphrase,
    string PlainPassword,
    ExternalSecretRef? LinkedSecretRef,
    SshHostId? ProxyJumpId
);
