/*
 * Loads an optional executable-path override from saved JSON into a bindable property and writes
 * it back out as JSON. Blank input is stored as no override, and the editor never reports itself
 * invalid.
 */
using System;
using System.Reactive.Linq;
using System.Text.Json;
using ReactiveUI;
using SshTunnelManager.Modules.PasswordManagers.Application.Configs;
using SshTunnelManager.Modules.PasswordManagers.UI.ConfigEditors;
using SshTunnelManager.Shared.UI;

namespace SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;

/// <summary>
/// Config editor for Bitwarden: collects an optional path to the bw CLI executable override.
/// </summary>
public sealed class BitwardenConfigEditorViewModel : ViewModelBase, IProviderConfigEditorViewModel
{
    public BitwardenConfigEditorViewModel(string? existingConfigJson)
    {
        if (!string.IsNullOrEmpty(existingConfigJson))
        {
            // Malformed JSON throws here. A JSON null literal gives a null config, so the path
            // stays empty.
            BitwardenConnectionConfig? config = JsonSerializer.Deserialize<BitwardenConnectionConfig>(existingConfigJson);
            if (config?.ExecutablePath is not null)
            {
                ExecutablePath = config.ExecutablePath;
            }
        }
    }

    public string ExecutablePath { get => field; set => this.RaiseAndSetIfChanged(ref field, value); } = string.Empty;

    /// <summary>
    /// Always true, since an empty path just means no override.
    /// </summary>
    public IObservable<bool> IsValid { get; } = Observable.Return(true);

    /// <summary>
    /// A whitespace-only path is written as null, so reopening the editor shows an empty field
    /// again.
    /// </summary>
    public string BuildConfigJson() =>
        JsonSerializer.Serialize(new BitwardenConnectionConfig(
            string.IsNullOrWhiteSpace(ExecutablePath) ? null : ExecutablePath));
}
