/*
 * Holds a settable window reference that stays null until something assigns it.
 */
using Avalonia.Controls;

namespace SshTunnelManager.Shared.UI;

public class MainWindowAccessor
{
	public Window? Current { get; set; }
}
