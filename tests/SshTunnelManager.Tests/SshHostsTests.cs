/*
 * Drives the SSH hosts module through its list and editor view models and SshHostsInteractor, on a
 * provider that also loads licensing and password managers. The helpers open the list through a
 * router reset and load it, or open the editor from the add button or an item's Edit command. They
 * can also save drafts directly through the interactor. The tests check where secrets are stored,
 * that routes reject cycles and resolve outermost first, that a host in use is kept, and the
 * free-version limit.
 */
using System.Collections.Specialized;
using System.Reactive.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using SshTunnelManager.Modules.Licensing;
using SshTunnelManager.Modules.PasswordManagers;
using SshTunnelManager.Modules.SshHosts;
using SshTunnelManager.Modules.SshHosts.Application.DTO;
using SshTunnelManager.Modules.SshHosts.Application.Interactors;
using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Modules.SshHosts.Domain.Entities;
using SshTunnelManager.Modules.SshHosts.UI.ViewModels;
using SshTunnelManager.Shared.Persistence;
using SshTunnelManager.Shared.Security;
using SshTunnelManager.Shared.UI.Dialogs;

namespace SshTunnelManager.Tests;

public sealed class SshHostsTests : IDisposable
{
    private readonly ServiceProvider _services =
        TestHost.Build(TestHost.Configuration(), new LicensingModule(), new PasswordManagersModule(), new SshHostsModule());

    public void Dispose() => _services.Dispose();

    private SshHostsInteractor Interactor => _services.GetRequiredService<SshHostsInteractor>();

    private async Task<SshHostsViewModel> OpenListAsync()
    {
        var list = _services.GetRequiredService<SshHostsViewModel>();
        // NavigateAndReset clears the navigation stack, so each call starts from a freshly loaded
        // list.
        await _services.GetRequiredService<IScreen>().Router.NavigateAndReset.Execute(list).ToTask();
        await list.LoadSshHostsCommand.Execute().ToTask();
        return list;
    }

    /// <summary>Opens the editor as the list's button or a card's Edit does, and waits until it has loaded.</summary>
    private async Task<SshHostEditViewModel> OpenEditorAsync(SshHostListItemViewModel? item = null)
    {
        var list = await OpenListAsync();
        await (item?.EditCommand ?? list.AddSshHostCommand).Execute().ToTask();
        var editor = Assert.IsType<SshHostEditViewModel>(_services.GetRequiredService<IScreen>().Router.GetCurrentViewModel());
        var loaded = false;
        // A Reset on ProxyJumpOptions signals that the editor has filled its options. The handler
        // is attached before Activate so the event cannot be missed.
        editor.ProxyJumpOptions.CollectionChanged += (_, e) => loaded |= e.Action == NotifyCollectionChangedAction.Reset;
        editor.Activator.Activate();
        // For an existing host, the test also waits until its name has been loaded into the
        // editor.
        await TestHost.WaitUntilAsync(() => Task.FromResult(loaded && (item is null || editor.Name == item.Name)));
        // The short pause leaves time for the rest of the load to finish before the test edits
        // fields.
        await Task.Delay(100);
        return editor;
    }

    /// <summary>
    /// Builds a password-auth draft with a null id, which makes a new host. It uses port 22, host
    /// name name.example and an optional via host.
    /// </summary>
    private Task<SshHost> SaveAsync(string name, SshHostId? via = null, string password = "pw") => Interactor.SaveAsync(
        new SshHostDraft(null, name, name + ".example", 22, "admin", SshHostAuthMethod.Password, "", "", password, null, via));

    [Fact]
    public async Task EditorSavesPasswordAndKeyHostsWithTheirSecretsInTheSecretStore()
    {
        var editor = await OpenEditorAsync();
        (editor.Name, editor.Host, editor.User, editor.AuthMethod, editor.PlainPassword) =
            ("Bastion", "bastion.example", "admin", SshHostAuthMethod.Password, "pass-1234");
        await editor.SaveCommand.Execute().ToTask();

        editor = await OpenEditorAsync();
        (editor.Name, editor.Host, editor.Port, editor.User, editor.PrivateKeyPath, editor.PlainPrivateKeyPassphrase) =
            ("Db", "db.example", 2222, "dba", "/keys/id_ed25519", "phrase-5678");
        await editor.SaveCommand.Execute().ToTask();

        var list = await OpenListAsync();
        Assert.Equal(["Bastion admin@bastion.example:22 Direct Password", "Db dba@db.example:2222 Direct PrivateKey"],
            list.SshHosts.Select(h => $"{h.Name} {h.EndpointDisplay} {h.RouteDisplay} {h.AuthDisplay}"));
        var file = await File.ReadAllTextAsync(AppPaths.SshHostsFilePath);
        // Neither secret may appear in the hosts file.
        Assert.DoesNotContain("pass-1234", file);
        Assert.DoesNotContain("phrase-5678", file);
        var hosts = await Interactor.GetAllAsync(CancellationToken.None);
        // A password is stored under the key ssh-host: followed by the host id.
        Assert.Equal("pass-1234", await _services.GetRequiredService<ISecretStore>().GetAsync($"ssh-host:{hosts[0].Id}", CancellationToken.None));
        Assert.Equal("/keys/id_ed25519", hosts[1].PrivateKeyPath);
        // For a key-auth host, GetSecretAsync returns the key passphrase.
        Assert.Equal("phrase-5678", await Interactor.GetSecretAsync(hosts[1].Id));

        editor = await OpenEditorAsync(list.SshHosts[1]);
        Assert.Equal(("/keys/id_ed25519", "phrase-5678"), (editor.PrivateKeyPath, editor.PlainPrivateKeyPassphrase));
    }

