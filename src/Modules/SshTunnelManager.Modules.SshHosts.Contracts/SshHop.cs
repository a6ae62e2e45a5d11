/*
 * Defines the two authentication methods and an immutable record describing one SSH hop; its text
 * form omits PrivateKeyPath and Secret.
 */
namespace SshTunnelManager.Modules.SshHosts.Contracts;

public enum SshHostAuthMethod
{
    Password,
    PrivateKey,
}

public sealed record SshHop(
    string Name,
    string Host,
    int Port,
    string User,
    SshHostAuthMethod AuthMethod,
    string PrivateKeyPath,
    string Secret)
{
    public override string ToString() =>
        $"{Name} ({User}@{Host}:{Port})";
}
