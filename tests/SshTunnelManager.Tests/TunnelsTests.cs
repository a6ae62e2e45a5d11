/*
 * Integration tests that drive the tunnel interactor against the SSH server from the shared
 * fixture, with the licensing, password-manager, SSH-host and tunnel modules registered through
 * TestHost.Build. Each test saves hosts through the SSH hosts interactor and tunnels through the
 * tunnels interactor, starts them, and checks bytes, statuses and freed ports with plain TCP
 * sockets. Status changes pushed by the interactor are gathered in a list so a test can assert
 * their exact sequence. The tray test runs its body on the headless Avalonia UI thread, because
 * menu items are Avalonia objects.
 */
using System.Net;
using System.Net.Sockets;
using System.Reactive.Threading.Tasks;
using System.Text.Json;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using SshTunnelManager.Modules.Licensing;
using SshTunnelManager.Modules.PasswordManagers;
using SshTunnelManager.Modules.PasswordManagers.Application.Configs;
using SshTunnelManager.Modules.PasswordManagers.Infrastructure.Providers.KeePass;
using SshTunnelManager.Modules.SshHosts;
using SshTunnelManager.Modules.SshHosts.Application.DTO;
using SshTunnelManager.Modules.SshHosts.Application.Interactors;
using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Modules.SshHosts.Domain.Entities;
using SshTunnelManager.Modules.Tunnels;
using SshTunnelManager.Modules.Tunnels.Application.DTO;
using SshTunnelManager.Modules.Tunnels.Application.Interactors;
using SshTunnelManager.Modules.Tunnels.Domain.Entities;
using SshTunnelManager.Modules.Tunnels.Domain.Enums;
using SshTunnelManager.Modules.Tunnels.UI.Tray;
using SshTunnelManager.Modules.Tunnels.UI.ViewModels;
using SshTunnelManager.Shared.UI.Dialogs;

namespace SshTunnelManager.Tests;

/// <summary>
/// xUnit shares one SshServerFixture across every test in the class and builds a new instance per
/// test, so each test gets its own provider, interactor and status list, and Dispose releases that
/// provider.
/// </summary>
public sealed class TunnelsTests : IClassFixture<SshServerFixture>, IDisposable
{
    private readonly SshServerFixture _sshd;
    /// <summary>
    /// Kept in a field because Build registers this same instance as a singleton, and tests call
    /// OnStartedAsync and GetTrayContributor on it directly.
    /// </summary>
    private readonly TunnelsModule _module = new();
    private readonly ServiceProvider _services;
    private readonly TunnelsInteractor _tunnels;
    /// <summary>
    /// Starts empty for each test, so the wrong-password test can assert the complete sequence of
    /// statuses that test produced.
    /// </summary>
    private readonly List<TunnelStatusChanged> _statuses = [];

    public TunnelsTests(SshServerFixture sshd)
    {
        _sshd = sshd;
        // Build deletes and recreates the app data folder first, so hosts, tunnels and known hosts
        // from an earlier test are gone before this one saves anything.
        _services = TestHost.Build(TestHost.Configuration(), new LicensingModule(), new PasswordManagersModule(), new SshHostsModule(), _module);
        _tunnels = _services.GetRequiredService<TunnelsInteractor>();
        // The subscription is made before any tunnel is saved or started, so no status change from
        // the test body is missed.
        _tunnels.TunnelStatusChanges.Subscribe(_statuses.Add);
    }

    public void Dispose() => _services.Dispose();

    /// <summary>
    /// Every host points at the fixture's server on loopback as the fixture user. withKey switches
    /// to private-key auth with the fixture's key path, otherwise the key path is empty and the
    /// password is used; via names a jump host.
    /// </summary>
    private Task<SshHost> AddHostAsync(string name, string password = SshServerFixture.Password, SshHostId? via = null, bool withKey = false) =>
        _services.GetRequiredService<SshHostsInteractor>().SaveAsync(new SshHostDraft(
            null, name, "127.0.0.1", _sshd.Port, SshServerFixture.User,
            withKey ? SshHostAuthMethod.PrivateKey : SshHostAuthMethod.Password,
            withKey ? _sshd.PrivateKeyPath : "", "", password, null, via));

