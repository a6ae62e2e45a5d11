/*
 * Holds a prompt's title, message and one optional flag.
 */
namespace SshTunnelManager.Shared.UI.Dialogs;

/// <summary>
/// IsPassword defaults to false; records compare by value.
/// </summary>
public sealed record PromptRequest(string Title, string Message, bool IsPassword = false);
