/*
 * Computes the per-user data folder once, the first time the class is used, and builds every file
 * and subfolder path by joining a fixed name onto it. The path properties only build strings and
 * create nothing, so callers should call EnsureDirectoriesExist before writing.
 */
namespace SshTunnelManager.Shared.Persistence;

public static class AppPaths
{
    private const string AppFolderName = "SshTunnelManager";

    /// <summary>
    /// Set once by the static initializer, while the path properties below rebuild their string on
    /// every read.
    /// </summary>
    public static string AppDataDirectory { get; } = ResolveAppDataDirectory();

    public static string TunnelsFilePath => Path.Combine(AppDataDirectory, "tunnels.json");

    public static string TunnelListPreferencesFilePath => Path.Combine(AppDataDirectory, "tunnel-list-preferences.json");

    public static string SshHostsFilePath => Path.Combine(AppDataDirectory, "ssh-hosts.json");

    public static string SettingsFilePath => Path.Combine(AppDataDirectory, "settings.json");

    public static string PasswordManagerConnectionsFilePath => Path.Combine(AppDataDirectory, "password-manager-connections.json");

    public static string LicenseFilePath => Path.Combine(AppDataDirectory, "license.json");

    public static string KnownHostsFilePath => Path.Combine(AppDataDirectory, "known_hosts");

    public static string LogsDirectory => Path.Combine(AppDataDirectory, "logs");

    public static string SecretsDirectory => Path.Combine(AppDataDirectory, "secrets");

    public static void EnsureDirectoriesExist()
    {
        // CreateDirectory succeeds when the folder already exists, so repeated calls are harmless.
        _ = Directory.CreateDirectory(AppDataDirectory);
        _ = Directory.CreateDirectory(LogsDirectory);
        _ = Directory.CreateDirectory(SecretsDirectory);
    }

    private static string ResolveAppDataDirectory()
    {
        // On macOS the path is built from the home folder, giving ~/Library/Application
        // Support/SshTunnelManager.
        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support",
                AppFolderName);
        }

        // The Create option asks the system to create the ApplicationData folder if it is missing.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            AppFolderName);
    }
}
