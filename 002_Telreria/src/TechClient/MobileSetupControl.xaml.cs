/*
 * Hands this client's identity and user data to a mobile app by QR code. Button_Click_Show, after
 * a sensitive-action confirmation, generates a random password, encrypts an export of the keys
 * with it and uploads that to the central host. Only if the connection check and upload succeed is
 * a QR shown holding the client id, name, host address and that password. Init resets the QR and
 * button states and runs on construction, on Showing and on Cancel.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using static Telreria.RESTData;

namespace Telreria.TechClient
{
    public partial class MobileSetupControl : UserControl
    {
        public static readonly DependencyProperty IsStartButtonEnabledProperty =
            DependencyProperty.Register("IsStartButtonEnabled", typeof(bool), typeof(MobileSetupControl), new PropertyMetadata(true));
        public bool IsStartButtonEnabled
        {
            get { return (bool)GetValue(IsStartButtonEnabledProperty); }
            set { SetValue(IsStartButtonEnabledProperty, value); }
        }

        public static readonly DependencyProperty IsCancelButtonEnabledProperty =
            DependencyProperty.Register("IsCancelButtonEnabled", typeof(bool), typeof(MobileSetupControl), new PropertyMetadata(false));
        public bool IsCancelButtonEnabled
        {
            get { return (bool)GetValue(IsCancelButtonEnabledProperty); }
            set { SetValue(IsCancelButtonEnabledProperty, value); }
        }

        public static readonly DependencyProperty QRCodeVisibleProperty =
            DependencyProperty.Register("QRCodeVisible", typeof(bool), typeof(MobileSetupControl), new PropertyMetadata(false));
        public bool QRCodeVisible
        {
            get { return (bool)GetValue(QRCodeVisibleProperty); }
            set { SetValue(QRCodeVisibleProperty, value); }
        }
        public static readonly DependencyProperty ErrorTextProperty =
            DependencyProperty.Register("ErrorText", typeof(string), typeof(MobileSetupControl), new PropertyMetadata(""));
        public string ErrorText
        {
            get { return (string)GetValue(ErrorTextProperty); }
            set { SetValue(ErrorTextProperty, value); }
        }
        readonly MainWindow MainWindow = (MainWindow)Application.Current.MainWindow;

        public MobileSetupControl()
        {
            InitializeComponent();
            // Init follows InitializeComponent because it touches the named QrCode element.
            Init();
        }

        private void Button_Click_Cancel(object sender, RoutedEventArgs e)
        {
            Init();
        }

        private void Init()
        {
            QrCode.Source = null;
            QrCode.ToolTip = "";
            QRCodeVisible = false;
            IsStartButtonEnabled = true;
            IsCancelButtonEnabled = false;
        }


        public void Showing()
        {
            Init();
        }

        private void Button_Click_Show(object sender, RoutedEventArgs e)
        {
            if (!MainWindow.ConfirmSensitive())
            {
                return;
            }
            // The buttons switch before any network work, so after a failure Start stays disabled
            // until Cancel runs Init.
            IsStartButtonEnabled = false;
            IsCancelButtonEnabled = true;

            // The same pass encrypts the export and goes into the QR as MobileShareKey; it is not
            // part of the uploaded data.
            PasswordGenerator pg = new(16, false, true, 5, "");
            string pass = pg.CreateRandomPassword(32);

            string encrypted = MainWindow.Keys.ExportJSONEncrypted(pass);
            var data = new MobileShareResponse()
            {
                ClientGuid = MainWindow.Keys.ClientGuidAsGuid,
                Name = MainWindow.Keys.TechName,
                UserData = encrypted
            };
            // Checked after encrypting; when offline, ErrorText is set and the QR stays hidden.
            if (!MainWindow.TechIDHost.CheckConnection())
            {
                ErrorText = "Must be online; please check your connection and try again.";
                return;
            }
            // The upload carries the encrypted export with the client id and name; a failed result
            // stops here without showing the QR.
            var res = MainWindow.TechIDHost.tech.PutMobileShareResponse(data, MainWindow.Keys.RSAWrapper);
            if (!res.Success)
            {
                ErrorText = "The user data failed to upload to CentralHost; please check your connection and try again.";
                return;
            }
            // The QR payload is the JSON form of this key, naming the host the mobile app should
            // contact.
            var qrInfo = JSON.Serialize<MobileShareRequestKey>(new MobileShareRequestKey()
            {
                ClientGuid = MainWindow.Keys.ClientGuidAsGuid,
                Name = MainWindow.Keys.TechName,
                Host = Consts.TechIDHostAddress,
                MobileShareKey = pass
            });
            QrCode.Source = QRGen.Generate(qrInfo);
            QrCode.ToolTip = "A share request key for the TechIDClient Mobile app.";
            QRCodeVisible = true;
        }
    }
}
