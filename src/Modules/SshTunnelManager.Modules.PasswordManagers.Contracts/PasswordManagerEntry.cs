/*
 * One listed entry: the reference passed on when building a secret ref, plus its label.
 */
namespace SshTunnelManager.Modules.PasswordManagers.Contracts;

public sealed record PasswordManagerEntry(string EntryReference, string DisplayLabel);
