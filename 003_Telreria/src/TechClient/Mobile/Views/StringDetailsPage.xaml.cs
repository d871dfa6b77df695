namespace Telreria.TechClient.Mobile.Views;

/// <summary>
/// Shows one value in large five-character groups; the Title and Data query parameters reach the
/// view model created in XAML.
/// </summary>
public partial class StringDetailsPage : ContentPage
{
    public StringDetailsPage()
    {
        InitializeComponent();
    }
}
