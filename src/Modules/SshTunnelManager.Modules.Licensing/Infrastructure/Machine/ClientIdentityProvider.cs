using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SshTunnelManager.Modules.Licensing.Application.Abstractions;
using SshTunnelManager.Shared.Persistence;
using SshTunnelManager.Shared.System.Updates;

namespace SshTunnelManager.Modules.Licensing.Infrastructure.Machine;

/// <summary>
/// Identifies this computer: the system's machine id where it has one (/etc/machine-id), else a random id kept in
/// the app data folder; only a hash of it leaves the computer.
/// </summary>
public sealed class ClientIdentityProvider : IClientIdentityProvider
{
    public string MachineId { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ReadRawMachineId())));

    public string MachineName => Environment.MachineName;

    public string AppVersion => UpdateCheckService.CurrentVersion.ToString(3);

    public string Platform => RuntimeInformation.OSDescription;

    private static string ReadRawMachineId()
    {
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id", Path.Combine(AppPaths.AppDataDirectory, "machine-id") })
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id)
            {
                return id;
            }
        }

        var newId = Guid.NewGuid().ToString("N");
        _ = Directory.CreateDirectory(AppPaths.AppDataDirectory);
        File.WriteAllText(Path.Combine(AppPaths.AppDataDirectory, "machine-id"), newId);
        return newId;
    }
}
