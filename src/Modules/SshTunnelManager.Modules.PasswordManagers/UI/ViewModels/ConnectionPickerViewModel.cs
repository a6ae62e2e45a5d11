/*
 * Modal selection over a fixed list of connection summaries. The view binds SelectedConnection,
 * and each command pushes a result to CloseRequested for the host to act on. Select pushes the
 * current selection, while Cancel pushes null, so a null result means the user cancelled.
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
/// Modal VM for selecting a configured password-manager connection.
/// </summary>
public sealed class ConnectionPickerViewModel : ViewModelBase
{
    public ConnectionPickerViewModel(IReadOnlyList<PasswordManagerConnectionSummary> connections)
    {
        Connections = connections;

        // The second argument is the canExecute observable. SelectedConnection starts null, so the
        // command starts disabled and turns on once something is chosen.
        SelectCommand = ReactiveCommand.Create(() =>
        {
            _closeRequested.OnNext(SelectedConnection);
        }, this.WhenAnyValue(x => x.SelectedConnection, (PasswordManagerConnectionSummary? c) => c is not null));

        CancelCommand = ReactiveCommand.Create(() =>
        {
            _closeRequested.OnNext(null);
        });
    }

    public IReadOnlyList<PasswordManagerConnectionSummary> Connections { get; }

    public PasswordManagerConnectionSummary? SelectedConnection
    {
        get => field;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> SelectCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }

    /// <summary>
    /// Exposed as a plain IObservable so only this VM can push results. A Subject does not replay,
    /// so hosts must subscribe before either command runs.
    /// </summary>
    public IObservable<PasswordManagerConnectionSummary?> CloseRequested => _closeRequested;

    private readonly Subject<PasswordManagerConnectionSummary?> _closeRequested = new();
}
