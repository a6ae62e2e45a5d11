namespace SshTunnelManager.Modules.PasswordManagers.Contracts;

/// <summary>
/// Optional presentation hints for <see cref="IPasswordManagerUnlocker"/>. Every property has a
/// sane default so call sites can pass a bare <c>new UnlockOptions()</c>.
/// </summary>
public sealed record UnlockOptions(
    string? DisplayName = null,
    string LoadingMessage = "Unlocking...",
    bool ShowLoadingOnFirstAttempt = true,
    string ErrorTitle = "Error");
