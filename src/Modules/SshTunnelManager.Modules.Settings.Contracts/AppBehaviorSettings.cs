/*
 * Immutable record of three boolean preferences, compared by value rather than reference.
 */
namespace SshTunnelManager.Modules.Settings.Contracts;

public sealed record AppBehaviorSettings(
    bool IsMinimizeToTrayOnClose,
    bool IsStartMinimized,
    bool IsAutoCheckForUpdates);
