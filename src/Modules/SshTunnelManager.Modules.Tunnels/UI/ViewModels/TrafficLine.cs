namespace SshTunnelManager.Modules.Tunnels.UI.ViewModels;

/// <summary>
/// One row of sent and received traffic text.
/// </summary>
/// <param name="Sent">Outbound traffic text.</param>
/// <param name="Received">Inbound traffic text.</param>
public sealed record TrafficLine(string Sent, string Received);
