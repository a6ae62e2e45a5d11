namespace SshTunnelManager.Shared.System.Autostart;

public static class AutostartServiceFactory
{
    internal const string AppName = "SshTunnelManager";

    public static IAutostartService Create()
    {
        var executablePath = global::System.Environment.ProcessPath ?? AppName;
        if (global::System.OperatingSystem.IsWindows())
        {
            return new WindowsAutostartService(executablePath);
        }

        var home = global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.UserProfile);
        if (global::System.OperatingSystem.IsMacOS())
        {
            return new MacAutostartService(Path.Combine(home, "Library", "LaunchAgents"), executablePath);
        }

        var configHome = global::System.Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var autostartDirectory = Path.Combine(string.IsNullOrEmpty(configHome) ? Path.Combine(home, ".config") : configHome, "autostart");
        return new LinuxAutostartService(autostartDirectory, executablePath);
    }
}
