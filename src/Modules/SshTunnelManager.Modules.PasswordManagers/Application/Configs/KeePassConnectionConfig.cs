/*
 * Carries one database file path as an immutable record with value equality.
 */
namespace SshTunnelManager.Modules.PasswordManagers.Application.Configs;

public sealed record KeePassConnectionConfig(string KdbxFilePath);
