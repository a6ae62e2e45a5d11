/*
 * Carries the fixed message a loading window displays.
 */
namespace SshTunnelManager.Shared.UI.ViewModels;

public class LoadingViewModel(string message)
{
    public string Message { get; } = message;
}
