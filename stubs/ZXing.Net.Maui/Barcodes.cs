// Stand-in for ZXing.Net.Maui's reader options, results and detection event data (package not
// served here).
namespace ZXing.Net.Maui;

public class BarcodeReaderOptions
{
    public bool AutoRotate { get; set; }
    public bool TryHarder { get; set; }
    public bool Multiple { get; set; }
}

public class BarcodeResult
{
    public BarcodeResult(string value)
    {
        Value = value;
    }

    /// <summary>The text the code holds.</summary>
    public string Value { get; }
}

public class BarcodeDetectionEventArgs : EventArgs
{
    public BarcodeDetectionEventArgs(BarcodeResult[] results)
    {
        Results = results;
    }

    public BarcodeResult[] Results { get; }
}
