/*
 * Holds one license key together with its token, last validation time and rejection message, which
 * can be changed later.
 */
using SshTunnelManager.Modules.Licensing.Domain.ValueObjects;

namespace SshTunnelManager.Modules.Licensing.Domain.Entities;

public sealed class StoredLicense
{
    /// <summary>
    /// Required and init-only, so the key cannot change once the object is built.
    /// </summary>
    public required LicenseKey Key { get; init; }
    public string? Token { get; set; }
    public DateTimeOffset? LastValidatedAt { get; set; }
    public string? RejectionMessage { get; set; }
}
