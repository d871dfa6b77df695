// Stand-in for ZXing.Net.Maui's CameraBarcodeReaderView (package not served here). There is no
// camera: whoever holds the phone (examples/PhoneHost, a test) hands the view the text of the code
// in front of it through Detect, and the view reports it as the camera view does, only while
// IsDetecting is on.
using Microsoft.Maui.Controls;

namespace ZXing.Net.Maui.Controls;

public class CameraBarcodeReaderView : View
{
    public static readonly BindableProperty OptionsProperty =
        BindableProperty.Create(nameof(Options), typeof(BarcodeReaderOptions), typeof(CameraBarcodeReaderView), defaultValueCreator: _ => new BarcodeReaderOptions());

    public static readonly BindableProperty IsDetectingProperty =
        BindableProperty.Create(nameof(IsDetecting), typeof(bool), typeof(CameraBarcodeReaderView), true);

    public BarcodeReaderOptions Options
    {
        get => (BarcodeReaderOptions)GetValue(OptionsProperty);
        set => SetValue(OptionsProperty, value);
    }

    public bool IsDetecting
    {
        get => (bool)GetValue(IsDetectingProperty);
        set => SetValue(IsDetectingProperty, value);
    }

    public event EventHandler<BarcodeDetectionEventArgs>? BarcodesDetected;

    /// <summary>
    /// The camera sees a QR code holding <paramref name="text"/>. Returns false when the view is
    /// not detecting, as a camera that is off reports nothing.
    /// </summary>
    public bool Detect(string text)
    {
        if (!IsDetecting)
            return false;
        BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs([new BarcodeResult(text)]));
        return true;
    }
}
