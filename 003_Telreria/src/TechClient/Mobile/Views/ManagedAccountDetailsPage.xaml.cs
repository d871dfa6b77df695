/*
 * Forwards the page's appearing and disappearing events to its ManagedAccountDetailsViewModel,
 * when one is the binding context.
 */
namespace Telreria.TechClient.Mobile.Views;

public partial class ManagedAccountDetailsPage : ContentPage
{
	public ManagedAccountDetailsPage()
	{
		InitializeComponent();
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();

		if (BindingContext is ViewModels.ManagedAccountDetailsViewModel viewModel)
			viewModel.OnAppearing();
	}

	protected override void OnDisappearing()
	{
		// Focus is dropped first, before the base handler and the view model run.
		Unfocus();
		base.OnDisappearing();

		if (BindingContext is ViewModels.ManagedAccountDetailsViewModel viewModel)
			viewModel.OnDisappearing();
	}
}
