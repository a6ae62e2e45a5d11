/*
 * Runs password-manager work in a retry loop that turns credential-required and wrong-credential
 * exceptions into a master password prompt. It hands the entered password to the catalog and then
 * runs the same work again. Any other failure except cancellation is shown in a confirmation
 * dialog and yields null. The non-generic overload wraps its work to return a boxed true, so that
 * null can stand for failure in both overloads.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI.Primitives;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Shared.UI;
using SshTunnelManager.Shared.UI.Dialogs;

namespace SshTunnelManager.Modules.PasswordManagers.UI;

/// <summary>
/// Avalonia-backed coordinator: runs work with progress UI, translates
/// <see cref="MasterCredentialRequiredException"/> / <see cref="InvalidMasterCredentialException"/>
/// into password prompts, and reports other errors in a dialog.
/// </summary>
public sealed class PasswordManagerUnlocker(
    IPasswordManagerCatalog catalog,
    DialogService dialogService) : IPasswordManagerUnlocker
{
    readonly IPasswordManagerCatalog _catalog = catalog;
    readonly DialogService _dialogService = dialogService;

    public async Task<bool> TryRunAsync(
        Func<CancellationToken, Task> work,
        UnlockOptions options,
        CancellationToken cancellationToken = default)
    {
        // The wrapped work returns a boxed true, so a non-null result means success, and null
        // means a declined prompt or a reported error.
        var result = await TryRunAsync<object>(
            async ct => { await work(ct); return true; },
            options,
            cancellationToken);

        return result is not null;
    }

    public async Task<T?> TryRunAsync<T>(
        Func<CancellationToken, Task<T>> work,
        UnlockOptions options,
        CancellationToken cancellationToken = default)
        where T : class
    {
        // Only the first attempt honours the option. Every retry after a prompt shows the loading
        // dialog, because the flag is set to true at the end of the loop.
        var showLoading = options.ShowLoadingOnFirstAttempt;

        // The loop leaves only by returning a result or null, or when an exception escapes.
        // Cancellation escapes because the general catch excludes OperationCanceledException.
        while (true)
        {
            try
            {
                return showLoading
                    ? await _dialogService.RunWithLoadingAsync(options.LoadingMessage, () => work(cancellationToken))
                    : await work(cancellationToken);
            }
            catch (MasterCredentialRequiredException ex)
            {
                if (!await PromptAndProvideCredentialAsync(ex.ProviderName, ex.ContextKey, options, wasIncorrect: false, cancellationToken))
                {
                    return null;
                }
            }
            catch (InvalidMasterCredentialException ex)
            {
                // Passing wasIncorrect as true makes the prompt say that the previous password was
                // wrong.
                if (!await PromptAndProvideCredentialAsync(ex.ProviderName, ex.ContextKey, options, wasIncorrect: true, cancellationToken))
                {
                    return null;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The exception message is shown as the dialog text. Null is returned only after
                // the dialog is answered.
                await _dialogService.Confirm.Handle(
                    new ConfirmationRequest(options.ErrorTitle, ex.Message, IsDestructive: false))
                    .ToTask(cancellationToken);

                return null;
            }

            // This line is reached only after a credential was passed to the catalog, so the work
            // is retried with it in place.
            showLoading = true;
        }
    }

    async Task<bool> PromptAndProvideCredentialAsync(
        ProviderName providerName,
        string contextKey,
        UnlockOptions options,
        bool wasIncorrect,
        CancellationToken cancellationToken)
    {
        // If DisplayName is null, the context key names the subject. For example, a key "vault-a"
        // gives "Enter the master password for vault-a:".
        var subject = options.DisplayName ?? contextKey;
        var message = wasIncorrect
            ? $"Incorrect password. Enter the master password for {subject}:"
            : $"Enter the master password for {subject}:";

        var password = await _dialogService.Prompt
            .Handle(new PromptRequest($"Unlock {providerName}", message, IsPassword: true))
            .ToTask(cancellationToken);

        // A null or empty answer ends the retry loop with null, and nothing is passed to the
        // catalog.
        if (string.IsNullOrEmpty(password))
        {
            return false;
        }

        _catalog.ProvideCredential(providerName, contextKey, password);
        return true;
    }
}
