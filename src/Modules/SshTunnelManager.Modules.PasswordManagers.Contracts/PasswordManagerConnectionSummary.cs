/*
 * Short description of one connection profile, as returned by the catalog's connection listing.
 */
namespace SshTunnelManager.Modules.PasswordManagers.Contracts;

public sealed record PasswordManagerConnectionSummary(
    Guid Id,
    ProviderName ProviderName,
    string DisplayName);
