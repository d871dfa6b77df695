/*
 * Shows a modal passphrase prompt and turns what its authentication control submits into an
 * AuthResult for the caller. The static helpers pick a mode: login, authorization, or a plain
 * query without verification. ShowPassPhrasePopup builds the window, shows it and returns
 * AuthResult only when the dialog closes with true. The OK command verifies the passphrase when
 * RequiresAuth is set, and the Cancel command clears the result.
 */
using System.Windows;

namespace Telreria.TechClient {
    /// <summary>
    /// Interaction logic for getPassPhrase.xaml
    /// </summary>
    public partial class GetPassPhrase : Window {
        /// <summary>
        /// Defaults to Confirm; ShowPassPhrasePopup assigns it after the constructor, and so after
        /// InitializeComponent, has run.
        /// </summary>
        public static readonly DependencyProperty ContextProperty = DependencyProperty.Register(nameof(Context), typeof(AuthContext), typeof(GetPassPhrase), new PropertyMetadata(AuthContext.Confirm));
        /// <summary>
        /// Message and Prompt register no default, so they start as null. The setters below replace
        /// null or empty text with fixed wording, but only when the value goes through those
        /// setters, as it does in the constructor.
        /// </summary>
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(nameof(Message), typeof(string), typeof(GetPassPhrase));
        public static readonly DependencyProperty PromptProperty = DependencyProperty.Register(nameof(Prompt), typeof(string), typeof(GetPassPhrase));
        public SimpleCommand OKClick { get; set; } = null;
        public SimpleCommand CancelClick { get; set; } = null;
        public AuthResult? AuthResult { get; private set; } = null;
        public bool IsLogin { get; private set; } = false;
        public bool CheckResetMFA { get; set; } = false;
        public bool RequiresAuth { get; private set; } = true;

        public AuthContext Context {
            get { return (AuthContext)GetValue(ContextProperty); }
            set { SetValue(ContextProperty, value); }
        }
        public string Message {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, string.IsNullOrEmpty(value) ? "Welcome" : value); }
        }
        public string Prompt {
            get { return (string)GetValue(PromptProperty); }
            set { SetValue(PromptProperty, string.IsNullOrEmpty(value) ? "Enter PassPhrase" : value); }
        }

        /// <summary>
        /// Login mode requires authentication and turns the reset-MFA check on;
        /// QueryNonAuthPassword turns authentication off, so its result is never marked Verified.
        /// </summary>
        public static AuthResult? ShowLoginPopup(bool isLogin = false, AuthContext context = AuthContext.Confirm) {
            return ShowPassPhrasePopup(true, true, isLogin, null, null, context);
        }
        public static AuthResult? ShowAuthorizationPopup(string? message = null, string? prompt = null, AuthContext context = AuthContext.Confirm) {
            return ShowPassPhrasePopup(true, false, false, message, prompt, context);
        }
        public static AuthResult? QueryNonAuthPassword(string? message = null, string? prompt = null) {
            return ShowPassPhrasePopup(false, false, false, message, prompt);
        }
        public static AuthResult? ShowPassPhrasePopup(bool requiresAuth = true, bool checkResetMFA = false, bool isLogin = false, string? message = null, string? prompt = null, AuthContext context = AuthContext.Confirm) {
            GetPassPhrase passPhrase = new(requiresAuth, checkResetMFA, isLogin, message, prompt) {
                Context = context,
            };
            // Any result other than true, including closing the window, gives null.
            if (passPhrase.ShowDialog() != true) {
                return null;
            }
            return passPhrase.AuthResult;
        }

        public GetPassPhrase(bool requiresAuth = true, bool checkResetMFA = false, bool isLogin = false, string? message = null, string? prompt = null) {
            Message = message;
            Prompt = prompt;
            RequiresAuth = requiresAuth;
            CheckResetMFA = checkResetMFA;
            IsLogin = isLogin;

            // Created before InitializeComponent so that anything bound to them while it runs
            // finds them set.
            OKClick = new(OKClicked);
            CancelClick = new(CancelClicked);
            InitializeComponent();
            Icon = ((App)Application.Current).IconImage;
        }

        /// <summary>
        /// With RequiresAuth, a skipped second factor means only the passphrase is checked, through
        /// temporary keys; otherwise KeysAES.CheckAuth handles the full result. A verified or
        /// non-auth result is copied into a new AuthResult. A login reset yields one that carries
        /// only IsResetting. Any other outcome still closes with true but leaves AuthResult null,
        /// so the caller sees the same null as a cancel.
        /// </summary>
        private void OKClicked(object parameter) {
            if (parameter is AuthResult result) {
                if (RequiresAuth && result.MFASkipped) {

                    result.Verified = KeysAES.CreateTempKeys("", "").TempAuthPassOnly(result.Password ?? "");

                } else if (RequiresAuth) {
                    KeysAES.CheckAuth(result);
                }

                if (!RequiresAuth || result.Verified) {
                    AuthResult = new() {
                        Password = result.Password,
                        SecondFactorCode = result.SecondFactorCode,
                        MFASkipped = result.MFASkipped,
                        Verified = RequiresAuth && result.Verified
                    };
                } else if (IsLogin && result.IsResetting) {
                    AuthResult = new() {
                        IsResetting = true
                    };
                }
                DialogResult = true;
            } else {
                // A parameter that is not an AuthResult is logged at debug level, and the dialog
                // closes with false.
                MainWindow.LogMessage($"AuthControl returned AuthResult with unusual state: it doesn't work. Culprit: {parameter}.", BasicLogger.LogLevels.Debug);
                DialogResult = false;
            }
        }
        private void CancelClicked(object parameter) {
            AuthResult = null;
            DialogResult = false;
        }
    }
}
