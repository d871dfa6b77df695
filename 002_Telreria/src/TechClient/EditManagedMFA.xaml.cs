/*
 * Edits the second factor, an OTP URI or secret, of one managed account. The constructor copies
 * the account twice. OriginalAccount stays as the baseline for change detection and the old-value
 * copy buttons, while EditedAccount receives every new SecondFactorValue through the property's
 * change callback. OK checks for a change, a live connection and a valid OTP value before exposing
 * the value in NewSecondFactor. Cancel and the Closing handler share the PreventClosing flag, so
 * abandoning changes needs confirmation.
 */
using Microsoft.Win32;
using QRCoder;
using Telreria.Events;
using Telreria.Unencrypted;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for EditManagedMFA.xaml
    /// </summary>
    public partial class EditManagedMFA : NoMinMaxWindow
    {

        /// <summary>
        /// PreventClosing is set true only when the user refuses to abandon changes, and stays true
        /// until OK or Cancel clears it. OkPressed marks an accepted close so the Closing handler
        /// lets it through.
        /// </summary>
        private bool PreventClosing, OkPressed;
        private MainWindow MainWindow;


        public static readonly DependencyProperty IsEditingProperty = DependencyProperty.Register(nameof(IsEditing), typeof(bool), typeof(EditManagedMFA), new PropertyMetadata(false));
        public bool IsEditing
        {
            set { SetValue(IsEditingProperty, value); }
            get => (bool)GetValue(IsEditingProperty);
        }
        /// <summary>
        /// Static initializers run in textual order, so this field must stay above the registration
        /// below. If moved after it, the metadata would receive a null callback and edits would no
        /// longer reach EditedAccount or the copy flags.
        /// </summary>
        private static System.Windows.PropertyChangedCallback SecondFactorChangedCallback = SecondFactorPropertyChanged;
        public static readonly DependencyProperty SecondFactorValueProperty = DependencyProperty.Register(nameof(SecondFactorValue), typeof(string), typeof(EditManagedMFA), new PropertyMetadata("", SecondFactorChangedCallback));
        public string SecondFactorValue
        {
            set { SetValue(SecondFactorValueProperty, value); }
            get => (string)GetValue(SecondFactorValueProperty);
        }
        private static void SecondFactorPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (sender is EditManagedMFA dialog) { dialog.SecondFactorChanged((string)args.NewValue, (string)args.OldValue); }
        }
        public static readonly DependencyProperty UserNameValueProperty = DependencyProperty.Register(nameof(UserNameValue), typeof(string), typeof(EditManagedMFA), new PropertyMetadata(""));
        public string UserNameValue
        {
            set { SetValue(UserNameValueProperty, value); }
            get => (string)GetValue(UserNameValueProperty);
        }
        public static readonly DependencyProperty ErrorTextProperty = DependencyProperty.Register(nameof(ErrorText), typeof(string), typeof(EditManagedMFA), new PropertyMetadata(""));
        public string ErrorText
        {
            set { SetValue(ErrorTextProperty, value); }
            get => (string)GetValue(ErrorTextProperty);
        }

        public static readonly DependencyProperty IsOTPCopyableProperty = DependencyProperty.Register(nameof(IsOTPCopyable), typeof(bool), typeof(EditManagedMFA), new PropertyMetadata(false));
        public bool IsOTPCopyable
        {
            set { SetValue(IsOTPCopyableProperty, value); }
            get => (bool)GetValue(IsOTPCopyableProperty);
        }
        public static readonly DependencyProperty IsNewOTPCopyableProperty = DependencyProperty.Register(nameof(IsNewOTPCopyable), typeof(bool), typeof(EditManagedMFA), new PropertyMetadata(false));
        public bool IsNewOTPCopyable
        {
            set { SetValue(IsNewOTPCopyableProperty, value); }
            get => (bool)GetValue(IsNewOTPCopyableProperty);
        }

        /// <summary>
        /// Defaults to true, but the constructor and each OK press replace it with a fresh
        /// connection check.
        /// </summary>
        public static readonly DependencyProperty IsOnlineProperty = DependencyProperty.Register(nameof(IsOnline), typeof(bool), typeof(EditManagedMFA), new PropertyMetadata(true));
        public bool IsOnline
        {
            set { SetValue(IsOnlineProperty, value); }
            get => (bool)GetValue(IsOnlineProperty);
        }

        /// <summary>
        /// The null-conditional passes null to the validator when OriginalAccount is not yet set.
        /// </summary>
        private void CheckOTPCopyable()
        {
            IsOTPCopyable = OTPAuth.ValidateOTPUri(OriginalAccount?.SecondFactor);
        }

        private void CheckNewOTPCopyable()
        {
            IsNewOTPCopyable = OTPAuth.ValidateOTPUri(SecondFactorValue);
        }

        public UnencryptedManagedAccount OriginalAccount { get; private set; }
        public UnencryptedManagedAccount EditedAccount { get; private set; }

        public string NewSecondFactor { get; private set; } = "";


        public EditManagedMFA(UnencryptedManagedAccount account)
        {
            Closing += EditManagedMFA_Closing;

            MainWindow = (MainWindow)Application.Current.MainWindow;
            IsOnline = MainWindow.TechIDHost.CheckConnection(false);


            IsEditing = true;
            OriginalAccount = new UnencryptedManagedAccount(account);
            EditedAccount = new UnencryptedManagedAccount(account);
            // Assigned after both copies exist, because a changed value fires SecondFactorChanged,
            // which writes into EditedAccount. If the value equals the property's current one, no
            // callback runs, so the copy flags are computed explicitly below.
            SecondFactorValue = OriginalAccount.SecondFactor;

            CheckOTPCopyable();
            CheckNewOTPCopyable();
            // OTPField is created by InitializeComponent, so it can only be focused after that
            // call.
            InitializeComponent();
            Icon = (Application.Current as App).IconImage;
            OTPField.Focus();
            
        }

        /// <summary>
        /// Both copy flags are rechecked on every change, so the new OTP button follows the entered
        /// value.
        /// </summary>
        private void SecondFactorChanged(string newValue, string oldValue)
        {
            EditedAccount.SecondFactor = SecondFactorValue;
            CheckOTPCopyable();
            CheckNewOTPCopyable();

        }

        private void OK(object sender, RoutedEventArgs e)
        {
            (sender as Button)?.Focus();

            ErrorText = "";
            NewSecondFactor = "";
            // An unchanged value closes the dialog as not accepted with NewSecondFactor empty, the
            // same outcome Cancel gives.
            if (!AccountDetailsChanged())
            {
                PreventClosing = false;
                DialogResult = false;
                return;

            }

            // When offline, the dialog stays open with no error text; only the refreshed IsOnline
            // changes.
            IsOnline = MainWindow.TechIDHost.CheckConnection(false);
            if (!IsOnline)
            {
                return;
            }

            // An empty value skips validation, so clearing the second factor is accepted; any
            // other value must pass OTPAuth.ValidateOTPUri.
            if (SecondFactorValue != "" && !OTPAuth.ValidateOTPUri(SecondFactorValue))
            {
                ErrorText = "OTP uri or secret is invalid.";
                return;
            }


            NewSecondFactor = SecondFactorValue;
            
            PreventClosing = false;

            OkPressed = true;
            DialogResult = true;
        }

        private bool AccountDetailsChanged()
        {
            return SecondFactorValue != OriginalAccount.SecondFactor;
        }

        private void EditManagedMFA_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A close started by OK or Cancel already has a DialogResult, so it goes ahead without
            // a second prompt.
            if (OkPressed || DialogResult.HasValue)
                return;

            // Once the user has refused to abandon changes, later closes are blocked at once
            // without asking again, until OK or Cancel resets the flag.
            if (PreventClosing)
            {
                e.Cancel = true;
                return;
            }

            // Any other close runs Cancel, which may ask for confirmation. The PreventClosing
            // value it leaves then decides whether the close is cancelled.
            Cancel(CancelButton, new RoutedEventArgs());

            e.Cancel = PreventClosing;

        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            CancelButton.Focus();

            // The question is asked only when SecondFactorValue differs from the original.
            // Answering No keeps the dialog open and sets PreventClosing.
            if (AccountDetailsChanged() && (System.Windows.MessageBox.Show("Abandon changes to this credential?", "Cancel Edits?", MessageBoxButton.YesNo) == MessageBoxResult.No))
            {
                PreventClosing = true;
                return;
            }

            PreventClosing = false;
            NewSecondFactor = "";
            DialogResult = false;
        }

        private void ButtonSuggest_Click(object sender, RoutedEventArgs e)
        {
        }

        private void CopyNewOTP(object sender, RoutedEventArgs e)
        {
            // Usage is recorded against OriginalAccount even though the code copied is
            // EditedAccount's.
            MainWindow.PostUsage<UnencryptedManagedAccount>(OriginalAccount, Consts.UsageType.CopyOTP);
            Clipboard.SetDataObject(EditedAccount?.OTPCode);
        }

        private void CopyOldOTP(object sender, RoutedEventArgs e)
        {
            MainWindow.PostUsage<UnencryptedManagedAccount>(OriginalAccount, Consts.UsageType.CopyOTP);
            Clipboard.SetDataObject(OriginalAccount?.OTPCode);
        }
        private void CopyNewSecret(object sender, RoutedEventArgs e)
        {
            // Usage is recorded only when the secret being copied is still the saved one; a newly
            // entered secret is copied without a usage post.
            if (OriginalAccount.SecondFactor == SecondFactorValue)
            {
                MainWindow.PostUsage<UnencryptedManagedAccount>(OriginalAccount, Consts.UsageType.CopyOTPSecret);
            }
            Clipboard.SetDataObject(SecondFactorValue);
        }

        private void CopyOldSecret(object sender, RoutedEventArgs e)
        {
            MainWindow.PostUsage<UnencryptedManagedAccount>(OriginalAccount, Consts.UsageType.CopyOTPSecret);
            Clipboard.SetDataObject(OriginalAccount.SecondFactor);
        }

        private void CaptureMFAQR(object sender, RoutedEventArgs e)
        {
            // Clearing first makes the next assignment a real change even when the QR yields the
            // current value. The change callback then runs again and refreshes EditedAccount and
            // the copy flags.
            SecondFactorValue = "";
            SecondFactorValue = OTPAuth.GrabQR();
        }

        private void CopyDomainName(object sender, RoutedEventArgs e)
        {
            // These copy handlers read OriginalAccount directly and post no usage.
            Clipboard.SetDataObject(OriginalAccount.DomainName);
        }

        private void CopyMachineName(object sender, RoutedEventArgs e)
        {
            Clipboard.SetDataObject(OriginalAccount.MachineName);
        }
        private void CopyFriendlyName(object sender, RoutedEventArgs e)
        {
            Clipboard.SetDataObject(OriginalAccount.FriendlyName);
        }
        private void CopyRmmName(object sender, RoutedEventArgs e)
        {
            Clipboard.SetDataObject(OriginalAccount.RmmName);
        }
        private void CopyAgentType(object sender, RoutedEventArgs e)
        {
            Clipboard.SetDataObject(OriginalAccount.AgentType);
        }
        private void CopyAccountLeaf(object sender, RoutedEventArgs e)
        {
            Clipboard.SetDataObject(OriginalAccount.AccountLeaf);
        }
        private void CopyStatus(object sender, RoutedEventArgs e)
        {
            Clipboard.SetDataObject(OriginalAccount.Status);
        }
    }
}
