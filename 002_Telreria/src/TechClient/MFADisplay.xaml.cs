/*
 * Shows a one-time code derived from a second-factor secret and keeps it current while the control
 * is visible. A secret set through SecondFactor goes to the view model, which tries to build an
 * OTPAuth from it and then starts or stops a one-second dispatcher timer. Visibility changes on
 * the root element also start or stop that timer. Each tick refreshes the remaining seconds and
 * recomputes the code near the edges of the code's window. Clicking the code copies it to the
 * clipboard and shows a short note that a one-shot timer clears.
 */
using System;
using System.Windows;
using System.Windows.Automation.Text;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using static Telreria.TechClient.MinutesAgo;
using System.Timers;
using System.Runtime;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for MFADisplay.xaml
    /// </summary>
    public partial class MFADisplay : UserControl
    {
        public string SecondFactor
        {
            get { return (string)GetValue(SecondFactorProperty); }
            // This setter only runs for code calls; bindings and styles go through SetValue, so
            // OnSetSecondFactor repeats the hand-off to the view model.
            set { VM.Secret = value; SetValue(SecondFactorProperty, value); }
        }
        public static readonly DependencyProperty SecondFactorProperty =
            DependencyProperty.Register("SecondFactor", typeof(string), typeof(MFADisplay), new PropertyMetadata("", OnSetSecondFactor));
        private static void OnSetSecondFactor(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (sender is MFADisplay me)
            {
                string sf = args.NewValue as string;
                // A null new value leaves the view model's secret unchanged.
                if (sf != null)
                {
                    me.VM.Secret = sf;
                }
            }
        }
        public MFADisplayViewModel VM { get; private set; }

        public MFADisplay()
        {
            // The view model must exist before InitializeComponent, because bindings and the
            // SecondFactor callback can reach VM during it.
            VM = new MFADisplayViewModel();
            InitializeComponent();
        }
        private void MFADisplayRoot_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // e.NewValue is the new IsVisible value, so the timer is asked to run when the control
            // appears and to stop when it hides.
            VM?.RunTimer((bool)e.NewValue);
        }



        private void SetTempSFNote(string note)
        {
            VM.SecondFactorNote = note;
            // A one-shot timer (AutoReset false) clears the note once, 1000 ms later; its Elapsed
            // handler runs on a thread-pool thread, not the dispatcher.
            System.Timers.Timer timer = new(1000)
            {
                AutoReset = false,
            };
            timer.Elapsed += new ElapsedEventHandler((timerSender, timerE) =>
            {
                VM.SecondFactorNote = "";
            });
            timer.Start();
        }

        /// <summary>
        /// Holds the secret, the OTPAuth built from it, the current code and its remaining seconds,
        /// and owns the lazily created timer that refreshes them.
        /// </summary>
        public class MFADisplayViewModel : ViewModelBase
        {
            private bool hasSecondFactor = false;
            private string tooltipMessage = "OTP Code";
            private string secret = "";
            private string otpcode = "";
            private OTPAuth? otpAuth = null;
            /// <summary>
            /// Time the code was last computed; MinValue means never, which makes the first tick
            /// compute a code instead of reading remaining seconds.
            /// </summary>
            private DateTime otpTime = DateTime.MinValue;
            private int? validSeconds = null;
            private DispatcherTimer? CheckOTPExpiryTimer;
            private string secondFactorNote = "";

            public bool HasSecondFactor { get { return hasSecondFactor; } set { SetProperty(ref hasSecondFactor, value); } }
            /// <summary>
            /// Unlike most properties here, TooltipMessage and SecondFactorNote store the value
            /// without raising a change notification.
            /// </summary>
            public string TooltipMessage { get { return tooltipMessage; } set { tooltipMessage = value; } }
            public string Secret
            {
                get { return secret; }
                set
                {
                    try
                    {
                        SetProperty(ref secret, value);
                        // HasSecondFactor only reflects whether the secret is non-empty; a secret
                        // that TryCreateAuth cannot parse leaves it true with OTPAuth null, which
                        // RunTimer treats like no secret.
                        HasSecondFactor = !string.IsNullOrEmpty(secret);
                        if (HasSecondFactor)
                        {
                            var test = OTPAuth.TryCreateAuth(secret);
                            if (test != null)
                            {
                                OTPAuth = test;
                            }
                            else
                            {
                                OTPAuth = null;
                            }
                        }
                        else
                        {
                            OTPAuth = null;
                        }
                    }
                    catch (Exception)
                    {
                        // On any exception the secret is reset to empty; the error note is set
                        // only when HasSecondFactor was already true, i.e. the failure came after
                        // a non-empty secret was recorded.
                        SetProperty(ref secret, "");
                        if (HasSecondFactor)
                        {
                            SecondFactorNote = "Error Decoding Second Factor Secret.";
                        }
                        HasSecondFactor = false;
                        OTPAuth = null;
                    }
                    // Runs with HasSecondFactor rather than visibility, so a new secret starts the
                    // timer even while hidden, until the next visibility change stops it.
                    RunTimer(HasSecondFactor);
                }
            }

            public OTPAuth? OTPAuth { get { return otpAuth; } set { SetProperty(ref otpAuth, value); } }
            public int? ValidSeconds { get { return validSeconds; } set { SetProperty(ref validSeconds, value); } }
            public string OTPCode { get { return otpcode; } set { SetProperty(ref otpcode, value); } }
            public string SecondFactorNote { get { return secondFactorNote; } set { secondFactorNote = value; } }
            private void UpdateOTPCode()
            {
                otpTime = DateTime.Now;
                // With no OTPAuth the code becomes an empty string.
                OTPCode = OTPAuth?.ComputeCode() ?? "";
            }
            /// <summary>
            /// Only TOTP secrets run the one-second timer. Any other kind, or a missing OTPAuth,
            /// stops the timer and clears the code. The code is computed right away when the
            /// timer is asked to run, so the display does not wait for the first tick.
            /// </summary>
            public void RunTimer(bool doRun = false)
            {
                if (OTPAuth?.IsTOTP ?? false)
                {
                    // The timer is built once and reused, so the Tick handler is attached only
                    // once however often RunTimer is called.
                    if (CheckOTPExpiryTimer == null)
                    {
                        CheckOTPExpiryTimer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 1) };
                        CheckOTPExpiryTimer.Tick += CheckOTPExpiry;
                    }
                    if (!doRun)
                    {
                        CheckOTPExpiryTimer.Stop();
                        return;
                    }
                    else
                    {
                        if (!CheckOTPExpiryTimer.IsEnabled) CheckOTPExpiryTimer.Start();
                        UpdateOTPCode();
                    }
                }
                else
                {
                    CheckOTPExpiryTimer?.Stop();
                    OTPCode = "";
                }
            }
            private void CheckOTPExpiry(object? sender, EventArgs e)
            {
                if (otpTime == DateTime.MinValue)
                {
                    UpdateOTPCode();
                    return;
                }
                //calculate new validseconds
                ValidSeconds = OTPAuth?.RemainingSeconds ?? 3;
                // Example: RemainingSeconds 29 gives 28 < 29, recompute; 15 leaves the code as is;
                // 1 gives 1 < 2, recompute.
                if (28 < ValidSeconds || ValidSeconds < 2)
                {
                    UpdateOTPCode();
                }
                return;
            }
        }

        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Copies whatever OTPCode holds, which is an empty string when no code is available.
            Clipboard.SetDataObject(VM.OTPCode);
            SetTempSFNote("Copied OTP Code");
        }
    }
}
