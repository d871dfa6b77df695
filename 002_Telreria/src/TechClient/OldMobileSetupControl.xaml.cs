/*
 * Shows the client's private key, client GUID and host address as a series of QR codes, one at a
 * time. Button_Click_Show serializes these values to JSON, cuts the text into 300-character pieces
 * in KeyParts, resets CurrentIndex to -1 and calls Button_Click_Next. Button_Click_Next then moves
 * to the next piece on each press. After the last piece it hides the code, label and button.
 */
using QRCoder;

namespace Telreria.TechClient;

/// <summary>
/// Interaction logic for OldMobileSetupControl.xaml
/// </summary>
public partial class OldMobileSetupControl : UserControl
{
    private readonly MainWindow MainWindow;
    private readonly QRCodeGenerator qrGenerator = new QRCodeGenerator();
    List<string> KeyParts = new List<string>();
    int CurrentIndex = -1;
    const string tbc = "TOBECONTINUED...";
    /// <summary>
    /// This is the character length of each piece. For example, a 650-character payload gives
    /// pieces of 300, 300 and 50.
    /// </summary>
    int KeyPartSize = 300;


    public OldMobileSetupControl()
    {
        MainWindow = (MainWindow)Application.Current.MainWindow;
        InitializeComponent();
        QRCodeLabel.Visibility = Visibility.Hidden;
        NextButton.Visibility = Visibility.Hidden;
    }

    public void Showing()
    {
        QrCode.Source = null;
    }

    private void Button_Click_Show(object sender, RoutedEventArgs e)
    {
        KeyParts.Clear();
        string payload = JSON.Serialize(new Dictionary<string, string>()
        {
            {"PrivateKey", MainWindow.Keys.PrivateKey},
            {"ClientGuid", MainWindow.Keys.ClientGuid},
            {"Host", Consts.TechIDHostAddress},
        });
        for (int startIndex = 0; startIndex < payload.Length; startIndex += 0)
        {
            var length = payload.Length - startIndex;
            if (length > KeyPartSize)
            {
                length = KeyPartSize;
            }
            var part = payload.Substring(startIndex, length);
            KeyParts.Add(part);
            startIndex += KeyPartSize;
        }
        CurrentIndex = -1;
        // CurrentIndex was just set to -1, so this call moves it to 0 and displays the first
        // piece.
        Button_Click_Next(null, null);
    }

    private void Button_Click_Next(object sender, RoutedEventArgs e)
    {
        CurrentIndex += 1;
        // Pressing Next on the last piece lands here and hides everything until Show is clicked
        // again.
        if (CurrentIndex >= KeyParts.Count)
        {
            QRCodeLabel.Visibility = Visibility.Hidden;
            QrCode.Visibility = Visibility.Hidden;
            NextButton.Visibility = Visibility.Hidden;
            return;
        }
        QRCodeLabel.Content = "QR Code (" + (CurrentIndex + 1) + " of " + KeyParts.Count + ")";
        var payload = KeyParts[CurrentIndex];
        // Every piece except the last gets the tbc suffix appended, which marks that another code
        // follows. The tooltip shows the same suffixed text.
        if (CurrentIndex  + 1 < KeyParts.Count)
        {
            payload += tbc;
        }
        QrCode.Source = QRGen.Generate(payload);
        QrCode.ToolTip = payload;
        QRCodeLabel.Visibility = Visibility.Visible;
        QrCode.Visibility = Visibility.Visible;
        NextButton.Visibility = Visibility.Visible;
    }

}
