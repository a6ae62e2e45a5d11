/*
 * Maps a tunnel's connection status to a color from the running application's theme resources,
 * exposed as the static ToColor converter for bindings. Each conversion looks the resource up
 * again, so colors follow the active theme.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using SshTunnelManager.Modules.Tunnels.Domain.Enums;

namespace SshTunnelManager.Modules.Tunnels.UI.Converters;

public static class StatusToColorConverter
{
    /// <summary>
    /// Resolves a semantic color from the current theme resources, with a neutral fallback.
    /// </summary>
    private static Color ThemeColor(string key)
    {
        // Falls back to gray when there is no application, the key is absent, or the resource
        // isn't a Color (a brush, for instance).
        return Avalonia.Application.Current is { } app
               && app.TryFindResource(key, out var resource)
               && resource is Color color
               ? color
               : Colors.Gray;
    }

    public static readonly IValueConverter ToColor = new FuncValueConverter<TunnelConnectionStatus, Color>(value =>
    {
        return value switch
        {
            TunnelConnectionStatus.Connected => ThemeColor("SuccessColor"),
            TunnelConnectionStatus.Connecting => ThemeColor("Gold300Color"),
            TunnelConnectionStatus.Reconnecting => ThemeColor("WarningColor"),
            TunnelConnectionStatus.Error => ThemeColor("DangerColor"),
            _ => ThemeColor("TextSubtleColor")
        };
    });  
}
