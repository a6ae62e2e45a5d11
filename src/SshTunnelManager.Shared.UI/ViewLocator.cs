/*
 * Picks a view for any ViewModelBase by reflection. It swaps "ViewModel" for "View" in the type's
 * full name, looks that name up in the view model's own assembly and creates an instance through a
 * parameterless constructor.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace SshTunnelManager.Shared.UI;

[RequiresUnreferencedCode(
	"Default implementation of ViewLocator involves reflection which may be trimmed away.",
	Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
	public Control Build(object? param)
	{
		if (param is null) return null!;

		// Every occurrence is replaced, the namespace included, so X.ViewModels.FooViewModel
		// becomes X.Views.FooView.
		var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
		var type = param.GetType().Assembly.GetType(name);

		if (type is not null)
			return (Control)Activator.CreateInstance(type)!;

		// Shows the searched name when no type matched.
		return new TextBlock { Text = "Not Found: " + name };

	}

	public bool Match(object? data) => data is ViewModelBase;
}
