/*
 * Binding converter that maps true to a medium sea green brush and false to gray, creating a new
 * brush on each conversion.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace SshTunnelManager.Shared.UI;

public static class BoolToColorConverter
{
	public static readonly IValueConverter ToColor =
		new FuncValueConverter<bool, SolidColorBrush>(value =>
			value ? new SolidColorBrush(Colors.MediumSeaGreen)
				   : new SolidColorBrush(Colors.Gray));
}
