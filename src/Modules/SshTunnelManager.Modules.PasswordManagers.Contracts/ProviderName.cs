/*
 * Says which password-manager backend a connection, secret reference or credential prompt belongs
 * to.
 */
namespace SshTunnelManager.Modules.PasswordManagers.Contracts;

public enum ProviderName
{
    KeePass,
    Bitwarden
}
