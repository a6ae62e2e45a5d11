/*
 * Wraps a Guid as a host identifier; its only constructor rejects Guid.Empty, so New, From and
 * JSON deserialization all get this check.
 */
using System;
using System.Text.Json.Serialization;

namespace SshTunnelManager.Modules.SshHosts.Contracts;

public readonly record struct SshHostId
{
    [JsonConstructor]
    private SshHostId(Guid value)
    {
        if (value == Guid.Empty)
        {
            throw new ArgumentException("SshHostId cannot be empty.", nameof(value));
        }

        Value = value;
    }

    public Guid Value { get; }

    public static SshHostId New() =>
        new(Guid.NewGuid());

    public static SshHostId From(Guid value) =>
        new(value);

    /// <summary>
    /// Returns just the Guid text, replacing the record's generated property listing.
    /// </summary>
    public override string ToString() =>
        Value.ToString();
}
