// Stand-in for ZXing.Net.Maui's UseBarcodeReader (package not served here). The package registers
// the platform camera handlers; with no camera platform there is no handler to register, so the
// builder is returned as it is.
using Microsoft.Maui.Hosting;

namespace ZXing.Net.Maui.Controls;

public static class AppHostBuilderExtensions
{
    public static MauiAppBuilder UseBarcodeReader(this MauiAppBuilder builder) => builder;
}
