/*
 * Describes a menu item by its title, icon string and view model type.
 */
namespace SshTunnelManager.Shared.UI;

public record MenuEntry(
	string Title,
	string Icon,
	Type ViewModelType);
