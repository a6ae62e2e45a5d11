/*
 * Turns starting at logon on and off by keeping or removing one value, named by
 * AutostartServiceFactory.AppName, in the current user's Run key. Each call opens and disposes the
 * key itself and completes synchronously.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace SshTunnelManager.Shared.System.Autostart;

/// <summary>Windows: a value under HKCU\Software\Microsoft\Windows\CurrentVersion\Run.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsAutostartService(string executablePath) : IAutostartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public Task<bool> IsEnabledAsync()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return Task.FromResult(key?.GetValue(AutostartServiceFactory.AppName) is not null);
    }

    public Task EnableAsync()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // The quotes keep a path with spaces from being split into a program and its arguments.
        key.SetValue(AutostartServiceFactory.AppName, $"\"{executablePath}\"");
        return Task.CompletedTask;
    }

    public Task DisableAsync()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // An absent key or value makes disabling do nothing rather than throw.
        key?.DeleteValue(AutostartServiceFactory.AppName, throwOnMissingValue: false);
        return Task.CompletedTask;
    }
}
