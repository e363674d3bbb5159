/*
 * Reactive user control typed to ChangeEditionDialogViewModel, whose layout comes from its paired
 * XAML when the control is constructed.
 */
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;

using ALDEREL.Launcher.ViewModels.Dialogs;

namespace ALDEREL.Launcher.Views.Dialogs;

public partial class ChangeEditionDialogView : ReactiveUserControl<ChangeEditionDialogViewModel>
{
	public ChangeEditionDialogView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Loads the matching XAML markup into this instance at runtime.
	/// </summary>
	private void InitializeComponent()
	{
		AvaloniaXamlLoader.Load(this);
	}
}
