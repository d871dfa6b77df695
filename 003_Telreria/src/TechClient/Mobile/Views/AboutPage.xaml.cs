using Telreria.TechClient.Mobile.ViewModels;

using Microsoft.Maui.Controls;

namespace Telreria.TechClient.Mobile.Views;

[QueryProperty(nameof(Login), nameof(Login))]
public partial class AboutPage : ContentPage
{
    /// <summary>
    /// Set by the navigation that ends pairing (SetupViewModel), which asks for a login.
    /// </summary>
    public bool Login
    {
        set { if (value) App.AppViewModel.LoginCommand.Execute(null); }
    }

    public AboutPage()
    {
        InitializeComponent();

        // Set the BindingContext of the page to the view model.
        BindingContext = App.AppViewModel;
    }

    /// <summary>
    /// Left empty, yet the XAML Appearing attribute still needs this handler to compile.
    /// </summary>
    private void ContentPage_Appearing(object sender, EventArgs e)
    {
    }
}
