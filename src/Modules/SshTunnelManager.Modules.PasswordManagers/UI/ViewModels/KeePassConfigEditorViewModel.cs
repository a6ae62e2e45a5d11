using System;
using System.Text.Json;
using ReactiveUI;
using ReactiveUI.Binding;
using ReactiveUI.Primitives;
using SshTunnelManager.Modules.PasswordManagers.Application.Configs;
using SshTunnelManager.Modules.PasswordManagers.UI.ConfigEditors;
using SshTunnelManager.Shared.UI;

namespace SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;

/// <summary>
/// Interaction-driven config editor for KeePass: the view supplies the chosen file path
/// through an interaction so the VM itself stays free of UI dependencies.
/// </summary>
public sealed class KeePassConfigEditorViewModel : ViewModelBase, IProviderConfigEditorViewModel, IActivatableViewModel
{
    public KeePassConfigEditorViewModel(string? existingConfigJson)
    {
        if (!string.IsNullOrEmpty(existingConfigJson))
        {
            KeePassConnectionConfig? config = JsonSerializer.Deserialize<KeePassConnectionConfig>(existingConfigJson);
            // Deserialize returns null for a JSON "null" literal. In that case the empty default
            // path is kept.
            if (config is not null)
            {
                KdbxFilePath = config.KdbxFilePath;
            }
        }

        // The editor is invalid until a non-blank path is set. Clearing the field back to
        // whitespace makes it invalid again.
        IsValid = this.WhenAnyValue(x => x.KdbxFilePath)
            .Select(path => !string.IsNullOrWhiteSpace(path));

        BrowseFileCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            // A null result means the picker was cancelled. The current path is kept rather than
            // cleared.
            string? result = await BrowseFile.Handle(default).ToTask();
            if (result is not null)
            {
                KdbxFilePath = result;
            }
        });
    }

    public string KdbxFilePath { get => field; set => this.RaiseAndSetIfChanged(ref field, value); } = string.Empty;

    public IObservable<bool> IsValid { get; }

    public ReactiveCommand<RxVoid, RxVoid> BrowseFileCommand { get; }

    /// <summary>
    /// Interaction; the hosting view handles this by opening a file picker. Returns the
    /// resolved path, or null if the user cancels.
    /// </summary>
    public Interaction<RxVoid, string?> BrowseFile { get; } = new();

    public ViewModelActivator Activator { get; } = new();

    /// <summary>
    /// The path is written exactly as entered, with no trimming or blank-to-null mapping. IsValid
    /// is what rejects a blank path.
    /// </summary>
    public string BuildConfigJson() =>
        JsonSerializer.Serialize(new KeePassConnectionConfig(KdbxFilePath));
}
