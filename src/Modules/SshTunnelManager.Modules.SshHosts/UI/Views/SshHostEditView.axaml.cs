/*
 * Answers the view model's private-key browse interaction by opening a file picker and returning
 * the chosen file's local path. The handler is registered on activation and disposed on
 * deactivation.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using ReactiveUI.Avalonia;
using SshTunnelManager.Modules.SshHosts.UI.ViewModels;
using System.Linq;
using ReactiveUI;
using ReactiveUI.Primitives;

namespace SshTunnelManager.Modules.SshHosts.UI.Views;

public partial class SshHostEditView : ReactiveUserControl<SshHostEditViewModel>
{
    public SshHostEditView()
    {
        InitializeComponent();

        // Registering inside WhenActivated ties the handler to activation, so handlers do not pile
        // up when the view is activated again.
        this.WhenActivated(disposables =>
        {
            ViewModel.BrowsePrivateKey
                .RegisterHandler(async interaction =>
                {
                    TopLevel? topLevel = TopLevel.GetTopLevel(this);
                    // A control not attached to a top level has no storage provider, so an empty
                    // list stands in and the output becomes null.
                    IReadOnlyList<IStorageFile> files = topLevel is null
                        ? Array.Empty<IStorageFile>()
                        : await topLevel.StorageProvider.OpenFilePickerAsync(
                            new FilePickerOpenOptions { Title = "Select a private key" });

                    // Only the first picked file counts, and an empty selection returns null.
                    interaction.SetOutput(files.FirstOrDefault()?.Path.LocalPath);
                })
                .DisposeWith(disposables);
        });
    }
}
