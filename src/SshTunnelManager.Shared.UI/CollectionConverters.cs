/*
 * Binding converter that yields true only when a count is zero.
 */
using Avalonia.Data.Converters;

namespace SshTunnelManager.Shared.UI;

public static class CollectionConverters
{
	public static readonly IValueConverter IsEmpty =
		new FuncValueConverter<int, bool>(count => count == 0);
}
