/*
 * Wraps a license key string that can only be created through validation: TryCreate trims and
 * checks the text, From throws when that fails, and ToString shows only the masked form.
 */
namespace SshTunnelManager.Modules.Licensing.Domain.ValueObjects;

public readonly record struct LicenseKey
{
    private const int MaxLength = 256;

    private LicenseKey(string value)
    {
        Value = value;
    }

    public string Value { get; }

    public static bool TryCreate(string? input, out LicenseKey licenseKey)
    {
        // Null becomes an empty string, so it fails the length check instead of throwing.
        var trimmed = input?.Trim() ?? string.Empty;
        // Whitespace inside the key is rejected after trimming, so " AB CD " fails.
        if (trimmed.Length > MaxLength ||
            trimmed.Length == 0 ||
            trimmed.Any(char.IsWhiteSpace))
        {
            licenseKey = default;
            return false;
        }

        licenseKey = new LicenseKey(trimmed);
        return true;
    }

    public static LicenseKey From(string value)
    {
        return TryCreate(value, out var licenseKey)
            ? licenseKey
            : throw new ArgumentException("Invalid license key format.", nameof(value));
    }

    /// <summary>
    /// Keys of up to four characters are fully masked; "ABCDEFGH" becomes eight dots followed by
    /// "EFGH".
    /// </summary>
    public string Masked => Value.Length <= 4
        ? new string('•', Value.Length)
        : "••••••••" + Value[^4..];

    public override string ToString() => Masked;
}
