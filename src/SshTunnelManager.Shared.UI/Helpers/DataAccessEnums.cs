/*
 * Enums under two DataAccess namespaces: authentication methods and credential storage kinds under
 * Security, and credential types under Tunnels.
 */
namespace SshTunnelManager.DataAccess.Security
{
    public enum AuthenticationMethod
    {
        Password,
        Key,
        KeyAndPassword,
        Agent,
        LinuxSshAgent,
        WindowsPageant,
    }

    public enum CredentialStorageType
    {
        None,
        Database,
        Keychain,
    }
}

namespace SshTunnelManager.DataAccess.Tunnels
{
    public enum CredentialType
    {
        Password,
        Key,
        Both,
    }
}
