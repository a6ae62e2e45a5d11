/*
 * Builds the provider-specific config form, KeePass or Bitwarden, from the saved config JSON (null
 * when the form is new); any other provider throws ArgumentOutOfRangeException.
 */
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;

namespace SshTunnelManager.Modules.PasswordManagers.UI.ConfigEditors;

public sealed class ProviderConfigEditorFactory
{
    public IProviderConfigEditorViewModel Create(ProviderName providerName, string? configJson) => providerName switch
    {
        ProviderName.KeePass => new KeePassConfigEditorViewModel(configJson),
        ProviderName.Bitwarden => new BitwardenConfigEditorViewModel(configJson),
        _ => throw new ArgumentOutOfRangeException(nameof(providerName), providerName, null)
    };
}
