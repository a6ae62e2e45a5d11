/*
 * Turns nullable authentication-method, credential-type and credential-storage enum values into
 * fixed UI text: labels, emoji-prefixed labels and tooltips. Each method is one switch expression
 * with no shared state. Null or any unlisted value falls to the discard arm, which gives "Unknown"
 * for labels, an empty string for the storage tooltip and a generic sentence for the copy-button
 * tooltips.
 */
using Avalonia.Markup.Xaml.MarkupExtensions;
using SshTunnelManager.DataAccess.Security;
using SshTunnelManager.DataAccess.Tunnels;

namespace SshTunnelManager.Shared.UI.Helpers;
public static class EnumDisplayHelper
{
    /// <summary>
    /// Gives the plain label without icons. GetAuthMethodIcon gives the same names with an emoji
    /// prefix, so a new enum member needs an arm in both. The combined method reads "SSH Key +
    /// Password" here but "Password + SSH Key" there.
    /// </summary>
    public static string GetAuthenticationMethodDisplay(AuthenticationMethod? method) => method switch
    {
        AuthenticationMethod.Password => "Password",
        AuthenticationMethod.Key => "SSH Key",
        AuthenticationMethod.KeyAndPassword => "SSH Key + Password",
        AuthenticationMethod.Agent => "SSH Agent",
        AuthenticationMethod.LinuxSshAgent => "SSH Agent (Linux)",
        AuthenticationMethod.WindowsPageant => "Pageant (Windows)",
        _ => "Unknown"
    };

    /// <summary>
    /// The three listed members get emoji-prefixed text. Null or any other value, such as a newly
    /// added member, returns "Unknown".
    /// </summary>
    public static string GetCredentialTypeDisplay(CredentialType? type) => type switch
    {
        CredentialType.Password => "🔐 Password",
        CredentialType.Key => "🔑 SSH Key",
        CredentialType.Both => "🔐🔑 Password + SSH Key",
        _ => "Unknown"
    };

    public static string GetAuthMethodIcon(AuthenticationMethod? method) => method switch
    {
        AuthenticationMethod.Password => "🔐 Password",
        AuthenticationMethod.Key => "🔑 SSH Key",
        AuthenticationMethod.KeyAndPassword => "🔐🔑 Password + SSH Key",
        AuthenticationMethod.Agent => "🖥️ SSH Agent",
        AuthenticationMethod.LinuxSshAgent => "🐧 SSH Agent (Linux)",
        AuthenticationMethod.WindowsPageant => "🪟 Pageant (Windows)",
        _ => "Unknown"
    };

    /// <summary>
    /// Unlike the label methods, null or an unlisted value returns an empty string instead of
    /// "Unknown".
    /// </summary>
    public static string GetCredentialStorageTooltip(CredentialStorageType? type) => type switch
    {
        CredentialStorageType.None => "Prompt for credential on each connection (never store)",
        CredentialStorageType.Database => "Store credential in encrypted database (DPAPI on Windows)",
        CredentialStorageType.Keychain => "Store credential in OS keychain/secure storage",
        _ => ""
    };

    /// <summary>
    /// CredentialType.Both and Password each get their own text, and Key or null gets the generic
    /// sentence. A bare null literal can't be passed, because both overloads accept it and the call
    /// is ambiguous; callers must pass a typed value.
    /// </summary>
    public static string GetCopyButtonTooltip(CredentialType? type)
    {
        return type switch
        {
            CredentialType.Both => "Password and SSH key are stored in your OS credential store (macOS Keychain / Windows Credential Manager) and can be viewed in the native password manager app.",
            CredentialType.Password => "This password is stored in your OS credential store (macOS Keychain / Windows Credential Manager) and can be managed in the native apps.",
            _ => "This credential is stored in your OS credential store (macOS Keychain / Windows Credential Manager) and can be managed in the native apps or navigate to Settings to see the credential store.."
        };
    }


    /// <summary>
    /// Mirrors the CredentialType overload: KeyAndPassword matches Both, Password matches Password,
    /// and every other method, including Key, agents and null, gets the generic sentence.
    /// </summary>
    public static string GetCopyButtonTooltip(AuthenticationMethod? method)
    {
        return method switch
        {
            AuthenticationMethod.KeyAndPassword => "Password and SSH key are stored in your OS credential store (macOS Keychain / Windows Credential Manager) and can be viewed in the native password manager app.",
            AuthenticationMethod.Password => "This password is stored in your OS credential store (macOS Keychain / Windows Credential Manager) and can be managed in the native apps.",
            _ => "This credential is stored in your OS credential store (macOS Keychain / Windows Credential Manager) and can be managed in the native apps or navigate to Settings to see the credential store.."
        };
    }
}
