/*
 * Exercises the password-manager module through its catalog, interactors, unlocker and view
 * models, on a provider built with the licensing and password-manager modules. Each test first
 * stores a connection through PasswordManagerConnectionsInteractor and then drives the catalog.
 * Listing entries needs a master credential, which ProvideCredential supplies for a provider and
 * context key. After that, an entry becomes a secret reference that resolves to its password.
 * KeePass tests read .kdbx files, and Bitwarden tests run a CLI stub given the vault file through
 * BW_STUB_VAULT.
 */
using System.Reactive.Threading.Tasks;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using SshTunnelManager.Modules.Licensing;
using SshTunnelManager.Modules.PasswordManagers;
using SshTunnelManager.Modules.PasswordManagers.Application.Configs;
using SshTunnelManager.Modules.PasswordManagers.Application.Interactors;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;
using SshTunnelManager.Shared.UI.Dialogs;

namespace SshTunnelManager.Tests;

public sealed class PasswordManagersTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own provider, and Dispose
    /// releases it.
    /// </summary>
    private readonly ServiceProvider _services = TestHost.Build(TestHost.Configuration(), new LicensingModule(), new PasswordManagersModule());

    /// <summary>
    /// The environment variable is process-wide and is set before any Bitwarden call.
    /// </summary>
    public PasswordManagersTests() => Environment.SetEnvironmentVariable("BW_STUB_VAULT", TestHost.DataFile("bw-vault.json"));

    public void Dispose() => _services.Dispose();

    private IPasswordManagerCatalog Catalog => _services.GetRequiredService<IPasswordManagerCatalog>();

    private async Task<Guid> AddConnectionAsync(ProviderName providerName, object config)
    {
        var interactor = _services.GetRequiredService<PasswordManagerConnectionsInteractor>();
        // A null id saves a new connection named Vault. Single below assumes the test has stored
        // no other connection.
        await interactor.SaveAsync(null, providerName, "Vault", JsonSerializer.Serialize(config));
        return (await interactor.GetAllAsync()).Single().Id;
    }

    [Theory]
    [InlineData("keepass-argon2id-chacha20.kdbx")]
    [InlineData("keepass-aeskdf-aes.kdbx")]
    [InlineData("keepassxc-kdbx31.kdbx")]
    public async Task KeePassEntriesNeedTheMasterPasswordAndResolveToTheirPassword(string file)
    {
        var path = TestHost.DataFile(file);
        var id = await AddConnectionAsync(ProviderName.KeePass, new KeePassConnectionConfig(path));

        // With no credential given yet, listing throws. The exception carries the provider and the
        // file path, which is the context key the credential must be given under.
        var required = await Assert.ThrowsAsync<MasterCredentialRequiredException>(() => Catalog.ListEntriesAsync(id, CancellationToken.None));
        Assert.Equal((ProviderName.KeePass, path), (required.ProviderName, required.ContextKey));
        Catalog.ProvideCredential(ProviderName.KeePass, path, "wrong");
        // A wrong password fails once, and the next call asks for a credential again, so the wrong
        // one is not kept.
        await Assert.ThrowsAsync<InvalidMasterCredentialException>(() => Catalog.ListEntriesAsync(id, CancellationToken.None));
        await Assert.ThrowsAsync<MasterCredentialRequiredException>(() => Catalog.ListEntriesAsync(id, CancellationToken.None));

        Catalog.ProvideCredential(ProviderName.KeePass, path, "master-pass");
        var entries = await Catalog.ListEntriesAsync(id, CancellationToken.None);
        // Order sorts the labels so the assertion does not depend on the order of entries in the
        // file.
        Assert.Equal(["Database server (dbadmin)", "Web server (webuser)"], entries.Select(e => e.DisplayLabel).Order());

        var reference = await Catalog.BuildSecretRefAsync(id, entries.Single(e => e.DisplayLabel.StartsWith("Web")), CancellationToken.None);
        // The reference label joins the connection's display name and the entry's label with a
        // middle dot.
        Assert.Equal("Vault · Web server (webuser)", reference.DisplayLabel);
        Assert.Equal("web-secret-2", await Catalog.ResolveSecretAsync(reference, CancellationToken.None));
    }

    /// <summary>
    /// The first case hands a JSON file to the KeePass reader. The second copies a real KDBX 3.1
    /// database and overwrites its version field so the reader rejects it.
    /// </summary>
    [Theory]
    [InlineData("bw-vault.json", null, "The file is not a KeePass database (.kdbx).")]
    [InlineData("keepassxc-kdbx31.kdbx", 0x00030000u, "This KeePass database uses format version 3.0; only KDBX 3.1 and 4 are supported.")]
    public async Task OtherFormatsGiveAClearMessage(string file, uint? version, string message)
    {
        // The file is copied under TestHost.Home and patched there, so the data file itself is
        // left unchanged.
        var path = Path.Combine(TestHost.Home, file);
        var bytes = File.ReadAllBytes(TestHost.DataFile(file));
        if (version is { } other)
        {
            // BitConverter writes the uint in the machine's byte order, starting at offset 8.
            BitConverter.TryWriteBytes(bytes.AsSpan(8), other); // the file's format version, after the two signatures
        }

        File.WriteAllBytes(path, bytes);
        var id = await AddConnectionAsync(ProviderName.KeePass, new KeePassConnectionConfig(path));
        // A credential is given up front so the error comes from reading the file, not from a
        // missing password.
        Catalog.ProvideCredential(ProviderName.KeePass, path, "master-pass");

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Catalog.ListEntriesAsync(id, CancellationToken.None));
        // StartsWith allows the message to carry more text after the expected sentence.
        Assert.StartsWith(message, error.Message);
    }

    [Fact]
    public async Task BitwardenEntriesComeFromTheCliWithASession()
    {
        var cli = TestHost.Stub("bw");
        // The CLI path doubles as the context key under which the Bitwarden credential is given.
        var id = await AddConnectionAsync(ProviderName.Bitwarden, new BitwardenConnectionConfig(cli));

        await Assert.ThrowsAsync<MasterCredentialRequiredException>(() => Catalog.ListEntriesAsync(id, CancellationToken.None));
        Catalog.ProvideCredential(ProviderName.Bitwarden, cli, "wrong");
        await Assert.ThrowsAsync<InvalidMasterCredentialException>(() => Catalog.ListEntriesAsync(id, CancellationToken.None));

        Catalog.ProvideCredential(ProviderName.Bitwarden, cli, "bw-master");
        var entries = await Catalog.ListEntriesAsync(id, CancellationToken.None);
        Assert.Equal(["Database (db)", "Jump host (jump)"], entries.Select(e => e.DisplayLabel).Order());

        var reference = await Catalog.BuildSecretRefAsync(id, entries.Single(e => e.DisplayLabel.StartsWith("Database")), CancellationToken.None);
        Assert.Equal("bw-secret-2", await Catalog.ResolveSecretAsync(reference, CancellationToken.None));
    }

    [Fact]
    public async Task CancellingABitwardenCallEndsTheCli()
    {
        var cli = Path.Combine(TestHost.Home, "slow-bw");
        var pidFile = cli + ".pid";
        // The script records its own pid and then execs sleep, so the recorded pid belongs to the
        // sleeping process that cancellation must end.
        File.WriteAllText(cli, $"#!/bin/sh\necho $$ > {pidFile}\nexec sleep 60\n");
        File.SetUnixFileMode(cli, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var id = await AddConnectionAsync(ProviderName.Bitwarden, new BitwardenConnectionConfig(cli));
        Catalog.ProvideCredential(ProviderName.Bitwarden, cli, "bw-master");
        using var cancellation = new CancellationTokenSource();
        var listing = Catalog.ListEntriesAsync(id, cancellation.Token);
        // The test waits for the trailing newline so the pid is read only after echo has written
        // it in full.
        await TestHost.WaitUntilAsync(() => Task.FromResult(File.Exists(pidFile) && File.ReadAllText(pidFile).EndsWith('\n')));

        cancellation.Cancel();

        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => listing);
        // The process is gone once its /proc directory disappears, a check that works on Linux.
        await TestHost.WaitUntilAsync(() => Task.FromResult(!Directory.Exists("/proc/" + File.ReadAllText(pidFile).Trim())));
    }

    [Fact]
    public async Task UnlockerPromptsAgainAfterAWrongPasswordAndEndsWithTheEntries()
    {
        var path = TestHost.DataFile("keepass-argon2id-chacha20.kdbx");
        var id = await AddConnectionAsync(ProviderName.KeePass, new KeePassConnectionConfig(path));
        // The first prompt gets a wrong password and the second the right one. A third prompt
        // would make Dequeue throw.
        var answers = new Queue<string>(["wrong", "master-pass"]);
        var prompts = new List<string>();
        _services.GetRequiredService<DialogService>().Prompt.RegisterHandler(interaction =>
        {
            prompts.Add(interaction.Input.Message);
            interaction.SetOutput(answers.Dequeue());
        });

        // The unlocker is expected to run the listing, prompt on the credential exceptions and
        // retry. That is why the second prompt carries the failure message.
        var entries = await _services.GetRequiredService<IPasswordManagerUnlocker>().TryRunAsync(
            ct => Catalog.ListEntriesAsync(id, ct), new UnlockOptions("Vault"), CancellationToken.None);

        Assert.Equal(2, entries!.Count);
        Assert.Equal(["Enter the master password for Vault:", "Incorrect password. Enter the master password for Vault:"], prompts);
    }

    [Fact]
    public async Task EditPageSavesAKeePassConfigurationAndThenShowsTheFreeLimit()
    {
        var router = _services.GetRequiredService<IScreen>().Router;
        var list = _services.GetRequiredService<PasswordManagersViewModel>();
        await router.Navigate.Execute(list).ToTask();
        // Adding a connection navigates the router to a new edit view model, which is read back
        // from the router.
        await list.AddConnectionCommand.Execute().ToTask();
        var editor = Assert.IsType<PasswordManagerConnectionEditViewModel>(router.GetCurrentViewModel());
        // The editor is activated only for the using block and is deactivated when the block ends.
        using (editor.Activator.Activate())
        {
            editor.DisplayName = "Team vault";
            Assert.IsType<KeePassConfigEditorViewModel>(editor.CurrentEditor).KdbxFilePath = "/data/team.kdbx";
            await editor.SaveCommand.Execute().ToTask();
        }

        var saved = Assert.Single(await _services.GetRequiredService<PasswordManagerConnectionsInteractor>().GetAllAsync());
        Assert.Equal(("Team vault", ProviderName.KeePass), (saved.DisplayName, saved.ProviderName));
        Assert.Equal("/data/team.kdbx", JsonSerializer.Deserialize<KeePassConnectionConfig>(saved.ConfigJson)!.KdbxFilePath);
        // After a successful save the router is back on the list.
        Assert.Same(list, router.GetCurrentViewModel());

        // The second editor is constructed directly, with null as its second argument, instead of
        // through the list's command.
        var second = new PasswordManagerConnectionEditViewModel(router.GetCurrentViewModel()!.HostScreen, null,
            _services.GetRequiredService<PasswordManagerConnectionsInteractor>(),
            _services.GetRequiredService<Modules.PasswordManagers.Application.Providers.ExternalSecretProviderRegistry>(),
            _services.GetRequiredService<Modules.PasswordManagers.UI.ConfigEditors.ProviderConfigEditorFactory>());
        await router.Navigate.Execute(second).ToTask();
        using (second.Activator.Activate())
        {
            // SaveError is set asynchronously after activation, so the test polls for it rather
            // than reading it at once.
            await TestHost.WaitUntilAsync(() => Task.FromResult(second.SaveError is not null));
            Assert.Equal("The free version allows up to 1 password manager configuration. Activate a license to add more.", second.SaveError);
            second.DisplayName = "Second";
            ((KeePassConfigEditorViewModel)second.CurrentEditor!).KdbxFilePath = "/data/second.kdbx";
            await second.SaveCommand.Execute().ToTask();
        }

        // Saving past the free limit stores nothing and leaves the editor current.
        Assert.Single(await _services.GetRequiredService<PasswordManagerConnectionsInteractor>().GetAllAsync());
        Assert.Same(second, router.GetCurrentViewModel());
    }
}
