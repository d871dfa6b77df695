using Telreria.TechClient.Mobile.ViewModels;

using Microsoft.Maui.Controls;

namespace Telreria.TechClient.Mobile.Views;

public partial class AboutPage : ContentPage
{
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
