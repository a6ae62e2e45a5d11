/*
 * Describes a confirmation prompt; IsDestructive defaults to false when omitted.
 */
namespace SshTunnelManager.Shared.UI.Dialogs;

public sealed record ConfirmationRequest(
	string Title,
	string Message,
	bool IsDestructive = false);
