/*
 * Lets a module contribute one item to the tray menu.
 */
using Avalonia.Controls;

namespace SshTunnelManager.Shared.UI;

public interface ITrayContributor
{
    NativeMenuItem BuildMenuItem();
}
