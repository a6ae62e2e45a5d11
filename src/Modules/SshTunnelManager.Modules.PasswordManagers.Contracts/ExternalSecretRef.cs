/*
 * Names one secret held by a specific provider, by reference string, with a label for display.
 */
namespace SshTunnelManager.Modules.PasswordManagers.Contracts;

public sealed record ExternalSecretRef(ProviderName ProviderName, string Reference, string DisplayLabel);
