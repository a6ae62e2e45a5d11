using SshTunnelManager.Modules.SshHosts.Contracts;

namespace SshTunnelManager.Modules.SshHosts.UI.ViewModels;

/// <summary>
/// An entry of a jump-host selector: a saved SSH host, or <see cref="Direct"/> (none — connect directly).
/// </summary>
public sealed record SshHostOption(SshHostId? Id, string DisplayName)
{
    /// <summary>The "no jump host" entry.</summary>
    public static SshHostOption Direct { get; } = new(null, "(none — connect directly)");

    /// <summary>
    /// Selectors that render items through ToString show DisplayName. Direct's null Id means no
    /// jump host.
    /// </summary>
    public override string ToString() => DisplayName;
}