    /// <summary>
    /// The name is built from the type, e.g. TunnelType.Local gives "Local tunnel", which the tray
    /// test later expects inside "▶ Start Local tunnel". Both ends bind to 127.0.0.1.
    /// </summary>
    private Task<Tunnel> AddTunnelAsync(SshHostId host, TunnelType type, int localPort, int remotePort, bool favorite = false, bool autostart = false) =>
        _tunnels.SaveAsync(new TunnelDraft(null, $"{type} tunnel", "", host, type, "127.0.0.1", localPort, "127.0.0.1", remotePort, favorite, autostart), CancellationToken.None);

    [Fact]
    public async Task LocalTunnelCarriesBytesCountsTrafficAndStopFreesThePort()
    {
        var host = await AddHostAsync("server");
        var localPort = SshServerFixture.FreePort();
        var tunnel = await AddTunnelAsync(host.Id, TunnelType.Local, localPort, _sshd.EchoPort);

        await _tunnels.StartAsync(tunnel.Id);
        Assert.Equal(TunnelConnectionStatus.Connected, _tunnels.GetTunnelStatus(tunnel.Id).Status);
        Assert.Equal("hello through ssh", await SshServerFixture.EchoThroughAsync(localPort, "hello through ssh"));
        // "hello through ssh" is 17 ASCII characters, so 17 bytes go each way. The counters update
        // asynchronously, hence the wait rather than a direct assert.
        await TestHost.WaitUntilAsync(() => Task.FromResult(_tunnels.GetTunnelTraffic(tunnel.Id) == new TunnelTraffic(17, 17)));
        using (var halfClosed = new TcpClient())
        {
            // Once the client has its answer and closes its side, the echo reads the end of stream and closes too.
            await halfClosed.ConnectAsync(IPAddress.Loopback, localPort);
            var stream = halfClosed.GetStream();
            Assert.Equal("bye", await SshServerFixture.ExchangeAsync(stream, "bye"));
            halfClosed.Client.Shutdown(SocketShutdown.Send);
            // A read of 0 bytes means end of stream; the ten-second limit fails the test instead
            // of hanging if the close is not carried back through the tunnel.
            Assert.Equal(0, await stream.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        }

        await _tunnels.StopAsync(tunnel.Id);
        Assert.False(_tunnels.IsTunnelRunning(tunnel.Id));
        // Binding the same port succeeds only if the stopped tunnel released it; otherwise Start
        // throws and the test fails.
        var listener = new TcpListener(IPAddress.Loopback, localPort);
        listener.Start();
        listener.Stop();
    }

    [Fact]
    public async Task TwoOverlappingStartsLeaveTheTunnelConnected()
    {
        var host = await AddHostAsync("server");
        var tunnel = await AddTunnelAsync(host.Id, TunnelType.Local, SshServerFixture.FreePort(), _sshd.EchoPort);

        // Both starts run concurrently on the same id; the asserts require that the tunnel ends
        // Connected and that neither start reports an Error.
        await Task.WhenAll(_tunnels.StartAsync(tunnel.Id), _tunnels.StartAsync(tunnel.Id));

        Assert.Equal(TunnelConnectionStatus.Connected, _tunnels.GetTunnelStatus(tunnel.Id).Status);
        Assert.DoesNotContain(_statuses, s => s.Status == TunnelConnectionStatus.Error);
        await _tunnels.StopAsync(tunnel.Id);
    }

    [Fact]
    public async Task RemoteTunnelBringsTheServersPortBackToTheLocalSide()
    {
        var host = await AddHostAsync("server");
        var serverPort = SshServerFixture.FreePort();
        // For a remote tunnel the local port is the echo service and the remote port is opened on
        // the server; since the server is on loopback, connecting to serverPort here reaches the
        // echo through it.
        var tunnel = await AddTunnelAsync(host.Id, TunnelType.Remote, _sshd.EchoPort, serverPort);

        await _tunnels.StartAsync(tunnel.Id);

        Assert.Equal("remote echo", await SshServerFixture.EchoThroughAsync(serverPort, "remote echo"));
        await _tunnels.StopAsync(tunnel.Id);
    }

    [Fact]
    public async Task DynamicTunnelIsASocks5Proxy()
    {
        var host = await AddHostAsync("server");
        var localPort = SshServerFixture.FreePort();
        // A dynamic tunnel has no fixed target, so the remote port is 0.
        var tunnel = await AddTunnelAsync(host.Id, TunnelType.Dynamic, localPort, 0);
        await _tunnels.StartAsync(tunnel.Id);

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, localPort);
        var stream = client.GetStream();
        // SOCKS5 greeting: version 5, one method offered, method 0 (no authentication). The reply
        // 5, 0 selects that method.
        await stream.WriteAsync(new byte[] { 5, 1, 0 });
        var reply = new byte[2];
        await stream.ReadExactlyAsync(reply);
        Assert.Equal(new byte[] { 5, 0 }, reply);
        await stream.WriteAsync(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(_sshd.EchoPort >> 8), (byte)_sshd.EchoPort });
        // An IPv4 reply is 10 bytes (version, reply code, reserved, type, four address bytes, two
        // port bytes); reply code 0 means success.
        var connectReply = new byte[10];
        await stream.ReadExactlyAsync(connectReply);
        Assert.Equal(0, connectReply[1]);

