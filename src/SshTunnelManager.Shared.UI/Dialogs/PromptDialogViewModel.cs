/*
 * Backs a text-prompt dialog built from a PromptRequest and tracks the typed Value. Confirm pushes
 * Value through CloseRequested and cancel pushes null, so a subscriber can tell a cancelled prompt
 * from an empty answer.
 */
using System.Reactive.Subjects;
using ReactiveUI;
using ReactiveUI.Primitives;

namespace SshTunnelManager.Shared.UI.Dialogs;

public sealed class PromptDialogViewModel : ViewModelBase
{
    private readonly Subject<string?> _closeRequested = new();
    private string _value = string.Empty;

    public PromptDialogViewModel(PromptRequest request)
    {
        Title = request.Title;
        Message = request.Message;
        IsPassword = request.IsPassword;
        ConfirmCommand = ReactiveCommand.Create(() => _closeRequested.OnNext(Value));
        CancelCommand = ReactiveCommand.Create(() => _closeRequested.OnNext(null));
    }

    public IObservable<string?> CloseRequested => _closeRequested;

    public string Title { get; }

    public string Message { get; }

    private bool IsPassword { get; }

    /// <summary>
    /// '\0' sets no masking character, so the input shows as plain text unless the request asks for
    /// a password.
    /// </summary>
    public char PasswordChar => IsPassword ? '•' : '\0';

    public string Value
    {
        get => _value;
        set => this.RaiseAndSetIfChanged(ref _value, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> ConfirmCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }
}
