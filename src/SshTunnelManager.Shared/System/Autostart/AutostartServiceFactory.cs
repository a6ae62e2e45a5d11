/*
 * Chooses the autostart service for the running operating system and gives it the executable path
 * to launch.
 */
namespace SshTunnelManager.Shared.System.Autostart;

public static class AutostartServiceFactory
{
    internal const string AppName = "SshTunnelManager";

    public static IAutostartService Create()
    {
        // Falls back to the app name when the process path is unknown.
        var executablePath = Environment.ProcessPath ?? AppName;
        if (OperatingSystem.IsWindows())
        {
            return new WindowsAutostartService(executablePath);
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
        {
            // On macOS the per-user LaunchAgents folder under the home directory is used.
            return new MacAutostartService(Path.Combine(home, "Library", "LaunchAgents"), executablePath);
        }

        // Elsewhere, $XDG_CONFIG_HOME/autostart is used, or ~/.config/autostart when that variable
        // is unset or empty.
        var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var autostartDirectory = Path.Combine(string.IsNullOrEmpty(configHome) ? Path.Combine(home, ".config") : configHome, "autostart");
        return new LinuxAutostartService(autostartDirectory, executablePath);
    }
}
