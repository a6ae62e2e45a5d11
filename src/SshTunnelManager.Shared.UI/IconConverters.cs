/*
 * Converts a string resource key into a Geometry found in the current Avalonia application's
 * resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace SshTunnelManager.Shared.UI;

public static class IconConverters
{
	/// <summary>
	/// Returns null for a null key, no current application, a missing key, or a non-Geometry
	/// resource.
	/// </summary>
	public static readonly IValueConverter FromResourceKey =
		new FuncValueConverter<string?, Geometry?>(key =>
			key is null || Application.Current is not { } app
			|| !app.TryFindResource(key, out var resource)
				? null
				: resource as Geometry);
}
