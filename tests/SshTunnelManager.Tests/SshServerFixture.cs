/*
 * Sets up a real sshd for tunnel tests. The constructor creates host and client ed25519 keys in a
 * temp folder and makes the client key the only authorized key. It creates the test user if id
 * fails for it, sets the user's password with chpasswd, and writes an sshd_config that allows only
 * that user, with forwarding and both password and key login. It then starts sshd in the
 * foreground, waits for its port, and starts an echo listener that copies each connection's input
 * back. Dispose kills sshd, stops the echo listener and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SshTunnelManager.Tests;

/// <summary>
/// A real OpenSSH server on a free 127.0.0.1 port, with its config and keys in a temp folder, a user that logs in
/// with a password or with the fixture's key, and a TCP echo server for the tunnels to reach.
/// </summary>
public sealed class SshServerFixture : IDisposable
{
    public const string User = "stmtunnel";
    /// <summary>The password of the "Database server" entry in Data/keepass-argon2id-chacha20.kdbx.</summary>
    public const string Password = "db-secret-1";

    private readonly string _directory = Directory.CreateTempSubdirectory("stm-sshd").FullName;
    private readonly Process _sshd;
    private readonly TcpListener _echo = new(IPAddress.Loopback, 0);

    public SshServerFixture()
    {
        // The empty -N argument gives the keys no passphrase, so they are used without prompting.
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(_directory, "host_key"));
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", PrivateKeyPath);
        File.Copy(PrivateKeyPath + ".pub", Path.Combine(_directory, "authorized_keys"));
        // sshd reads authorized_keys as the user it logs in.
        File.SetUnixFileMode(_directory, (UnixFileMode)0b111_101_101);
        // The folder gets read and search rights, and authorized_keys gets read rights, for every
        // user, so the test user can reach the key file.
        File.SetUnixFileMode(Path.Combine(_directory, "authorized_keys"), (UnixFileMode)0b110_100_100);
        // id exits nonzero when the user does not exist, so the user is created only when it is
        // missing.
        if (Run("id", "-u", User) != 0)
        {
            Run("useradd", "--no-create-home", "--shell", "/bin/sh", User);
        }

        RunWithInput($"{User}:{Password}\n", "chpasswd");
        // sshd needs this privilege-separation directory to exist before it starts.
        Directory.CreateDirectory("/run/sshd");

        Port = FreePort();
        var config = Path.Combine(_directory, "sshd_config");
        // StrictModes no lets sshd accept the key file despite the temp folder's owner and modes.
        File.WriteAllText(config, $"""
            Port {Port}
            ListenAddress 127.0.0.1
            HostKey {_directory}/host_key
            PidFile {_directory}/sshd.pid
            AuthorizedKeysFile {_directory}/authorized_keys
            StrictModes no
            UsePAM no
            PasswordAuthentication yes
            KbdInteractiveAuthentication no
            PubkeyAuthentication yes
            AllowTcpForwarding yes
            AllowUsers {User}

            """);
        // -D keeps sshd in the foreground so this Process tracks it, and -e sends its log to
        // stderr.
        _sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", ["-D", "-e", "-f", config]) { RedirectStandardError = true })!;
        // stderr is read and discarded so the redirected pipe keeps draining.
        _sshd.ErrorDataReceived += (_, _) => { };
        _sshd.BeginErrorReadLine();
        WaitForPort(Port);

        _echo.Start();
        EchoPort = ((IPEndPoint)_echo.LocalEndpoint).Port;
        _ = EchoLoopAsync();
    }

    public int Port { get; }

    public int EchoPort { get; }

    public string PrivateKeyPath => Path.Combine(_directory, "id_ed25519");

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Sends the bytes to 127.0.0.1:port and returns what comes back.</summary>
    public static async Task<string> EchoThroughAsync(int port, string text)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        return await ExchangeAsync(client.GetStream(), text);
    }

    public static async Task<string> ExchangeAsync(NetworkStream stream, string text)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        await stream.WriteAsync(bytes);
        var buffer = new byte[bytes.Length];
        // The read expects exactly as many bytes as were sent. WaitAsync throws a TimeoutException
        // after 10 seconds instead of hanging.
        await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return System.Text.Encoding.UTF8.GetString(buffer);
    }

    public void Dispose()
    {
        // The test waits for sshd to exit so the folder is deleted only after sshd is gone.
        _sshd.Kill();
        _sshd.WaitForExit();
        _echo.Stop();
        Directory.Delete(_directory, recursive: true);
    }

    private async Task EchoLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            // Stopping _echo makes AcceptTcpClientAsync throw, which ends the loop.
            try { client = await _echo.AcceptTcpClientAsync(); }
            catch (Exception) { return; }

            _ = Task.Run(async () =>
            {
                using (client)
                {
                    // Copying the stream to itself sends back every byte until the client closes.
                    // An IOException ends only that client.
                    try { await client.GetStream().CopyToAsync(client.GetStream()); }
                    catch (IOException) { }
                }
            });
        }
    }

    private static void WaitForPort(int port)
    {
        // The loop makes up to 100 connection attempts, 100 ms apart, so it gives up after about
        // 10 seconds.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }

        throw new InvalidOperationException($"sshd did not start on port {port}.");
    }

    private static int Run(string file, params string[] arguments) => RunWithInput(null, file, arguments);

    private static int RunWithInput(string? input, string file, params string[] arguments)
    {
        // Standard input is redirected and closed after any input is written, so a command that
        // reads it sees end of input instead of waiting. The exit code is returned.
        using var process = Process.Start(new ProcessStartInfo(file, arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        process.StandardInput.Write(input ?? string.Empty);
        process.StandardInput.Close();
        process.WaitForExit();
        return process.ExitCode;
    }
}
