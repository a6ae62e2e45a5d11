/*
 * Shared licensing types: license state and status, per-resource caps where null means uncapped,
 * usage measured against a cap, an exception for a reached cap, and a provider that reports status
 * and limits and pushes status changes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SshTunnelManager.Modules.Licensing.Contracts;

public sealed class LicenseLimitReachedException : InvalidOperationException
{
    public LicenseLimitReachedException(string message)
        : base(message)
    {
    }
}

public sealed record LicenseLimits(
    int? MaxTunnels,
    int? MaxSshHosts,
    int? MaxPasswordManagers)
{
    public static LicenseLimits Unlimited { get; } = new(null, null, null);

    public static LicenseLimits Free { get; } = new(
        MaxTunnels: 5,
        MaxSshHosts: 2,
        MaxPasswordManagers: 1);
}

public sealed record LicenseStatus(
    LicenseState State,
    string? Plan,
    DateTimeOffset? SubscriptionEndsAt)
{
    public static LicenseStatus Unlicensed { get; } = new(
        State: LicenseState.Unlicensed,
        Plan: null,
        SubscriptionEndsAt: null);

    /// <summary>
    /// Only Active counts; Expired, ValidationRequired and Inactive all report as not licensed.
    /// </summary>
    public bool IsLicensed => State == LicenseState.Active;
}

public sealed record LimitUsage(
    int Count,
    int? Max)
{
    /// <summary>
    /// Lifted comparison: a null Max makes this false, so uncapped usage is never reached; Count 5
    /// with Max 5 is reached.
    /// </summary>
    public bool IsReached => Count >= Max;

    public bool IsLimited => Max is not null;
}

public interface ILicenseStatusProvider
{
    Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken);

    Task<LicenseLimits> GetLimitsAsync(CancellationToken cancellationToken);

    IObservable<LicenseStatus> StatusChanged { get; }
}

public enum LicenseState
{
    Unlicensed,
    Active,
    Expired,
    ValidationRequired,
    Inactive,
}
