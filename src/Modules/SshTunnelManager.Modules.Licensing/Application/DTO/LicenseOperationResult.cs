/*
 * Pairs a license operation's success flag and error text with the license details, which both
 * outcomes carry.
 */
namespace SshTunnelManager.Modules.Licensing.Application.DTO;

/// <summary>Outcome of an activation, refresh or deactivation.</summary>
public sealed record LicenseOperationResult(bool Succeeded, string? ErrorMessage, LicenseDetails Details)
{
    public static LicenseOperationResult Success(LicenseDetails details) => new(true, null, details);

    /// <summary>
    /// Failures still carry details, so the current license can be shown next to the error.
    /// </summary>
    public static LicenseOperationResult Failure(string errorMessage, LicenseDetails details) => new(false, errorMessage, details);
}
