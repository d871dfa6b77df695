/*
 * Forwards the page's appearing and disappearing events to a VaultAccountDetailsViewModel binding
 * context, and skips the forwarding when the context is of another type or null.
 */
namespace Telreria.TechClient.Mobile.Views;

public partial class VaultAccountDetailsPage : ContentPage
{
	public VaultAccountDetailsPage()
	{
		InitializeComponent();
	}

    protected override void OnAppearing()
    {
        base.OnAppearing();

        (BindingContext as ViewModels.VaultAccountDetailsViewModel)?.OnAppearing();
    }

    protected override void OnDisappearing()
    {
        // Unfocus runs before the base call and the view model's OnDisappearing, so focus is
        // cleared before either of them runs.
        Unfocus();

        base.OnDisappearing();

        (BindingContext as ViewModels.VaultAccountDetailsViewModel)?.OnDisappearing();
    }
}
