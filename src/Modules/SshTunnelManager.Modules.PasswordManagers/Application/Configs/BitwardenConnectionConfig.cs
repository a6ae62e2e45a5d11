/*
 * Holds an executable path, substituting "bw" when the path is null, empty or whitespace.
 */
namespace SshTunnelManager.Modules.PasswordManagers.Application.Configs;

public sealed record BitwardenConnectionConfig(string ExecutablePath)
{
    public string ResolvedExecutablePath => string.IsNullOrWhiteSpace(ExecutablePath)
        ? "bw"
        : ExecutablePath;
}
