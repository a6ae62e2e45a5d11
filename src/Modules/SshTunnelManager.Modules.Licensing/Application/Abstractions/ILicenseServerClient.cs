/*
 * Declares three license server calls that take the same request, a license key plus client
 * details, and return an outcome with an optional token, error code and message.
 */
namespace SshTunnelManager.Modules.Licensing.Application.Abstractions;

public sealed record LicenseServerRequest(
    string LicenseKey,
    string MachineId,
    string MachineName,
    string AppVersion,
    string Platform);

public enum LicenseServerOutcome
{
    Success,
    Rejected,
    /// <summary>
    /// HttpLicenseServerClient also gives this outcome when a reply yields no usable token and no
    /// error code.
    /// </summary>
    Unreachable,
}

public sealed record LicenseServerResult(
    LicenseServerOutcome Outcome,
    string? Token,
    string? ErrorCode,
    string? ErrorMessage);

public interface ILicenseServerClient
{
    Task<LicenseServerResult> ActivateAsync(LicenseServerRequest request, CancellationToken cancellationToken);

    Task<LicenseServerResult> ValidateAsync(LicenseServerRequest request, CancellationToken cancellationToken);

    Task<LicenseServerResult> DeactivateAsync(LicenseServerRequest request, CancellationToken cancellationToken);
}
