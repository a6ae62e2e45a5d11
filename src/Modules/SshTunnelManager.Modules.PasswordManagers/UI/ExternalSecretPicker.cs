/*
 * Lets the user choose a secret from a password manager through two modal dialogs, first a
 * connection and then an entry from it, and turns the choice into a reference built by the
 * catalog. Listing entries goes through the unlocker, which may ask for a master password before
 * the list loads. Each early exit returns null rather than throwing: no main window, no
 * connections, a closed dialog, a failed unlock or no chosen entry.
 */
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;
using SshTunnelManager.Modules.PasswordManagers.UI.Views;
using SshTunnelManager.Shared.UI;

namespace SshTunnelManager.Modules.PasswordManagers.UI;

/// <summary>
/// Avalonia-backed picker that talks to <see cref="IPasswordManagerCatalog"/> and shows the
/// connection/entry dialogs, owned by the window from <see cref="MainWindowAccessor"/>.
/// </summary>
public sealed class ExternalSecretPicker(
    IPasswordManagerCatalog catalog,
    MainWindowAccessor mainWindowAccessor,
    IPasswordManagerUnlocker passwordManagerUnlocker) : IExternalSecretPicker
{
    readonly IPasswordManagerCatalog _catalog = catalog;
    readonly MainWindowAccessor _mainWindowAccessor = mainWindowAccessor;
    readonly IPasswordManagerUnlocker _passwordManagerUnlocker = passwordManagerUnlocker;

    public async Task<ExternalSecretRef?> PickAsync(CancellationToken cancellationToken = default)
    {
        // The dialogs need an owner window, so without a current main window picking is abandoned.
        var owner = _mainWindowAccessor.Current;
        if (owner is null)
        {
            return null;
        }

        var connections = await _catalog.GetConnectionsAsync(cancellationToken);
        if (connections.Count == 0)
        {
            return null;
        }

        var connViewModel = new ConnectionPickerViewModel(connections);
        var connDialog = new ConnectionPickerWindow(connViewModel);
        // A null result means the dialog was closed without choosing a connection.
        var chosenConnection = await connDialog.ShowDialog<PasswordManagerConnectionSummary?>(owner);
        if (chosenConnection is null)
        {
            return null;
        }

        // The unlocker returns null when the password prompt is declined or an error was already
        // shown in its own dialog, so nothing more is reported here.
        var entries = await _passwordManagerUnlocker.TryRunAsync(
            ct => _catalog.ListEntriesAsync(chosenConnection.Id, ct),
            new UnlockOptions(
                DisplayName: chosenConnection.DisplayName,
                LoadingMessage: "Unlocking...",
                ShowLoadingOnFirstAttempt: true,
                ErrorTitle: $"{chosenConnection.ProviderName} error"),
            cancellationToken);

        if (entries is null)
        {
            return null;
        }

        var entryViewModel = new PasswordManagerEntryPickerViewModel(entries);
        var entryDialog = new PasswordManagerEntryPickerWindow(entryViewModel);
        var chosenEntry = await entryDialog.ShowDialog<PasswordManagerEntry?>(owner);

        // The catalog needs both the connection Id and the entry to build the reference.
        return chosenEntry is null
            ? null
            : await _catalog.BuildSecretRefAsync(chosenConnection.Id, chosenEntry, cancellationToken);
    }
}
