/*
 * Answers the view model's BrowseFile interaction with a native file picker limited to .kdbx
 * files, returning the first chosen file's local path or null.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;

namespace SshTunnelManager.Modules.PasswordManagers.UI.Views;

public partial class KeePassConfigEditorView : ReactiveUserControl<KeePassConfigEditorViewModel>
{
    public KeePassConfigEditorView()
    {
        InitializeComponent();

        // The handler is registered on each activation and disposed on deactivation, so
        // reattaching the view leaves no duplicate handlers.
        this.WhenActivated(disposables =>
        {
            ViewModel!.BrowseFile.RegisterHandler(async interaction =>
            {
                var topLevel = TopLevel.GetTopLevel(this);
                // If the view has no top level, no picker opens and the result is empty.
                var files = topLevel == null
                    ? Array.Empty<IStorageFile>()
                    : await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        Title = "Select a KeePass database",
                        FileTypeFilter = new[]
                        {
                            new FilePickerFileType("KeePass database") { Patterns = new[] { "*.kdbx" } }
                        }
                    });

                // A cancelled or empty pick gives null as the output.
                interaction.SetOutput(files.FirstOrDefault()?.Path.LocalPath);
            }).DisposeWith(disposables);
        });
    }
}
