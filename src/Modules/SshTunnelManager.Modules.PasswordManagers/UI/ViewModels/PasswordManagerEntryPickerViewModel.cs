/*
 * Modal picker over a fixed list of password-manager entries, with SelectedEntry bound by the
 * view. Select is enabled only while an entry is chosen and pushes it to CloseRequested. Cancel
 * pushes null instead, so the host treats null as cancellation.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using ReactiveUI;
using ReactiveUI.Primitives;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Shared.UI;

namespace SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;

/// <summary>
/// Modal VM for selecting an entry from a configured password manager.
/// </summary>
public sealed class PasswordManagerEntryPickerViewModel : ViewModelBase
{
    public PasswordManagerEntryPickerViewModel(IReadOnlyList<PasswordManagerEntry> entries)
    {
        Entries = entries;

        // The canExecute observable maps the selection to a not-null check, so the command is
        // disabled initially and whenever the selection is cleared.
        SelectCommand = ReactiveCommand.Create(() =>
        {
            _closeRequested.OnNext(SelectedEntry);
        }, this.WhenAnyValue(x => x.SelectedEntry, (PasswordManagerEntry? e) => e is not null));

        CancelCommand = ReactiveCommand.Create(() =>
        {
            _closeRequested.OnNext(null);
        });
    }

    public IReadOnlyList<PasswordManagerEntry> Entries { get; }

    public PasswordManagerEntry? SelectedEntry
    {
        get => field;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> SelectCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }

    /// <summary>
    /// Results are not replayed to late subscribers, so the host must subscribe before showing the
    /// modal.
    /// </summary>
    public IObservable<PasswordManagerEntry?> CloseRequested => _closeRequested;

    private readonly Subject<PasswordManagerEntry?> _closeRequested = new();
}
