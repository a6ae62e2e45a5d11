using SshTunnelManager.Modules.Licensing.Contracts;

namespace SshTunnelManager.Modules.Licensing.Application.DTO;

/// <summary>Licensing information for the settings page.</summary>
public sealed record LicenseDetails(
    LicenseState State,

    /// <summary>Masked license key, null without a license.</summary>
    string? MaskedKey,

    string? Plan,
    string? CustomerEmail,
    DateTimeOffset? SubscriptionEndsAt,

    /// <summary>End of the offline grace period.</summary>
    DateTimeOffset? ValidUntil,

    DateTimeOffset? LastValidatedAt,

    /// <summary>Explanation for a license that is not effective.</summary>
    string? Message)
{
    public static LicenseDetails None { get; } = new(LicenseState.Unlicensed, null, null, null, null, null, null, null);

    public LicenseStatus ToStatus() => new(State, Plan, SubscriptionEndsAt);
}
