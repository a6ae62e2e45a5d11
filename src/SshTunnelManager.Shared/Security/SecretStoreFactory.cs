/*
 * Builds the encrypted file secret store in the application's secrets directory.
 */
using SshTunnelManager.Shared.Persistence;

namespace SshTunnelManager.Shared.Security;

public static class SecretStoreFactory
{
    public static ISecretStore Create() => new EncryptedFileSecretStore(AppPaths.SecretsDirectory);
}
