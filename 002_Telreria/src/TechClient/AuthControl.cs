/*
 * Hosts a sign-in and confirmation panel that checks a passphrase and, when MainWindow says it is
 * due for the current Context, a time-based MFA code against a temporary key set. OKClicked moves
 * the panel through its stages: unlock-only, passphrase, then MFA. Each stage either completes,
 * moves on, or records a failure. Completion, cancel and reset all clear the entries and recreate
 * the key set before running OKCommand or CancelCommand. Failed attempts feed a one-minute
 * throttle that a one-second timer lifts. Showing resets the panel before display, and SetFocus
 * shows the prompt and input for the current stage.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telreria.TechClient
{
    public partial class AuthControl : UserControl
    {
        public const string MessageDefault = "Welcome";
        public const string PromptDefault = "Enter PassPhrase";
        public const string PromptMFA = "Enter MFA Code";

        public const string OKTextDefault = "OK";

        public const string SignInText = "SIGN IN";
        public const string UnlockText = "UNLOCK";

        public const string CapsLockOnText = "CapsLock is On.";

        /// <summary>
        /// Registered with a change callback, so the OK button text follows this value whether it
        /// is set through the wrapper or by a binding.
        /// </summary>
        public static readonly DependencyProperty RequiresAuthProperty =
            DependencyProperty.Register("RequiresAuth", typeof(bool), typeof(AuthControl),
                new PropertyMetadata(false, RequiresAuthPropertyChanged));

        public bool RequiresAuth 
        { 
            get => (bool)GetValue(RequiresAuthProperty);
            set 
            { 
                SetValue(RequiresAuthProperty, value);
                RequiresAuthChanged(value);
            }
        }

        /// <summary>
        /// WPF calls this for every change of RequiresAuth; the type test ignores any other owner.
        /// </summary>
        private static void RequiresAuthPropertyChanged(DependencyObject ac, DependencyPropertyChangedEventArgs args)
        {
            if (ac is AuthControl a)
            {
                a.RequiresAuthChanged((bool)args.NewValue);
            }
        }

        private void RequiresAuthChanged(bool a)
        {
            UpdateOKText();
        }

        /// <summary>
        /// When true, a passphrase accepted for a user with MFA is first checked with
        /// MainWindow.IsMFAResetApproved before the MFA stage.
        /// </summary>
        public static readonly DependencyProperty CheckResetMFAProperty =
            DependencyProperty.Register("CheckResetMFA", typeof(bool), typeof(AuthControl),
                new PropertyMetadata(false));
        public bool CheckResetMFA 
        { 
            get => (bool)GetValue(CheckResetMFAProperty);
            set => SetValue(CheckResetMFAProperty, value); 
        }

        public static readonly DependencyProperty IsLoginProperty =
            DependencyProperty.Register("IsLogin", typeof(bool), typeof(AuthControl),
                new PropertyMetadata(false));

        public bool IsLogin
        {
            get => (bool)GetValue(IsLoginProperty);
            set => SetValue(IsLoginProperty, value);
        }

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string), typeof(AuthControl),
                new PropertyMetadata(MessageDefault));

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            // Only assignments through this wrapper turn null or empty into MessageDefault; values
            // set by a binding or SetValue are stored as given. The same holds for Prompt and
            // OKText.
            set => SetValue(MessageProperty, string.IsNullOrEmpty(value) ? MessageDefault : value);
        }

        public static readonly DependencyProperty PromptProperty =
            DependencyProperty.Register("Prompt", typeof(string), typeof(AuthControl),
                new PropertyMetadata(PromptDefault));

        public string Prompt
        {
            get => (string)GetValue(PromptProperty);
            set => SetValue(PromptProperty, string.IsNullOrEmpty(value) ? PromptDefault : value);
        }

        public static readonly DependencyProperty ReasonProperty =
            DependencyProperty.Register("Reason", typeof(string), typeof(AuthControl),
                new PropertyMetadata(""));

        public string Reason
        {
            get => (string)GetValue(ReasonProperty);
            set => SetValue(ReasonProperty, value);
        }

        /// <summary>
        /// Receives every AuthResult this control produces: sign-ins, button-only unlocks and reset
        /// requests. While it is null those results are dropped, since each call uses ?.
        /// </summary>
        public static readonly DependencyProperty OKCommandProperty =
                    DependencyProperty.Register("OKCommand", typeof(ICommand), typeof(AuthControl)
                    );

        public ICommand? OKCommand
        {
            get => (ICommand?)GetValue(OKCommandProperty);
            set => SetValue(OKCommandProperty, value);
        }

        public static readonly DependencyProperty CancelCommandProperty =
                    DependencyProperty.Register("CancelCommand", typeof(ICommand), typeof(AuthControl)
                    );

        /// <summary>
        /// Executed with a null parameter after the entries are cleared.
        /// </summary>
        public ICommand? CancelCommand
        {
            get => (ICommand?)GetValue(CancelCommandProperty);
            set => SetValue(CancelCommandProperty, value);
        }

        public static readonly DependencyProperty CanCancelProperty =
            DependencyProperty.Register("CanCancel", typeof(bool), typeof(AuthControl),
                new PropertyMetadata(true));

        public bool CanCancel
        {
            get => (bool)GetValue(CanCancelProperty);
            set => SetValue(CanCancelProperty, value);
        }

        public static readonly DependencyProperty OKTextProperty =
            DependencyProperty.Register("OKText", typeof(string), typeof(AuthControl),
                new PropertyMetadata(OKTextDefault));

        public string OKText
        {
            get => (string)GetValue(OKTextProperty);
            set => SetValue(OKTextProperty, string.IsNullOrEmpty(value) ? OKTextDefault : value);
        }

        public static readonly DependencyProperty ErrorTextProperty =
            DependencyProperty.Register("ErrorText", typeof(string), typeof(AuthControl),
                new PropertyMetadata(""));

        public string ErrorText
        {
            get => (string)GetValue(ErrorTextProperty);
            set => SetValue(ErrorTextProperty, value);
        }

        public static readonly DependencyProperty IsThrottledProperty =
            DependencyProperty.Register("IsThrottled", typeof(bool), typeof(AuthControl),
                new PropertyMetadata(false));

        /// <summary>
        /// While true, CanExecute disables OK and Cancel and OKClicked returns early; Throttle sets
        /// it and CheckThrottle clears it.
        /// </summary>
        public bool IsThrottled
        {
            get => (bool)GetValue(IsThrottledProperty);
            set => SetValue(IsThrottledProperty, value);
        }

        public static readonly DependencyProperty ThrottleTextProperty =
            DependencyProperty.Register("ThrottleText", typeof(string), typeof(AuthControl),
                new PropertyMetadata(""));

        public string ThrottleText
        {
            get => (string)GetValue(ThrottleTextProperty);
            set => SetValue(ThrottleTextProperty, value);
        }

        public static readonly DependencyProperty ShowSecondFactorEntryProperty =
            DependencyProperty.Register("ShowSecondFactorEntry", typeof(bool), typeof(AuthControl),
                new PropertyMetadata(false));

        public bool ShowSecondFactorEntry
        {
            get => (bool)GetValue(ShowSecondFactorEntryProperty);
            set => SetValue(ShowSecondFactorEntryProperty, value);
        }

        public static readonly DependencyProperty IsCapsLockOnTextProperty =
            DependencyProperty.Register("IsCapsLockOnText", typeof(string), typeof(AuthControl),
            new PropertyMetadata(""));

        public string IsCapsLockOnText
        {
            get => (string)GetValue(IsCapsLockOnTextProperty);
            set => SetValue(IsCapsLockOnTextProperty, value);
        }
        
        /// <summary>
        /// Temporary key set used to check entries; the constructor and InitializeControlValues
        /// replace it, so the passphrase stored into PP on success goes with it when the control
        /// resets.
        /// </summary>
        private KeysAES TestKeys;
        /// <summary>
        /// Consecutive failures since the last accepted passphrase, throttle expiry or reset;
        /// Throttle compares it with Consts.AuthorizationThrottle.
        /// </summary>
        private int Tries = 0;
        /// <summary>
        /// Ticks once a second at ContextIdle priority while a throttle is active.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer ThrottleTimer;
        /// <summary>
        /// Polls caps lock every 250 ms while focus is inside the control.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer CapsLockOnTimer;

        /// <summary>
        /// MainWindow decides from this context what must be entered.
        /// Callers that don't care leave this at the default.
        /// </summary>
        public static readonly DependencyProperty ContextProperty =
            DependencyProperty.Register("Context", typeof(AuthContext), typeof(AuthControl),
                new PropertyMetadata(AuthContext.Confirm));

        public AuthContext Context
        {
            get => (AuthContext)GetValue(ContextProperty);
            set => SetValue(ContextProperty, value);
        }

        public static readonly DependencyProperty ShowUnlockOnlyProperty =
            DependencyProperty.Register("ShowUnlockOnly", typeof(bool), typeof(AuthControl),
                new PropertyMetadata(false));

        /// <summary>
        /// Has no change callback, so the OK text is refreshed only when assigned through this
        /// wrapper, as Showing and OKClicked do.
        /// </summary>
        public bool ShowUnlockOnly
        {
            get => (bool)GetValue(ShowUnlockOnlyProperty);
            set
            {
                SetValue(ShowUnlockOnlyProperty, value);
                UpdateOKText();
            }
        }

        /// <summary>
        /// Null when the application's main window is missing or is not a MainWindow; callers then
        /// skip logging and MFA recording through ?.
        /// </summary>
        private static MainWindow? Main => Application.Current.MainWindow as MainWindow;

        private AuthRequirement CurrentRequirement(bool? hasMFA = null) =>
            Main?.GetAuthRequirement(Context, hasMFA) ?? AuthRequirement.PassPhraseAndMFA;

        public SimpleCommand OK { get; set; }
        public SimpleCommand Cancel { get; set; }
        public SimpleCommand Reset { get; set; }
        /// <summary>
        /// End time of the active throttle; DateTime.MinValue when none is running.
        /// </summary>
        private DateTime ThrottleTime = DateTime.MinValue;

        private void UpdateOKText()
        {
            // ShowUnlockOnly wins over RequiresAuth: unlock-only gives UNLOCK, otherwise an auth
            // requirement gives SIGN IN, otherwise OK.
            OKText = ShowUnlockOnly ? UnlockText : RequiresAuth ? SignInText : OKTextDefault;
        }

        public static string Version => Consts.Version;

        public AuthControl()
        {
            this.TestKeys = KeysAES.CreateTempKeys("","");
            // OK and Cancel share CanExecute, so both are disabled while throttled; Reset has no
            // predicate and stays usable.
            OK = new SimpleCommand(OKClicked, CanExecute);
            Cancel = new SimpleCommand(CancelClicked, CanExecute);
            Reset = new SimpleCommand(ResetClicked);
            ThrottleTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.ContextIdle);
            ThrottleTimer.Tick += CheckThrottle;
            ThrottleTimer.Interval = new System.TimeSpan(0, 0, 1);
            CapsLockOnTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.ContextIdle);
            CapsLockOnTimer.Tick += IsCapsLockOnTimerCheck;
            CapsLockOnTimer.Interval = new System.TimeSpan(0, 0, 0, 0, 250);
            IsCapsLockOnCheck();
            InitializeComponent();
            // SetFocus runs after InitializeComponent because it uses the named prompt, entry and
            // button elements created there.
            SetFocus();
        }

        private void AuthControl_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering re-applies SetFocus, moving keyboard focus to the input for the current
            // stage.
            SetFocus();
        }

        public void Showing()
        {
            InitializeControlValues();
            // Fields are cleared first, then unlock-only mode is chosen only when auth is
            // required, the context is Unlock and MainWindow reports nothing due; otherwise the
            // passphrase stage shows, since the reset cleared ShowSecondFactorEntry.
            ShowUnlockOnly = RequiresAuth && Context == AuthContext.Unlock
                && CurrentRequirement() == AuthRequirement.None;
            SetFocus();
        }

        private void SetFocus()
        {
            // Stages are tested in order unlock-only, MFA, passphrase; each branch shows only its
            // own prompt and focuses its own input, and the caps lock text is refreshed
            // afterwards.
            if (ShowUnlockOnly)
            {
                PromptTextBlock.Visibility = Visibility.Collapsed;
                MFAPromptTextBlock.Visibility = Visibility.Collapsed;
                OKButton.Focus();
            }
            else if (ShowSecondFactorEntry)
            {
                PromptTextBlock.Visibility = Visibility.Collapsed;
                MFAPromptTextBlock.Visibility = Visibility.Visible;
                MFAEntry.Focus();
            }
            else
            {
                PasswordEntry.Focus();
                PromptTextBlock.Visibility = Visibility.Visible;
                MFAPromptTextBlock.Visibility = Visibility.Collapsed;
            }
            IsCapsLockOnCheck();
        }

        private void InitializeControlValues()
        {
            // Returns the control to the passphrase stage with no error. Throttle state is left
            // alone, so a throttled control stays throttled even though Tries restarts at 0.
            Tries = 0;
            PasswordEntry.Clear();
            MFAEntry.Clear();
            ErrorText = "";
            this.TestKeys = KeysAES.CreateTempKeys("","");
            ShowSecondFactorEntry = false;
            IsCapsLockOnCheck();
        }

        private void AuthComplete(string password, string secondFactorCode, bool verified = false, bool mfaSkipped = false)
        {
            // The result is built from the arguments before InitializeControlValues clears the
            // entries, so the receiver gets the typed values although the fields are empty when
            // OKCommand runs.
            AuthResult authResult = new AuthResult
            {
                Password = password,
                SecondFactorCode = secondFactorCode,
                Verified = verified,
                MFASkipped = mfaSkipped
            };
            InitializeControlValues();
            OKCommand?.Execute(authResult);
        }

        private void AuthComplete(bool verified = false)
        {
            // Both entries are read here as arguments, before the other overload clears them.
            AuthComplete(PasswordEntry.Password, MFAEntry.Text, verified);
        }

        private bool CanExecute(object sender)
        {
            // The sender is ignored; throttling is the only thing that disables the commands.
            if (IsThrottled)
            {
                return false;
            }

            return true;
        }

        private void CheckThrottle(object? sender, System.EventArgs e)
        {
            // Seconds left are rounded up, so 42.3 s remaining shows 43.
            int secondsLeft = ((int)Math.Ceiling((ThrottleTime - DateTime.Now).TotalSeconds));
            ThrottleText = $"Attempt rate exceeded; please try again in {secondsLeft} seconds.";

            // Once the current time passes ThrottleTime, the timer stops, the throttle and Tries
            // are cleared, and the countdown is replaced by a retry message.
            if (DateTime.Now > ThrottleTime)
            {
                ThrottleTimer.Stop();
                ThrottleTime = DateTime.MinValue;
                Tries = 0;
                IsThrottled = false;
                ThrottleText = "Please attempt login again.";
                MainWindow.LogMessage($"CheckThrottle unthrottled {DateTime.Now}.", BasicLogger.LogLevels.Debug);
            }
        }

        private void Throttle(string throttleText = "Attempt rate exceeded; please try again in 1 min.")
        {
            // Counts one failure. The throttle starts only when Tries goes above
            // Consts.AuthorizationThrottle, so with a limit of 3 the fourth consecutive failure
            // locks the commands for one minute. The passed text shows until the first tick
            // replaces it with a countdown.
            Tries++;
            if (Tries > Consts.AuthorizationThrottle)
            {
                ThrottleText = throttleText;
                IsThrottled = true;
                ThrottleTime = DateTime.Now.AddMinutes(1);
                ThrottleTimer.Start();
            }
        }

        private void OKClicked(object? sender)
        {
            // Three paths: unlock-only mode, auth required (MFA stage or passphrase stage), or no
            // auth, which passes the entries on unverified.
            if (ShowUnlockOnly)
            {
                // The requirement is checked again at click time; if anything is due, the control
                // leaves unlock-only mode for the passphrase stage instead of completing.
                var requirement = CurrentRequirement();
                if (requirement == AuthRequirement.None)
                {
                    Main?.LogAuthDecision(Context, "nothing due, unlocked with button");
                    InitializeControlValues();
                    // No credentials are sent; the result is marked verified with both the
                    // passphrase and MFA skipped.
                    OKCommand?.Execute(new AuthResult { Verified = true, PassPhraseSkipped = true, MFASkipped = true });
                    return;
                }

                ShowUnlockOnly = false;
                SetFocus();
            }
            else if (RequiresAuth)
            {
                if (IsThrottled)
                {
                    return;
                }
                else if (ShowSecondFactorEntry)
                {
                    // Only the TOTP code is checked here; the passphrase was accepted in the
                    // previous stage against this same TestKeys.
                    if (TestKeys.VerifyTOTPOnly(MFAEntry.Text))
                    {
                        Main?.RecordMFAVerified();
                        Main?.LogAuthDecision(Context, "PassPhrase and MFA accepted");
                        AuthComplete(true);
                    }
                    else
                    {
                        ErrorText = "MFA code didn't match. Check the times on this computer and the MFA device.";
                        // A wrong code counts toward the throttle like a wrong passphrase.
                        Throttle("Attempt rate exceeded; please try again in 1 min.");
                    }
                }
                else
                {
                    if (TestKeys.TempAuthPassOnly(PasswordEntry.Password))
                    {
                        ErrorText = "";
                        // An accepted passphrase restarts the failure count.
                        Tries = 0;
                        // Save so we can retrieve the passphrase from here if needed.
                        TestKeys.PP = PasswordEntry.Password;
                        TestKeys.Load();

                        // does user have required second factor?
                        if (TestKeys.PPHasTOTP(PasswordEntry.Password))
                        {
                            // Asked with hasMFA true because this user has TOTP. Any answer other
                            // than PassPhraseAndMFA completes at once with no code and MFASkipped
                            // set.
                            if (CurrentRequirement(hasMFA: true) == AuthRequirement.PassPhraseAndMFA)
                            {
                                // was the MFA previously reset?
                                if (CheckResetMFA && MainWindow.IsMFAResetApproved(TestKeys.ClientGuid, TestKeys))
                                {
                                    // An approved reset completes with the loaded keys'
                                    // TOTPRemovalCode as the second factor code.
                                    AuthComplete(PasswordEntry.Password, TestKeys.TOTPRemovalCode, true, false);
                                }

                                // ask for the volatile 2FA
                                ShowSecondFactorEntry = true;
                                SetFocus();
                            }
                            else
                            {
                                Main?.LogAuthDecision(Context, "PassPhrase accepted, MFA not due");
                                AuthComplete(PasswordEntry.Password, "", true, true);
                            }
                        }
                        else
                        {
                            // no second factor, done here.
                            AuthComplete(true);
                        }
                    }
                    else
                    {
                        ErrorText = "Bad PassPhrase.";
                        Throttle("Attempt rate exceeded; please try again in 1 min.");
                    }
                }
            }
            else
            {
                // Without RequiresAuth nothing is checked; the typed values go out with Verified
                // false.
                AuthComplete();
            }
        }

        private void CancelClicked(object? sender)
        {
            InitializeControlValues();
            CancelCommand?.Execute(null);
        }

        private void ResetClicked(object? sender)
        {
            // Only a Yes answer produces a result. It carries IsResetting and no credentials, and
            // goes through the same OKCommand as sign-ins.
            if (AskQuestion.AskYesNo("This will clear all data associated with TechIDClient on this machine." + Environment.NewLine +
                    "This data will be archived into {User}/TelreriaSoftware.bak directory." + Environment.NewLine +
                    "This will make ALL existing credential unreadable to you." + Environment.NewLine +
                    "To use TechIDClient you will have to setup a tech account with the setup wizard on this machine." + Environment.NewLine +
                    "Are you sure you want to do this?", true, "Reset TechIDClient?"))
            {
                InitializeControlValues();
                OKCommand?.Execute(new AuthResult()
                {
                    IsResetting = true
                });
            }
        }

        private void IsCapsLockOnCheck()
        {
            // IsKeyToggled reads the toggle state, so the warning reflects Caps Lock being
            // switched on, not held down.
            IsCapsLockOnText = System.Windows.Input.Keyboard.IsKeyToggled(Key.CapsLock) ? CapsLockOnText : "";
        }

        private void IsCapsLockOnTimerCheck(object? sender, System.EventArgs e)
        {
            IsCapsLockOnCheck();
        }

        /// <summary>
        /// Keeps the caps lock timer from restarting, since GotFocus also bubbles up from each
        /// inner element that gains focus.
        /// </summary>
        bool CheckHasFocus = false;
        private void AuthControlRoot_GotFocus(object sender, RoutedEventArgs e)
        {
            if (!this.CheckHasFocus)
            {
                this.CheckHasFocus = true;
                CapsLockOnTimer.Start();
            }
        }

        private void AuthControlRoot_LostFocus(object sender, RoutedEventArgs e)
        {
            // Polling stops; the last caps lock text stays shown until the next check.
            CheckHasFocus = false;
            CapsLockOnTimer.Stop();
        }
    }
}
