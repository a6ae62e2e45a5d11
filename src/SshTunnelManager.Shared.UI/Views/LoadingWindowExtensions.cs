/*
 * Shows a modal loading window over an owner while awaited work runs. It then closes the window
 * and waits for the dialog task, whether the work returns or throws, and the work's result or
 * exception passes through to the caller.
 */
using Avalonia.Controls;
using SshTunnelManager.Shared.UI.ViewModels;

namespace SshTunnelManager.Shared.UI.Views;

public static class LoadingWindowExtensions
{
    public static async Task<T> RunWithLoadingAsync<T>(
        this Window owner,
        string message,
        Func<Task<T>> work)
    {
        var loadingWindow = new LoadingWindow(new LoadingViewModel(message));
        var loadingTask = loadingWindow.ShowDialog(owner);
        try
        {
            return await work();
        }
        finally
        {
            loadingWindow.Close();
            await loadingTask;
        }
    }
}
