/*
 * Supplies the machine and app details that a license server request carries.
 */
namespace SshTunnelManager.Modules.Licensing.Application.Abstractions;

public interface IClientIdentityProvider
{
    string MachineId { get; }

    string MachineName { get; }

    string AppVersion { get; }

    string Platform { get; }
}