        Assert.Equal("socks echo", await SshServerFixture.ExchangeAsync(stream, "socks echo"));
        await _tunnels.DeleteAsync(tunnel.Id); // a running tunnel is stopped before it is deleted
        var listener = new TcpListener(IPAddress.Loopback, localPort);
        listener.Start();
        listener.Stop();
    }

    [Fact]
    public async Task TunnelThroughAJumpHostReachesTheTarget()
    {
        var jump = await AddHostAsync("jump");
        // Both entries point at the same fixture server; the target uses the fixture key with an
        // empty password and is reached through the jump host.
        var target = await AddHostAsync("target", password: "", via: jump.Id, withKey: true);
        var localPort = SshServerFixture.FreePort();
        var tunnel = await AddTunnelAsync(target.Id, TunnelType.Local, localPort, _sshd.EchoPort);

        await _tunnels.StartAsync(tunnel.Id);

        // The status's error message is passed as the assertion message, so a failure shows why
        // the start did not run.
        Assert.True(_tunnels.IsTunnelRunning(tunnel.Id), _tunnels.GetTunnelStatus(tunnel.Id).ErrorMessage);
        Assert.Equal("via jump", await SshServerFixture.EchoThroughAsync(localPort, "via jump"));
        await _tunnels.StopAsync(tunnel.Id);
    }

    [Fact]
    public async Task WrongPasswordEndsInErrorAndTheTunnelIsNotRunning()
    {
        var host = await AddHostAsync("server", password: "not-the-password");
        var tunnel = await AddTunnelAsync(host.Id, TunnelType.Local, SshServerFixture.FreePort(), _sshd.EchoPort);

        await _tunnels.StartAsync(tunnel.Id);

        var status = _tunnels.GetTunnelStatus(tunnel.Id);
        Assert.Equal(TunnelConnectionStatus.Error, status.Status);
        Assert.Equal("Permission denied (password).", status.ErrorMessage);
        Assert.False(_tunnels.IsTunnelRunning(tunnel.Id));
        // Exactly two statuses: no Connected between them and no further attempt after the error.
        Assert.Equal([TunnelConnectionStatus.Connecting, TunnelConnectionStatus.Error], _statuses.Select(s => s.Status));
    }

    [Fact]
    public async Task AServerShowingAnotherHostKeyThanTheRecordedOneIsRefused()
    {
        var host = await AddHostAsync("server");
        // Another server's key (the fixture's user key) recorded for the host and port.
        var otherKey = File.ReadAllText(_sshd.PrivateKeyPath + ".pub").Split(' ');
        // Known-hosts line in the form "[host]:port type key"; the .pub file splits into type, key
        // and comment, and only the first two are written.
        File.WriteAllText(Shared.Persistence.AppPaths.KnownHostsFilePath, $"[127.0.0.1]:{_sshd.Port} {otherKey[0]} {otherKey[1]}\n");
        var tunnel = await AddTunnelAsync(host.Id, TunnelType.Local, SshServerFixture.FreePort(), _sshd.EchoPort);

        await _tunnels.StartAsync(tunnel.Id);

        var status = _tunnels.GetTunnelStatus(tunnel.Id);
        Assert.Equal(TunnelConnectionStatus.Error, status.Status);
        Assert.Equal($"The host key of [127.0.0.1]:{_sshd.Port} is not the one recorded in {Shared.Persistence.AppPaths.KnownHostsFilePath}.", status.ErrorMessage);
        Assert.False(_tunnels.IsTunnelRunning(tunnel.Id));
    }

    [Fact]
    public async Task EditFormSavesATunnelAndRefusesTheSixth()
    {
        var host = await AddHostAsync("server");
        var router = _services.GetRequiredService<IScreen>().Router;
        var list = _services.GetRequiredService<TunnelsViewModel>();
        // The list must be the current view so that AddTunnelCommand navigates to an editor on the
        // same router.
        await router.Navigate.Execute(list).ToTask();
        // Five saves succeed and return to the list; the sixth is refused by the free-version
        // limit, as no license is activated in this profile.
        for (var i = 0; i < 6; i++)
        {
            await list.AddTunnelCommand.Execute().ToTask();
            var editor = Assert.IsType<TunnelEditViewModel>(router.GetCurrentViewModel());
            // Activating the editor starts loading its SSH host options, which the wait below
            // depends on.
            editor.Activator.Activate();
            await TestHost.WaitUntilAsync(() => Task.FromResult(editor.AreSshHostsLoaded));
            await Task.Delay(100);
            (editor.Name, editor.Group, editor.SelectedSshHost, editor.LocalPort, editor.RemoteHost, editor.RemotePort) =
                ($"db {i}", "Prod", editor.SshHostOptions.Single(), 15432 + i, "db.internal", 5432);
            await editor.SaveCommand.Execute().ToTask();
            if (i < 5)
            {
                Assert.Same(list, router.GetCurrentViewModel());
                // The editor loads groups when it opens, before its own save, so the first sees
                // none and later ones see "Prod" from the earlier saves.
                Assert.Equal(i == 0 ? [] : ["Prod"], editor.AvailableGroups);
                continue;
            }

            Assert.Equal("The free version allows up to 5 tunnels. Activate a license to add more.", editor.SaveError);
        }

        var saved = await _tunnels.GetAllAsync(CancellationToken.None);
        Assert.Equal(5, saved.Count);
        // The tunnel saved first comes first; its type is Local although the editor never set one.
        Assert.Equal(("db 0", "Prod", host.Id, TunnelType.Local, 15432, "db.internal"),
            (saved[0].Name, saved[0].Group, saved[0].SshHostId, saved[0].Type, saved[0].Binding.LocalPort, saved[0].Binding.RemoteHost));
        await list.LoadTunnelsCommand.Execute().ToTask();
        // All five tunnels share "Prod", so there is a single group. The row shows the type, the
        // local binding and the remote target, and the host as "name (user@host:port)".
        var row = list.Groups.Single().Tunnels[0];
        Assert.Equal(("Prod", "local 127.0.0.1:15432 → db.internal:5432", "server (stmtunnel@127.0.0.1:" + _sshd.Port + ")"),
            (list.Groups[0].DisplayName, row.Scheme, row.Host));
    }

    [Fact]
    public async Task AutostartTunnelRunsAfterTheModulesStartUpStep()
    {
        var host = await AddHostAsync("server");
        var autostarted = await AddTunnelAsync(host.Id, TunnelType.Local, SshServerFixture.FreePort(), _sshd.EchoPort, autostart: true);
        var other = await AddTunnelAsync(host.Id, TunnelType.Local, SshServerFixture.FreePort(), _sshd.EchoPort);

        // Only the tunnel flagged autostart is running afterwards, and it is already running when
        // this call returns.
        await _module.OnStartedAsync(_services);

        Assert.True(_tunnels.IsTunnelRunning(autostarted.Id));
        Assert.False(_tunnels.IsTunnelRunning(other.Id));
        await _tunnels.StopAsync(autostarted.Id);
    }

    [Fact]
    public Task TrayMenuListsFavouritesAndStartsOneWhoseSecretIsInKeePass() => TestHost.OnUiThread(async () =>
    {
        var database = TestHost.DataFile("keepass-argon2id-chacha20.kdbx");
        var keePass = new KeePassSecretProvider();
        // This provider instance is used only to list entries and build the secret reference;
        // starting the tunnel later asks for the master password through the prompt handler
        // registered below.
        keePass.ProvideCredential(database, "master-pass");
        var config = JsonSerializer.Serialize(new KeePassConnectionConfig(database));
        var entry = (await keePass.ListEntriesAsync(config, CancellationToken.None)).Single(e => e.DisplayLabel == "Database server (dbadmin)");
        var host = await _services.GetRequiredService<SshHostsInteractor>().SaveAsync(new SshHostDraft(
            null, "server", "127.0.0.1", _sshd.Port, SshServerFixture.User, SshHostAuthMethod.Password, "", "", "",
            keePass.BuildSecretRef(config, entry, "Vault"), null));
        var prompts = new List<string>();
        // Records each prompt's message and answers with the master password; the handler is
        // removed when the test ends.
        using var prompt = _services.GetRequiredService<DialogService>().Prompt.RegisterHandler(interaction =>
        {
            prompts.Add(interaction.Input.Message);
            interaction.SetOutput("master-pass");
        });
        var favourite = await AddTunnelAsync(host.Id, TunnelType.Local, SshServerFixture.FreePort(), _sshd.EchoPort, favorite: true);
        await AddTunnelAsync(host.Id, TunnelType.Local, SshServerFixture.FreePort(), _sshd.EchoPort);

        using var contributor = Assert.IsType<TunnelsTrayContributor>(_module.GetTrayContributor(_services));
        var menu = contributor.BuildMenuItem();
        Assert.Equal("Favourite tunnels", menu.Header);
        // The menu is filled asynchronously and shows "No favorite tunnels" until then; only the
        // favourite tunnel is listed, so one item is expected.
        await TestHost.WaitUntilAsync(() => Task.FromResult(menu.Menu!.Items.Count == 1 && menu.Menu.Items[0] is NativeMenuItem { Header: not "No favorite tunnels" }));
        var item = (NativeMenuItem)menu.Menu!.Items[0];
        Assert.Equal("▶ Start Local tunnel", item.Header);

        ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();
        // The click starts the tunnel in the background, so both the running state and the switch
        // of the header to the stop label are awaited.
        await TestHost.WaitUntilAsync(() => Task.FromResult(_tunnels.IsTunnelRunning(favourite.Id)));
        await TestHost.WaitUntilAsync(() => Task.FromResult(_tunnels.IsTunnelRunning(favourite.Id) && item.Header is "⏹ Stop Local tunnel"));
        // Exactly one prompt, naming the database file, was shown for the whole start.
        Assert.Equal([$"Enter the master password for {database}:"], prompts);

        ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();
        // The second click stops the tunnel, and the header goes back to the start label.
        await TestHost.WaitUntilAsync(() => Task.FromResult(!_tunnels.IsTunnelRunning(favourite.Id) && item.Header is "▶ Start Local tunnel"));
    });
}
