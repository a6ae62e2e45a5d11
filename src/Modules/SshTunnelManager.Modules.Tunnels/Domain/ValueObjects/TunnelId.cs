/*
 * Wraps a Guid as a tunnel identifier and rejects Guid.Empty whether the id is new, comes from a
 * Guid or text, or is deserialized from JSON.
 */
using System.Text.Json.Serialization;

namespace SshTunnelManager.Modules.Tunnels.Domain.ValueObjects;

public readonly record struct TunnelId
{
    public Guid Value { get; }

    /// <summary>
    /// JSON deserialization uses this constructor, so stored ids pass the same empty check.
    /// default(TunnelId) skips the constructor and holds Guid.Empty.
    /// </summary>
    [JsonConstructor]
    private TunnelId(Guid value)
    {
        if (value == Guid.Empty)
        {
            throw new ArgumentException("TunnelId cannot be empty.", nameof(value));
        }

        this.Value = value;
    }

    public static TunnelId New()
    {
        return new TunnelId(Guid.NewGuid());
    }

    public static TunnelId From(Guid value)
    {
        return new TunnelId(value);
    }

    /// <summary>
    /// Null or malformed text throws ArgumentException rather than giving a fallback id.
    /// </summary>
    public static TunnelId From(string value)
    {
        if (Guid.TryParse(value, out Guid guid))
        {
            return new TunnelId(guid);
        }

        throw new ArgumentException($"Invalid TunnelId format: '{value}'.", nameof(value));
    }

    public override string ToString() => this.Value.ToString();
}
