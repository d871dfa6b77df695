/*
 * Shows a lock screen whose embedded auth control must succeed before the main window unlocks.
 * Show picks how strict that auth control is, prepares it and sets the reason text. The OKClick
 * command passes its parameter to OKClicked, which acts on an AuthResult by resetting and exiting,
 * unlocking the main window, or doing nothing, and logs any other sender.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for LockControl.xaml
    /// </summary>
    public partial class LockControl : UserControl
    {
        /// <summary>
        /// Cast once at construction from Application.Current.MainWindow, so the control expects
        /// that window to already exist as a MainWindow.
        /// </summary>
        private readonly MainWindow MainWindow = (MainWindow)Application.Current.MainWindow;
        public SimpleCommand OKClick { get; set; }
        public string LockReason
        {
            get { return (string)GetValue(LockReasonProperty); }
            set { SetValue(LockReasonProperty, value); }
        }
        public static readonly DependencyProperty LockReasonProperty =
            DependencyProperty.Register("LockReason", typeof(string), typeof(LockControl), new PropertyMetadata(""));

        public LockControl()
        {
            // The command is created before InitializeComponent so bindings to OKClick find a
            // non-null command when XAML first reads it.
            OKClick = new SimpleCommand(OKClicked);
            InitializeComponent();
        }

        public void Show(string Reason = "", bool requireFullAuth = false)
        {
            // Full MFA when requireFullAuth is set; otherwise NoMFAAllowed once the main window
            // has signed in, and AllowFirstTime before that.
            authcontrol.Context = requireFullAuth ? AuthContext.MFA : (MainWindow.HasSignedIn ? AuthContext.NoMFAAllowed : AuthContext.AllowFirstTime);
            authcontrol.Showing();

            LockReason = Reason;
        }


        private void OKClicked(object sender)
        {
            if (sender is AuthResult result)
            {
                // No return follows the reset call, so if RunResetAndExit comes back and the
                // result is also verified, the screen still unlocks below.
                if (result.IsResetting)
                {
                    MainWindow.RunResetAndExit();
                }

                if (result.Verified)
                {
                    MainWindow.UnlockScreen(result);
                    return;
                }
            }
            else
            {
                // A sender that is not an AuthResult, null included, is only logged at debug level
                // and the screen stays locked.
                MainWindow.LogMessage($"AuthControl returned AuthResult with unusual state: it doesn't work. Culprit: {sender}.", BasicLogger.LogLevels.Debug);
            }
        }
    }
}
