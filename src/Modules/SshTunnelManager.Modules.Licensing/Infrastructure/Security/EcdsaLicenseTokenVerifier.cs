/*
 * Checks license tokens against the public key from the licensing options and yields their claims
 * only when the signature holds. The key is imported once and reused. Each token's signature is
 * checked over the decoded claim bytes before those bytes are parsed as JSON.
 */
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using SshTunnelManager.Modules.Licensing.Application;
using SshTunnelManager.Modules.Licensing.Application.Abstractions;
using SshTunnelManager.Modules.Licensing.Domain.ValueObjects;

namespace SshTunnelManager.Modules.Licensing.Infrastructure.Security;

/// <summary>
/// A token is base64url(claims as JSON) "." base64url(ECDSA P-256 / SHA-256 signature of the claims' bytes).
/// </summary>
public sealed class EcdsaLicenseTokenVerifier : ILicenseTokenVerifier
{
    private readonly ECDsa _publicKey = ECDsa.Create();

    public EcdsaLicenseTokenVerifier(LicensingOptions options)
    {
        _publicKey.ImportFromPem(options.TokenPublicKeyPem);
    }

    public bool TryVerify(string token, [NotNullWhen(true)] out LicenseClaims? claims)
    {
        claims = null;
        var parts = token.Split('.');
        // A token with no dot, or with more than one, is not in the claims.signature form.
        if (parts.Length != 2)
        {
            return false;
        }

        try
        {
            var payload = Base64Url.DecodeFromChars(parts[0]);
            // By default VerifyData expects the fixed-size r||s signature form, 64 bytes for
            // P-256. Bad base64url throws a FormatException, which is caught below.
            if (!_publicKey.VerifyData(payload, Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256))
            {
                return false;
            }

            claims = JsonSerializer.Deserialize<LicenseClaims>(payload, JsonSerializerOptions.Web);
            return claims is not null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            return false;
        }
    }
}
