/*
 * Declares three interactions that a view handles to confirm an action, prompt for text, or open a
 * URL. It also runs async work through the current main window's RunWithLoadingAsync, passing it a
 * message.
 */
using ReactiveUI.Binding;
using ReactiveUI.Primitives;
using SshTunnelManager.Shared.UI.Views;

namespace SshTunnelManager.Shared.UI.Dialogs;

public sealed class DialogService
{
    private readonly MainWindowAccessor _mainWindowAccessor;

    public DialogService(MainWindowAccessor mainWindowAccessor)
    {
        _mainWindowAccessor = mainWindowAccessor;
    }

    public Interaction<ConfirmationRequest, bool> Confirm { get; } = new();

    public Interaction<PromptRequest, string?> Prompt { get; } = new();

    public Interaction<Uri, RxVoid> OpenUrl { get; } = new();

    public Task<T> RunWithLoadingAsync<T>(string message, Func<Task<T>> work)
    {
        var owner = _mainWindowAccessor.Current;
        // With no current window, the work runs directly and the message is unused.
        if (owner is null) return work();
        return owner.RunWithLoadingAsync(message, work);
    }
}
