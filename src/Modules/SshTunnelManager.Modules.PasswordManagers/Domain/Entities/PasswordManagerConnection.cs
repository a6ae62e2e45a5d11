using SshTunnelManager.Modules.PasswordManagers.Contracts;

namespace SshTunnelManager.Modules.PasswordManagers.Domain.Entities;

/// <summary>
/// A saved connection to an external password manager directory (e.g., a KeePassXC database).
/// </summary>
public class PasswordManagerConnection
{
    /// <summary>
    /// Id is the key the repository matches for replace and delete. If two entries share an Id,
    /// only the first is replaced by SaveAsync, while DeleteAsync removes all of them.
    /// </summary>
    public required Guid Id { get; init; }

    /// <summary>Which provider implementation to use for this connection.</summary>
    public required ProviderName ProviderName { get; init; }

    /// <summary>User-visible name for this connection.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Provider-specific configuration serialized as JSON (e.g. file path for KeePassXC).</summary>
    public required string ConfigJson { get; init; }
}
