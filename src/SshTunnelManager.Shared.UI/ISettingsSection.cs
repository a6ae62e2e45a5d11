/*
 * Contract for a settings section with a header; Order defaults to zero.
 */
using Avalonia.Controls;

namespace SshTunnelManager.Shared.UI;

public interface ISettingsSection
{
	string Header { get; }
	int Order => 0;
}
