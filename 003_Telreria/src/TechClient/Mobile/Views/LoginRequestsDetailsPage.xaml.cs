/*
 * Passes the page's appearing and disappearing events to its view model, but only when the binding
 * context is a LoginRequestsDetailsViewModel.
 */
namespace Telreria.TechClient.Mobile.Views;

using ViewModels;

public partial class LoginRequestsDetailsPage : ContentPage
{
	public LoginRequestsDetailsPage()
	{
		InitializeComponent();
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		(BindingContext as LoginRequestsDetailsViewModel)?.OnAppearing();

	}

	protected override void OnDisappearing()
	{
		// Drops input focus before the base and view model handlers run.
		Unfocus();
		base.OnDisappearing();
		(BindingContext as LoginRequestsDetailsViewModel)?.OnDisappearing();
	}
}
