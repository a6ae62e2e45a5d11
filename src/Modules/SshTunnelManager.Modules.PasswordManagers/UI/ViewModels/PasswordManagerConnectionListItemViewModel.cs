using System;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Primitives;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Shared.UI;

namespace SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;

/// <summary>
/// Lightweight item VM used by the password-managers list. Edit and delete are delegated
/// to the parent VM through <paramref name="onEdit"/> and <paramref name="onDelete"/>.
/// </summary>
public sealed class PasswordManagerConnectionListItemViewModel : ViewModelBase
{
    public PasswordManagerConnectionListItemViewModel(
        Guid id,
        string displayName,
        ProviderName providerName,
        Func<Guid, Task> onEdit,
        Func<Guid, string, Task> onDelete)
    {
        Id = id;
        DisplayName = displayName;
        ProviderName = providerName;

        // The callbacks get only this item's Id, and for delete also DisplayName. The item never
        // edits or deletes anything itself.
        EditCommand = ReactiveCommand.CreateFromTask(() => onEdit(Id));
        // While a callback's task is pending, ReactiveCommand blocks the same command from running
        // again.
        DeleteCommand = ReactiveCommand.CreateFromTask(() => onDelete(Id, DisplayName));
    }

    public Guid Id { get; }

    public string DisplayName { get; }

    public ProviderName ProviderName { get; }

    public ReactiveCommand<RxVoid, RxVoid> EditCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> DeleteCommand { get; }
}
