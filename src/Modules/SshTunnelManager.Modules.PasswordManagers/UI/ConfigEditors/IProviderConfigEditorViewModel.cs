namespace SshTunnelManager.Modules.PasswordManagers.UI.ConfigEditors;

/// <summary>The provider-specific part of a password-manager configuration form.</summary>
public interface IProviderConfigEditorViewModel
{
    IObservable<bool> IsValid { get; }

    string BuildConfigJson();
}
