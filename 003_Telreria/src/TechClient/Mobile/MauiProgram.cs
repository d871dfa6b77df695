/*
 * Builds the MAUI app host with App as the application, the ZXing barcode reader controls, two
 * OpenSans fonts under short aliases, and the fingerprint plugin's current implementation
 * registered as a singleton IFingerprint for dependency injection.
 */
using Microsoft.Extensions.Logging;
using ZXing.Net.Maui.Controls;
using Plugin.Fingerprint.Abstractions;
using Plugin.Fingerprint;

namespace Telreria.TechClient.Mobile
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .UseBarcodeReader()
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                });
            builder.Services.AddSingleton<IFingerprint>(CrossFingerprint.Current);

            return builder.Build();
        }
    }
}
