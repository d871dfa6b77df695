using Telreria.TechClient.Mobile.ViewModels;
using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.Views;

public partial class LoginRequestsPage : ContentPage
{
    public LoginRequestsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// BindingContext is set in XAML; any other type makes the cast null and skips the view model
    /// call.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Get BindingContext of the Page
        var viewmodel = BindingContext as LoginRequestsViewModel;

        // Issue OnAppearing method of ViewModel
        viewmodel?.OnAppearing();
    }

    protected override void OnDisappearing()
    {
        this.Unfocus(); // Dismisses the Keyboard
        base.OnDisappearing();
    }

    /// <summary>
    /// Wired to the SearchBar's TextChanged in XAML, so the view model filters on every keystroke,
    /// not only on submit.
    /// </summary>
    void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Get BindingContext of the Page
        var viewmodel = BindingContext as LoginRequestsViewModel;

        // Issue SearchBar_TextChanged method of ViewModel
        viewmodel?.SearchBar_TextChanged();
    }
}
