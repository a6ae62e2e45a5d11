/*
 * Verifies a license token; the claims are non-null exactly when TryVerify returns true.
 */
using System.Diagnostics.CodeAnalysis;
using SshTunnelManager.Modules.Licensing.Domain.ValueObjects;

namespace SshTunnelManager.Modules.Licensing.Application.Abstractions;

public interface ILicenseTokenVerifier
{
    bool TryVerify(string token, [NotNullWhen(true)] out LicenseClaims? claims);
}
