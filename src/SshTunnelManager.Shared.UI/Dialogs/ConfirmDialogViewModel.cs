/*
 * Holds a confirmation dialog's text and turns its two commands into one close signal. Confirm
 * pushes true and cancel pushes false through CloseRequested, which whoever shows the dialog
 * subscribes to for the user's answer.
 */
using System.Reactive.Subjects;
using ReactiveUI;
using ReactiveUI.Primitives;

namespace SshTunnelManager.Shared.UI.Dialogs;

public class ConfirmDialogViewModel : ViewModelBase
{
	private readonly Subject<bool> _closeRequested = new();

	public ConfirmDialogViewModel(ConfirmationRequest request)
	{
		Title = request.Title;
		Message = request.Message;
		IsDestructive = request.IsDestructive;

		ConfirmCommand = ReactiveCommand.Create(() =>
		{
			_closeRequested.OnNext(true);
		});
		CancelCommand = ReactiveCommand.Create(() =>
		{
			_closeRequested.OnNext(false);
		});
	}

	public IObservable<bool> CloseRequested => _closeRequested;
	public string Title { get; }
	public string Message { get; }
	public bool IsDestructive { get; }

	public ReactiveCommand<RxVoid, RxVoid> ConfirmCommand { get; }
	public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }
}
