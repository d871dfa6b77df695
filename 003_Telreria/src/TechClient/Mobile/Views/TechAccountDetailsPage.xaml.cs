/*
 * Forwards the page's appear and disappear events to its TechAccountDetailsViewModel; if the
 * binding context is null or of another type, nothing is forwarded.
 */
using Telreria.TechClient.Mobile.ViewModels;

namespace Telreria.TechClient.Mobile.Views;

public partial class TechAccountDetailsPage : ContentPage
{
    public TechAccountDetailsPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        (BindingContext as TechAccountDetailsViewModel)?.OnAppearing();
    }

    protected override void OnDisappearing()
    {
        // Focus is dropped first, before the base handler and the view model react to the page
        // leaving.
        Unfocus();
        base.OnDisappearing();
        (BindingContext as TechAccountDetailsViewModel)?.OnDisappearing();
    }

}