    [Fact]
    public async Task ConnectViaOffersNoCycleAndTheRouteResolvesOutermostFirst()
    {
        var bastion = await SaveAsync("bastion", password: "pw-bastion");
        var inner = await SaveAsync("inner", bastion.Id, "pw-inner");

        var editor = await OpenEditorAsync((await OpenListAsync()).SshHosts.Single(h => h.Name == "bastion"));
        // inner already goes through bastion, so bastion may only be offered Direct.
        Assert.Equal([SshHostOption.Direct], editor.ProxyJumpOptions);
        // Saving bastion via inner would close the loop bastion → inner → bastion, so the
        // interactor refuses it even though the editor never offers it.
        var cycle = new SshHostDraft(bastion.Id, "bastion", "bastion.example", 22, "admin", SshHostAuthMethod.Password, "", "", "pw", null, inner.Id);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Interactor.SaveAsync(cycle));
        Assert.Equal("An SSH host cannot be reached through itself.", error.Message);

        var route = await Interactor.ResolveRouteAsync(inner.Id, CancellationToken.None);
        // Hops come outermost first, the bastion and then the target, each with its own secret.
        Assert.Equal([("bastion", "pw-bastion"), ("inner", "pw-inner")], route.Select(hop => (hop.Name, hop.Secret)));
        Assert.Equal("bastion → inner", (await Interactor.GetSummariesAsync(CancellationToken.None)).Single(s => s.Name == "inner").Route);
    }

    [Fact]
    public async Task HostInUseIsNotDeletedAndItsUsagesAreNamed()
    {
        var bastion = await SaveAsync("bastion");
        await SaveAsync("inner", bastion.Id);
        var messages = new List<string>();
        // Every confirmation is answered yes. For a host in use, the message names its users
        // instead of leading to a delete.
        _services.GetRequiredService<DialogService>().Confirm.RegisterHandler(interaction =>
        {
            messages.Add(interaction.Input.Message);
            interaction.SetOutput(true);
        });

        var list = await OpenListAsync();
        await list.SshHosts.Single(h => h.Name == "bastion").DeleteCommand.Execute().ToTask();
        Assert.Equal(["'bastion' is used by: SSH host 'inner'. Change them first."], messages);
        Assert.Equal(2, (await Interactor.GetAllAsync(CancellationToken.None)).Count);

        await list.SshHosts.Single(h => h.Name == "inner").DeleteCommand.Execute().ToTask();
        Assert.Equal(["bastion"], list.SshHosts.Select(h => h.Name));
    }

    [Fact]
    public async Task FreeVersionRefusesTheThirdHostAndAnEmptyNameIsRefused()
    {
        var editor = await OpenEditorAsync();
        // Saving the empty form fails validation on Name and stores nothing.
        await editor.SaveCommand.Execute().ToTask();
        Assert.Equal(["SSH host name is required."], editor.GetErrors(nameof(SshHostEditViewModel.Name)).Cast<string>());
        Assert.Empty(await Interactor.GetAllAsync(CancellationToken.None));

        await SaveAsync("one", password: ""); // no secret to store: its old one is deleted from the secrets folder
        await SaveAsync("two");
        const string limit = "The free version allows up to 2 SSH hosts. Activate a license to add more.";
        // Two hosts reach the limit, so a new editor shows the error as soon as it loads and
        // refuses to save.
        Assert.True((await OpenListAsync()).IsLimitReached);
        editor = await OpenEditorAsync();
        Assert.Equal(limit, editor.SaveError);
        (editor.Name, editor.Host, editor.User, editor.AuthMethod, editor.PlainPassword) =
            ("three", "three.example", "admin", SshHostAuthMethod.Password, "pw");
        await editor.SaveCommand.Execute().ToTask();
        Assert.Equal(limit, editor.SaveError);
        Assert.Equal(2, (await Interactor.GetAllAsync(CancellationToken.None)).Count);
    }
}
