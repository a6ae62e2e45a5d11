/*
 * Decides a license's state from its stored claims for a given key, machine and time, widening
 * each time bound by a five-minute clock skew.
 */
using SshTunnelManager.Modules.Licensing.Contracts;

namespace SshTunnelManager.Modules.Licensing.Domain.ValueObjects;

public sealed record LicenseClaims(
    string LicenseKey,
    string MachineId,
    string Plan,
    string CustomerEmail,
    DateTimeOffset IssuedAt,
    DateTimeOffset ValidUntil,
    DateTimeOffset? SubscriptionEndsAt)
{
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    public LicenseState Evaluate(LicenseKey licenseKey, string machineId, DateTimeOffset now)
    {
        // Ordinal comparison means any case or character difference in the key or machine id
        // yields Inactive before any date is checked.
        if (!string.Equals(LicenseKey, licenseKey.Value, StringComparison.Ordinal) ||
            !string.Equals(MachineId, machineId, StringComparison.Ordinal))
        {
            return LicenseState.Inactive;
        }

        if (SubscriptionEndsAt is { } subscriptionEndsAt && now > subscriptionEndsAt + ClockSkew)
        {
            return LicenseState.Expired;
        }

        if (now < IssuedAt - ClockSkew)
        {
            return LicenseState.ValidationRequired;
        }

        // With ValidUntil at noon, the license stays Active until 12:05, then returns
        // ValidationRequired rather than Expired.
        return now <= ValidUntil + ClockSkew
            ? LicenseState.Active
            : LicenseState.ValidationRequired;
    }
}
