using Telreria.TechClient.Mobile.ViewModels;
using ZXing.Net.Maui;

namespace Telreria.TechClient.Mobile.Views;

/// <summary>
/// Pairing page: the camera view reports the desktop's QR code to the view model created in XAML.
/// </summary>
public partial class SetupPage : ContentPage
{
    public SetupPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The camera reports from its own thread, so the result is handed to the view model on the
    /// page's dispatcher.
    /// </summary>
    private void BarcodeReader_BarcodesDetected(object? sender, BarcodeDetectionEventArgs e)
    {
        Dispatcher.Dispatch(() => (BindingContext as SetupViewModel)?.HandleBarcodeResults(e.Results));
    }
}
