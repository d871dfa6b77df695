/*
 * Lets the user turn TOTP-based MFA on or off for this instance. RefreshOnLoad copies the stored
 * TOTP state from MainWindow.Keys into dependency properties that decide which buttons and panels
 * show, and sets the ForceMFA wording and colour from the options. Enabling generates a random
 * secret and shows it as an otpauth QR code, but saves nothing; Confirm verifies a code from the
 * user's authenticator and only then generates a removal code and saves both. Disabling removes
 * the stored TOTP. Enable and Disable both require MainWindow.ConfirmSensitive first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using OtpNet;
using QRCoder;
using static Telreria.RESTData;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for MFASettingsControl.xaml
    /// </summary>
    public partial class MFASettingsControl : UserControl
    {

        /// <summary>
        /// Looked up on each access rather than cached, so it always reflects the current
        /// Application.Current.MainWindow.
        /// </summary>
        public MainWindow MainWindow
        {
            get
            {
                return (MainWindow)Application.Current.MainWindow;
            }
        }
        public static readonly DependencyProperty ShowEnableProperty =
            DependencyProperty.Register("ShowEnable", typeof(bool), typeof(MFASettingsControl), new PropertyMetadata(true));
        public static readonly DependencyProperty ShowDisableProperty =
            DependencyProperty.Register("ShowDisable", typeof(bool), typeof(MFASettingsControl), new PropertyMetadata(false));
        public static readonly DependencyProperty ShowCodeProperty =
            DependencyProperty.Register("ShowCode", typeof(bool), typeof(MFASettingsControl), new PropertyMetadata(false));
        public static readonly DependencyProperty TOTPRequiredProperty =
            DependencyProperty.Register("TOTPRequired", typeof(bool), typeof(MFASettingsControl), new PropertyMetadata(false));
        public static readonly DependencyProperty TOTPSecretProperty =
    DependencyProperty.Register("TOTPSecret", typeof(string), typeof(MFASettingsControl), new PropertyMetadata(""));
        public static readonly DependencyProperty TOTPRemovalCodeProperty =
    DependencyProperty.Register("TOTPRemovalCode", typeof(string), typeof(MFASettingsControl), new PropertyMetadata(""));
        /// <summary>
        /// The default matches the lowercase fallback that RefreshOnLoad sets when ForceMFA is
        /// neither "force" nor "suggest".
        /// </summary>
        public static readonly DependencyProperty MFAForceTextProperty =
DependencyProperty.Register("MFAForceText", typeof(string), typeof(MFASettingsControl), new PropertyMetadata("suggests"));
        public static readonly DependencyProperty MFAForceBrushProperty =
DependencyProperty.Register("MFAForceBrush", typeof(System.Windows.Media.Brush), typeof(MFASettingsControl), new PropertyMetadata(System.Windows.Media.Brushes.Gray));
        public bool ShowEnable
        {
            get { return (bool)GetValue(ShowEnableProperty); }
            set { SetValue(ShowEnableProperty, value); }
        }
        public bool ShowDisable
        {
            get { return (bool)GetValue(ShowDisableProperty); }
            set { SetValue(ShowDisableProperty, value); }
        }
        public bool ShowCode
        {
            get { return (bool)GetValue(ShowCodeProperty); }
            set { SetValue(ShowCodeProperty, value); }
        }
        public bool TOTPRequired
        {
            get { return (bool)GetValue(TOTPRequiredProperty); }
            set { SetValue(TOTPRequiredProperty, value); }
        }
        public string TOTPSecret
        {
            get { return (string)GetValue(TOTPSecretProperty); }
            set { SetValue(TOTPSecretProperty, value); }
        }
        public string TOTPRemovalCode
        {
            get { return (string)GetValue(TOTPRemovalCodeProperty); }
            set { SetValue(TOTPRemovalCodeProperty, value); }
        }
        public string MFAForceText
        {
            get { return (string)GetValue(MFAForceTextProperty); }
            set { SetValue(MFAForceTextProperty, value); }
        }
        public System.Windows.Media.Brush MFAForceBrush
        {
            get { return (System.Windows.Media.Brush)GetValue(MFAForceBrushProperty); }
            set { SetValue(MFAForceBrushProperty, value); }
        }

        readonly QRCodeGenerator qrGenerator = new();

        public MFASettingsControl()
        {
            // Runs before InitializeComponent and again on Loaded; it only sets dependency
            // properties, not named elements, so the early call is possible.
            RefreshOnLoad();
            InitializeComponent();
        }

        private void RefreshOnLoad()
        {
            ShowCode = false;
            TOTPRequired = MainWindow.Keys.TOTPRequired;
            TOTPSecret = MainWindow.Keys.TOTPSecret;
            TOTPRemovalCode = MainWindow.Keys.TOTPRemovalCode;
            // ShowEnable and ShowDisable mirror the stored TOTPRequired flag, and ShowCode is
            // reset, so an unconfirmed QR disappears on reload.
            ShowEnable = !TOTPRequired;
            ShowDisable = TOTPRequired;
            // "force" gives REQUIRES in red and "suggest" gives SUGGESTS in red; anything else
            // gives lowercase "suggests" in the theme foreground brush, or gray if that resource
            // is missing or not a SolidColorBrush.
            if (MainWindow.Options.IsOptionEqual("CentralHost.ForceMFA", "force"))
            {
                MFAForceText = "REQUIRES";
                MFAForceBrush = System.Windows.Media.Brushes.Red;
            }
            else if (MainWindow.Options.IsOptionEqual("CentralHost.ForceMFA", "suggest"))
            {
                MFAForceText = "SUGGESTS";
                MFAForceBrush = System.Windows.Media.Brushes.Red;
            }
            else
            {
                MFAForceText = "suggests";
                MFAForceBrush = (System.Windows.Application.Current.TryFindResource("MainContentControl.Default.Foreground") as System.Windows.Media.SolidColorBrush) ?? System.Windows.Media.Brushes.Gray;
            }
        }

        private void Button_Click_Enable(object sender, RoutedEventArgs e)
        {
            // A stored secret of "" or "none" counts as no MFA; any other value blocks generating
            // a new one.
            if ((MainWindow.Keys.TOTPSecret != "" && MainWindow.Keys.TOTPSecret != "none"))
            {
                MessageBox.Show("MFA already enabled for this instance");
                return;
            }

            if (!MainWindow.ConfirmSensitive())
            {
                return;
            }

            // Both buttons hide while the QR shows; only a successful Confirm or a reload brings
            // one back.
            ShowEnable = false;
            ShowDisable = false;
            ShowCode = true;


            // Key length comes from Consts.OTPByteLengthDefault; Base32 is the secret encoding the
            // otpauth URI and Totp below both use.
            byte[] key = KeyGeneration.GenerateRandomKey(Consts.OTPByteLengthDefault);
            TOTPSecret = Base32Encoding.ToString(key);
            var machineName = Environment.MachineName;
            var uriString = $"otpauth://totp/{Uri.EscapeDataString(machineName)}?secret={TOTPSecret}&issuer={Uri.EscapeDataString("TechIDManager")}";
            QrCode.Source = QRGen.Generate(uriString);
            // The tooltip carries the full URI, so the secret can be read by hovering as well as
            // by scanning.
            QrCode.ToolTip = uriString;
        }

        private void Button_Click_Disable(object sender, RoutedEventArgs e)
        {
            if (!MainWindow.ConfirmSensitive())
                return;

            // The store is cleared first, then the bound state returns to the not-enabled layout
            // and MainWindow is told with both flags false.
            MainWindow.Keys.RemoveTOTP();
            TOTPRemovalCode = "";
            TOTPRequired = false;
            ShowCode = false;
            ShowEnable = true;
            ShowDisable = false;

            MainWindow.HandleMFAForcing(false, false);
        }

        private void Button_Click_Confirm(object sender, RoutedEventArgs e)
        {
            // VerificationWindow(1, 1) accepts the code for the current time step or one step
            // either side, allowing for small clock differences.
            var totp = new Totp(Base32Encoding.ToBytes(TOTPSecret));
            bool result = totp.VerifyTotp(ConfirmTextBox.Text, out _, new VerificationWindow(1, 1));
            if (result)
            {
                //Generate random pass for removal:
                var removalCodeGenerator = new PasswordGenerator(new PasswordCriteria { Length = 12, IncludeDashes = false, IncludeLowerCase = true, IncludeNumbers = true, IncludeSimilarCharacters = false, IncludeSymbols = false, IncludeUpperCase = false });
                TOTPRemovalCode = removalCodeGenerator.CreatePassword(0).ToLower();
                TOTPRequired = true;

                // Saved only after a correct code, so a wrong code leaves Keys untouched and the
                // QR stays up for another try.
                MainWindow.Keys.SavePP(true, TOTPSecret, TOTPRemovalCode);
                MainWindow.RecordMFAVerified();
                ShowCode = false;
                ShowEnable = false;
                ShowDisable = true;
            }
            else
            {
                MessageBox.Show("WRONG!!! MFA NOT ENABLED!" + System.Environment.NewLine +
                         System.Environment.NewLine + "Check the times on this computer and the MFA device.");
            }
            // Runs after either outcome, with the second argument true here against false in
            // Button_Click_Disable.
            MainWindow.HandleMFAForcing(false, true);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshOnLoad();
        }
    }
}
