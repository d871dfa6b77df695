/*
 * Runs the tech client's main window. The constructor sets up logging, options, theme and keys,
 * then either runs the first-time setup wizard and Setup at once, or opens locked so that Setup
 * waits for UnlockScreen to accept a verified login. After Setup, a one-minute DispatcherTimer
 * drives refreshes, idle and multifactor locking, and expiry of the short passphrase confirmation;
 * Windows session-lock and suspend events also lock the window. Tab visibility comes from host
 * options held in the CanShow fields and is applied again on unlock, MFA forcing and selection
 * changes. Requests from a named pipe and a websocket are dispatched here, with UI reads
 * marshalled through the Dispatcher and each pipe request recorded as activity without credential
 * values.
 */
using Telreria.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.CodeDom.Compiler;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Options key for the LastMFAVerified timestamp, which is stored as a round-trip ("o")
        /// formatted string.
        /// </summary>
        private const string LastMFAVerifiedOption = "LastMFAVerified";

        /// <summary>
        /// Local option store, created at the start of the constructor. Most properties below wrap
        /// it directly, so they can only be read once the constructor has reached that point.
        /// </summary>
        public Options Options;
        /// <summary>
        /// The tech's key store. RunSetupWizard swaps in a new instance and points
        /// UnencryptedAccount.MainKeys at it, so both go on referring to the same object.
        /// </summary>
        public KeysAES Keys;
        /// <summary>
        /// Separate key store flagged IsVault, handed to UnencryptedAccount.VaultKeys in the
        /// constructor and not replaced by the wizard.
        /// </summary>
        public KeysAES VaultKeys;
        private ThemeWatcher ThemeWatcher;
        /// <summary>
        /// Connection to the central host. CreateCentralHost builds it once; later calls only fill
        /// in a missing public key. It stays null until then, yet CheckForUpdate, the pipe commands
        /// and the socket read it.
        /// </summary>
        public TechIDHost TechIDHost;
        /// <summary>
        /// Pipe server started in WindowSetup; its name includes the Windows user name, so each
        /// user of the computer gets a separate pipe.
        /// </summary>
        private TwoPipeServer twoPipeServer;
        private WebSocketClient socket;

        public bool LoginRequestsPending;
        public bool ElevateRequestsPending;

        #region Options
        /// <summary>
        /// Stored as ints. Only the value 1 reads as true, and setting writes 1 or 0.
        /// </summary>
        public bool ElevateNotificationFlash { get { return Options.GetOptionInt("ElevateNotificationFlash") == 1; } set { Options.SetOptionInt("ElevateNotificationFlash", value ? 1 : 0); } }
        public bool ElevateNotificationToast { get { return Options.GetOptionInt("ElevateNotificationToast") == 1; } set { Options.SetOptionInt("ElevateNotificationToast", value ? 1 : 0); } }
        public bool ElevateNotificationPopup { get { return Options.GetOptionInt("ElevateNotificationPopup") == 1; } set { Options.SetOptionInt("ElevateNotificationPopup", value ? 1 : 0); } }
        public bool ElevateNotificationSound { get { return Options.GetOptionInt("ElevateNotificationSound") == 1; } set { Options.SetOptionInt("ElevateNotificationSound", value ? 1 : 0); } }

        /// <summary>
        /// The property name and the option key differ: the value is kept under
        /// "ElevateSnoozeTimeSeconds".
        /// </summary>
        public int ElevateNotificationSnoozeSeconds { get { return Options.GetOptionInt("ElevateSnoozeTimeSeconds"); } set { Options.SetOptionInt("ElevateSnoozeTimeSeconds", value); } }

        /// <summary>
        /// Each tab visibility getter maps a CanShow flag to Visible or Collapsed. They are read
        /// only when tabs are reset (Setup, unlock, MFA forcing), so a changed flag shows at the
        /// next such pass.
        /// </summary>
        public Visibility ManagedPasswordTabVisibility
        {
            get
            {
                if (!CanShowManagedPasswordTab)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility VaultPasswordTabVisibility
        {
            get
            {
                if (!CanShowVaultPasswordTab)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        public Visibility UserPasswordTabVisibility
        {
            get
            {
                if (!CanShowUserPasswordTab)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        public Visibility MobileTabVisibility
        {
            get
            {
                if (!CanShowMobileTab)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility ImportTabVisibility
        {
            get
            {
                // Import writes into user-owned accounts (tech passwords and
                // the personal vault), so it only applies when such an account
                // type is available.
                if (!CanShowUserPasswordTab && !CanShowVaultPasswordTab)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }


        }

        public Visibility LoginRequestsTabVisibility
        {
            get
            {
                if (!CanShowLoginRequestTab)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility ElevateRequestsTabVisibility
        {
            get
            {
                if (!CanShowElevateRequestTab)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Collapsed while the PipeActivity control is still null, because the null-conditional
        /// yields null and null is not true. Once entries exist, AddPipeActivity makes the tab
        /// visible.
        /// </summary>
        public Visibility PipeActivityTabVisibility
        {
            get
            {
                if (PipeActivity?.HasEntries != true)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        #endregion

        public List<RESTData.AccountLeaf> AccountLeafsManaged = new List<RESTData.AccountLeaf>();
        public List<RESTData.AccountLeaf> AccountLeafsVault = new List<RESTData.AccountLeaf>();
        /// <summary>
        /// Forwards to the shared logger. Messages logged before the constructor creates
        /// basicLogger are dropped by the null-conditional call.
        /// </summary>
        public static void LogMessage(string msg, BasicLogger.LogLevels logLevel = BasicLogger.LogLevels.Unspecified) { basicLogger?.Log(msg, logLevel); }
        public static BasicLogger basicLogger;

        /// <summary>
        /// Usage records waiting to reach the host. PostUsage appends one and starts a send;
        /// TrySendusage removes only the entries whose post succeeded, so failed ones are tried
        /// again on the next post.
        /// </summary>
        public List<LogUsage> LogUsage = new List<LogUsage>();

        public bool MinimizeOnSend { get { return Options.GetOptionInt("MinimizeOnSend") == 1; } set { Options.SetOptionInt("MinimizeOnSend", value ? 1 : 0); } }
        public bool StartCountDownOnFocusChange { get { return Options.GetOptionInt("StartCountDownOnFocusChange") == 1; } set { Options.SetOptionInt("StartCountDownOnFocusChange", value ? 1 : 0); } }

        /// <summary>
        /// Starts at MinValue, so the first CheckRefresh always finds a refresh due.
        /// </summary>
        public DateTime LastRefresh = DateTime.MinValue;
        /// <summary>
        /// Time of the last key press, mouse click or wheel turn inside this app (set by
        /// OnPreProcessInput). It is used only to close the Settings tabs, while idle locking uses
        /// system-wide idle time.
        /// </summary>
        private DateTime LastAppInput = DateTime.Now;
        /// <summary>
        /// Every tab is allowed until LoadOptionsFromHost replaces these flags with the host's
        /// settings during Setup.
        /// </summary>
        public bool CanShowManagedPasswordTab = true;
        public bool CanShowUserPasswordTab = true;
        public bool CanShowVaultPasswordTab = true;
        public bool CanShowLoginRequestTab = true;
        public bool CanShowElevateRequestTab = true;
        public bool CanShowMobileTab = true;
        public bool AllowAccountCaching = true;
        public bool AllowOneTimeShare = true;
        /// <summary>
        /// All three export flags are set from a single host option in LoadOptionsFromHost.
        /// </summary>
        public bool AllowPasswordExportManaged = false;
        public bool AllowPasswordExportTech = false;
        public bool AllowPasswordExportVault = false;

        /// <summary>
        /// Keyboard layout name, captured in the constructor and read again by CheckInputMapping.
        /// </summary>
        public string InputLanguageName = "";
        public string ErrorMessages = "";
        /// <summary>
        /// Set to true by MainWindow_Activated and to false by MainWindow_Deactivated.
        /// </summary>
        public bool CachedIsActive { get; set; } = true;
        /// <summary>
        /// Set by HandleMFAForcing. While true, the timer does not close the Settings tabs, and new
        /// pipe activity does not reveal its tab.
        /// </summary>
        private bool ForcingMFASetup;

        /// <summary>
        /// Compared each timer tick with whole minutes of system idle time; a host value replaces
        /// the local one in LoadOptionsFromHost.
        /// </summary>
        public int IdleLockMinutes { get { return Options.GetOptionInt("IdleLockMinutes"); } set { Options.SetOptionInt("IdleLockMinutes", value); } } // 0 is never
        /// <summary>
        /// Created in Setup. Its Interval also sets the threshold for treating a tick as missed.
        /// </summary>
        private DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Lets UnlockScreen call Setup on every unlock while the post-decryption work runs only
        /// once.
        /// </summary>
        private bool SetupComplete = false;
        private const int SettingsIdleCloseMinutes = 2; // quickly shut tabs when at Settings

        #region Host options
        /// <summary>
        /// The policies that are actually enforced: a central host's value
        /// wins, so a computer that isn't managed falls back to the value
        /// stored on this computer.
        /// </summary>
        public string EffectivePassPhrasePolicy =>
            AuthPolicy.Effective(Options.GetOptionString(Telreria.TechClient.Options.CentralHostOption + "PassPhrasePolicy"),
                                 Options.GetOptionString("PassPhrasePolicy"),
                                 Values.PassPhrasePolicy.Canonical,
                                 "Always");

        /// <summary>
        /// Resolved the same way as the passphrase policy: checked against
        /// Values.MFAPolicy.Canonical, with "OnOpen" passed as the default.
        /// </summary>
        public string EffectiveMFAPolicy =>
            AuthPolicy.Effective(Options.GetOptionString(Telreria.TechClient.Options.CentralHostOption + "MFAPolicy"),
                                 Options.GetOptionString("MFAPolicy"),
                                 Values.MFAPolicy.Canonical,
                                 "OnOpen");

        /// <summary>
        /// When multifactor was last verified on this computer. Persisted so
        /// restarting the client cannot be used to avoid a timed multifactor
        /// requirement.
        /// </summary>
        public DateTime LastMFAVerified
        {
            get
            {
                // RoundtripKind restores the DateTimeKind written by the setter. An unset or
                // unreadable value gives MinValue, which reads as never verified.
                return DateTime.TryParse(Options.GetOptionString(LastMFAVerifiedOption),
                                         CultureInfo.InvariantCulture,
                                         DateTimeStyles.RoundtripKind,
                                         out DateTime value)
                     ? value
                     : DateTime.MinValue;
            }
            // Written with the invariant culture, so reading it back does not depend on the
            // computer's regional settings.
            set { Options.SetOptionString(LastMFAVerifiedOption, value.ToString("o", CultureInfo.InvariantCulture)); }
        }

        /// <summary>True once multifactor has been verified since the client started. Lost on close.</summary>
        public bool MFAVerifiedThisSession { get; private set; }

        /// <summary>
        /// True once this run of the client has been unlocked with its
        /// password.
        /// </summary>
        public bool HasSignedIn { get; private set; }

        /// <summary>
        /// Sets the in-memory session flag and the persisted time together. The timer's timed
        /// multifactor check reads only the persisted time.
        /// </summary>
        public void RecordMFAVerified()
        {
            MFAVerifiedThisSession = true;
            LastMFAVerified = DateTime.Now;
        }

        /// <summary>
        /// What must be shown for an authentication of this context. Pass the
        /// MFA status when it is already known, otherwise the keys' own
        /// requirement is used.
        /// </summary>
        public AuthRequirement GetAuthRequirement(AuthContext context, bool? hasMFA = null)
        {
            // When hasMFA is null, Keys.TOTPRequired is used, so Keys must be loaded. The session
            // flag, last verification and current time go in together, so the answer depends on
            // when it is asked.
            return AuthPolicy.GetRequirement(context,
                                             EffectivePassPhrasePolicy,
                                             EffectiveMFAPolicy,
                                             hasMFA ?? Keys.TOTPRequired,
                                             MFAVerifiedThisSession,
                                             LastMFAVerified,
                                             DateTime.Now);
        }

        public void LogAuthDecision(AuthContext context, string decision)
        {
            // Only the context, the decision, the policy names and a timestamp are written to the
            // log.
            LogMessage($"Auth {context}: {decision} (PassPhrasePolicy={EffectivePassPhrasePolicy}, MFAPolicy={EffectiveMFAPolicy}, LastMFAVerified={LastMFAVerified:o})");
        }
        #endregion

        #region Title and Heading Items

        /// <summary>
        /// Defaults to "USER PASSWORDS" and is recomputed by the Username setter.
        /// </summary>
        public static readonly DependencyProperty UserPasswordTitleProperty = DependencyProperty.Register("UserPasswordTitle", // heading title used for nother user's account passwords
                                                           typeof(string), typeof(MainWindow),
                                                           new PropertyMetadata("USER PASSWORDS"));
        public string UserPasswordTitle
        {
            get { return (string)GetValue(UserPasswordTitleProperty); }
            set { SetValue(UserPasswordTitleProperty, value); }
        }

        public static readonly DependencyProperty UsernameProperty = DependencyProperty.Register("Username", // name of the signed in tech, also sets the password heading
                                                           typeof(string), typeof(MainWindow));
        public string Username
        {
            get { return (string)GetValue(UsernameProperty); }
            set
            {
                SetValue(UsernameProperty, value);
                // For example "tech1" becomes "TECH1'S PASSWORDS", and null or empty restores the
                // default. This runs only through the CLR setter; a binding or SetValue on
                // UsernameProperty does not reach it.
                UserPasswordTitle = string.IsNullOrEmpty(value) ? "USER PASSWORDS" : (value?.ToUpper() + "'S PASSWORDS");
            }
        }

        /// <summary>
        /// False by default, so the lock and settings buttons stay hidden until HandleMFAForcing or
        /// UnlockScreen turns them on.
        /// </summary>
        public static readonly DependencyProperty ShowTopMenuProperty = DependencyProperty.Register("ShowTopMenu", // whether the lock/settings buttons and tabs are shown
                                   typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

        public bool ShowTopMenu
        {
            get { return (bool)GetValue(ShowTopMenuProperty); }
            set { SetValue(ShowTopMenuProperty, value); }
        }

        #endregion

        /// <summary>
        /// Order matters: logging first so later steps can log, then options, then theme (which
        /// reads options), then keys. First run goes through the wizard, WindowSetup and an
        /// immediate Setup; otherwise WindowSetup and the lock screen.
        /// </summary>
        public MainWindow()
        {
            // App decides uniqueness. A second instance returns here with no controls, options or
            // keys set up.
            if (!((App)Application.Current).IsUnique) { return; }

            InputLanguageName = InputLanguageManager.Current.CurrentInputLanguage.Name;

            // log and logviewer setup
            basicLogger = new BasicLogger("TechIDManager", "client", BasicLogger.DefaultLogLevel, Consts.PathForLogs);
            // REST client messages go into the same log as the window's own.
            RESTClient.LoggingFunction = LogMessage;
            logViewer = new LogViewer();
            basicLogger.LogWatcher = logViewer.LogWatcher;
            basicLogger.DeleteLogFile(); // clear out old log so it doesn't just load until rollover

            LogMessage($"Environment:\n" +
                $"\tOSVersion{Environment.OSVersion}\n" +
                $"\tVersion: {Environment.Version}\n" +
                $"\tIs64BitProcess=Is64BitOperatingSystem{Environment.Is64BitProcess}" +
                $"={Environment.Is64BitOperatingSystem}");
            LogMessage($"RuntimeEnvironment:\n" +
                $"\tGetSystemVersion: {RuntimeEnvironment.GetSystemVersion()}\n" +
                $"\tOSDescription: {RuntimeInformation.OSDescription}\n" +
                $"\tFrameworkDescription: {RuntimeInformation.FrameworkDescription}\n" +
                $"\tOSArchitecture: {RuntimeInformation.OSArchitecture}\n" +
                $"\tProcessArchitecture: {RuntimeInformation.ProcessArchitecture}");

            // local options
            Options = new Options(true);
            // A missing or non-positive SendDelay becomes 5. With autoSave off, it is written to
            // disk only at a later Save.
            if (Options.GetOptionInt("SendDelay") <= 0) { Options.SetOptionInt("SendDelay", 5, autoSave: false); };

            //theme setup
            ThemeWatcher = new ThemeWatcher(this);
            // UpdateTheme also applies branding. TechIDHost is still null here, so
            // SetBrandingImage returns before downloading and only images saved earlier are shown.
            UpdateTheme();

            // Initialised before the key stores are created.
            NotificationDispatcher.Initialize(this);

            // Alerts from KeysAES are shown as a plain message box.
            KeysAES.AlertUser = ShowMessageBoxAlert;
            Keys = new KeysAES();
            VaultKeys = new KeysAES { IsVault = true };
            // Static hooks let unencrypted account objects reach both key stores. The lookup
            // lambda reads ManagedPasswords when it is called, which needs InitializeComponent to
            // have run.
            Telreria.Unencrypted.UnencryptedAccount.MainKeys = Keys;
            Telreria.Unencrypted.UnencryptedAccount.VaultKeys = VaultKeys;
            Telreria.Unencrypted.UnencryptedManagedAccount.ManagedAccountLookup = domainId => ManagedPasswords.GetUnencryptedManagedAccountById(domainId);

            // No stored keys means first run. The wizard runs before InitializeComponent, and
            // Setup follows at once because the wizard has just collected the passphrase.
            if (!Keys.KeysExist()) // Run Wizard if first time running
            {
                // A cancelled wizard ends the process with exit code 1.
                if (!RunSetupWizard())
                {
                    Environment.Exit(1);
                }
                WindowSetup();

                // On this path UnlockScreen is not called, so HasSignedIn stays false until the
                // window is next locked and unlocked.
                Setup();
            }
            else
            {
                WindowSetup();
                // Existing keys: start locked. Setup waits for UnlockScreen to receive a verified
                // login.
                LockScreen(reason: "login");
            }
        }

        /// <summary>
        /// Both constructor branches call this exactly once, and InitializeComponent must come
        /// before anything that touches named controls. The pipe server starts here, before Setup,
        /// so early pipe requests meet the locked check in HandlePipeCommand.
        /// </summary>
        public void WindowSetup()
        {
            InitializeComponent();
            RestoreMainWindowSizeAndLocation();
            Closing += OnWindowClosing;

            // HandlePipeCommand marshals UI access through the Dispatcher, so this handler does
            // not need to run on the UI thread.
            twoPipeServer = new TwoPipeServer("TechIDClient-" + Environment.UserName, (message, client) => HandlePipe(message, client));

            // These static subscriptions are removed again in OnWindowClosing.
            SystemEvents.SessionSwitch += OnSessionSwitch;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            InputManager.Current.PreProcessInput += OnPreProcessInput;
        }

        private void OnPreProcessInput(object sender, PreProcessInputEventArgs e)
        {
            // Only key down, mouse down and wheel count. Moving the mouse does not update
            // LastAppInput.
            var routedEvent = e.StagingItem.Input.RoutedEvent;
            if (routedEvent == Keyboard.PreviewKeyDownEvent ||
                routedEvent == Mouse.PreviewMouseDownEvent ||
                routedEvent == Mouse.PreviewMouseWheelEvent)
            {
                LastAppInput = DateTime.Now;
            }
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Only disconnect, logoff and lock cases lock the client. Unlock and connect fall to
            // default, so unlocking Windows leaves the client locked.
            switch (e.Reason)
            {
                case SessionSwitchReason.ConsoleDisconnect:
                case SessionSwitchReason.RemoteDisconnect:
                case SessionSwitchReason.SessionLogoff:
                case SessionSwitchReason.SessionLock:
                    LogMessage($"Session switch: {e.Reason}");
                    // Queued through the Dispatcher so that LockScreen, which changes controls,
                    // runs on the UI thread whichever thread raised the event.
                    Dispatcher.BeginInvoke(new Action(() => LockScreen(reason: "computer locked")));
                    break;
                default:
                    break;
            }
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Only Suspend locks. After resume, the timer's missed-tick check can also lock if
            // ticks were skipped.
            if (e.Mode == PowerModes.Suspend)
            {
                LogMessage("Power mode: Suspend");
                Dispatcher.BeginInvoke(new Action(() => LockScreen(reason: "computer suspended")));
            }
        }

        /// <summary>
        /// Called after a successful Keys.Load, because we need to decrypt a key before running things like CreateCentalhost
        /// </summary>
        public void Setup()
        {

            // Returns at once after the first completed run, because UnlockScreen calls Setup on
            // every unlock.
            if (SetupComplete) return;

            try
            {
                // Decrypts the stored keys. A failure shows a message and exits with code 1,
                // because nothing below can work without them.
                if (!Keys.Load())
                {
                    LogMessage("Failed to load keys? Exiting!", BasicLogger.LogLevels.Fatal);
                    ShowMessageBox("Failed to load keys. Try again or contact Support@helpdesk.example");
                    Environment.Exit(1);
                }
                Keys.CheckMissingUserData();

                // The Username setter also changes the user password heading.
                Username = Keys.TechName;

                // After the wizard, TechIDHost already exists, so this only fills in a missing
                // public key.
                CreateCentralHost(Keys.ClientGuid, Keys.PublicKey);

                // Running this here delays the startup of other processes that depend in Keys decryption, but waiting 2-4 mins is unacceptable.
                StartSocketAsync().Wait();

                // Host options must be loaded before the tabs and the Settings contents are
                // refreshed from them.
                LoadOptionsFromHost();

                UpdateTabsWithHostOptions();
                Settings.ResetContents();

                // isStartup lets a "suggest" setting open the MFA settings tab as well, but only
                // here.
                HandleMFAForcing(isStartup: true);

                #region dispatcherTimer
                // The update check can download an installer and end the process before the steps
                // below run.
                CheckForUpdate();
                CheckBrowserExtension();
                UpdateTheme();

                // Reset so the first timer tick does not measure the time spent in the wizard or
                // behind the lock screen as a missed tick.
                LastIdleCheck = DateTime.Now;

                // LastRefresh is still MinValue, so this queues a full refresh.
                CheckRefresh();

                // Ticks every minute on this window's Dispatcher, so OnDispatcherTimer_Tick runs
                // on the UI thread.
                dispatcherTimer = new DispatcherTimer(TimeSpan.FromMinutes(1), DispatcherPriority.Normal, OnDispatcherTimer_Tick, Dispatcher);
                dispatcherTimer.Start();
                #endregion

                // Setup SIM
                InputSimulatorHelper.LoadCustomKeyMapping();
                // The return value is not used; the call sets the static
                // NonDefaultLanguageWithoutMapping flag.
                CheckInputMapping();
            }
            catch (Exception ex)
            {
                // Any exception in the steps above shows its full text and exits with code 1, so a
                // half-initialised window never stays open.
                ShowErrorMessageBox("Error in post-decryption setup: " + ex.ToString(), "Error");
                Environment.Exit(1);
            }

            // Reached only when the try block finishes, since every failure above exits the
            // process.
            SetupComplete = true;
        }

        private void LoadOptionsFromHost()
        {
            // Options is passed by ref, so the call may update or replace the store. The returned
            // settings are then indexed by key.
            var settings = TechIDHost.tech.GetOptionsCached(ref Options);

            // get other options from CH for this CT
            CanShowManagedPasswordTab = Consts.IsStringYesOrEmpty(settings["ShowManagedTab"]);
            // Yes or unset counts as allowed, so a tab stays visible unless the host turns it off.
            CanShowUserPasswordTab = Consts.IsStringYesOrEmpty(settings["UserPasswordTab"]);
            CanShowVaultPasswordTab = Consts.IsStringYesOrEmpty(settings["VaultPasswordTab"]);
            CanShowLoginRequestTab = Consts.IsStringYesOrEmpty(settings["ShowLoginRequestTab"]);
            CanShowMobileTab = Consts.IsStringYesOrEmpty(settings["ShowMobileTab"]);
            AllowAccountCaching = Consts.IsStringYesOrEmpty(settings["AllowAccountCaching"]);
            AllowOneTimeShare = Consts.IsStringYesOrEmpty(settings["AllowOneTimeShare"]);
            // Uses IsStringYesOneTrue with false as the default, so unlike the tabs above, elevate
            // requests stay hidden unless the host turns them on.
            CanShowElevateRequestTab = Consts.IsStringYesOneTrue(settings["ShowElevateRequestTab"], false);

            // Default to false to be consistent with other config options
            bool allowExport = Consts.IsStringYesOneTrue(settings["AllowPasswordExport"], false);
            // One host switch controls export on all three password lists.
            AllowPasswordExportManaged = allowExport;
            AllowPasswordExportTech = allowExport;
            AllowPasswordExportVault = allowExport;

            // The host's idle-lock value replaces the local one only when it parses as an int. It
            // is not saved here.
            if (int.TryParse(settings["IdleLockMinutes"], out int idleLockMinutes))
            {
                Options.SetOptionInt("IdleLockMinutes", idleLockMinutes, false);
            }
        }

        /// <summary>
        /// Pushes the CanShow flags and the share and export switches into the tabs and their view
        /// models. Setup calls it right after LoadOptionsFromHost.
        /// </summary>
        private void UpdateTabsWithHostOptions()
        {
            ManagedPasswordTab.Visibility = ManagedPasswordTabVisibility;
            UserPasswordTab.Visibility = UserPasswordTabVisibility;
            VaultPasswordTab.Visibility = VaultPasswordTabVisibility;
            LoginRequestsTab.Visibility = LoginRequestsTabVisibility;
            ElevateRequestsTab.Visibility = ElevateRequestsTabVisibility;

            TechPasswords.VM.ShowPasswordExport = AllowPasswordExportTech;
            ManagedPasswords.VM.ShowPasswordExport = AllowPasswordExportManaged;
            VaultPasswords.VM.ShowPasswordExport = AllowPasswordExportVault;

            TechPasswords.VM.ShowOneTimeShare = AllowOneTimeShare;
            ManagedPasswords.VM.ShowOneTimeShare = AllowOneTimeShare;
            VaultPasswords.VM.ShowOneTimeShare = AllowOneTimeShare;
        }

        /// <summary>
        /// The "SkipVersion" option holds the one release version the user chose to skip.
        /// CheckForUpdate compares it by exact string and removes it when an update is accepted.
        /// </summary>
        private void SkipClean()
        {
            Options.DeleteOption("SkipVersion");
        }

        private void SkipVersion(RESTData.ReleaseInformation ri)
        {
            Options.SetOptionString("SkipVersion", ri.Version);
        }

        private bool SkipThisVersion(RESTData.ReleaseInformation ri)
        {
            return Options.GetOptionString("SkipVersion") == ri.Version;
        }

        #region Browser extension

        /// <summary>
        /// Holds the client's version at the time the user declined the extension.
        /// </summary>
        private const string BrowserExtensionSkipOption = "BrowserExtensionSkipVersion";

        private void BrowserExtensionSkipClean()
        {
            Options.DeleteOption(BrowserExtensionSkipOption);
        }

        private void BrowserExtensionSkipThisVersion()
        {
            // Records the client's own version, not the extension's, so after the client is
            // updated the stored value no longer matches and the offer returns.
            Options.SetOptionString(BrowserExtensionSkipOption, Consts.Version);
        }

        private bool BrowserExtensionSkipped()
        {
            return Options.GetOptionString(BrowserExtensionSkipOption) == Consts.Version;
        }

        /// <summary>
        /// Offers to add the extension to the browsers once, and only again
        /// when this version of TechIDClient is newer than the one that made
        /// the decision.
        /// </summary>
        private void CheckBrowserExtension()
        {
            try
            {
                // Works out what the browsers need and which browsers are involved.
                var action = BrowserHostRegistration.RequiredPolicyAction(Options, out var targets);

                // Nothing to do. Any stored decline is removed, so a later need prompts again.
                if (action == BrowserHostRegistration.PolicyAction.None)
                {
                    BrowserExtensionSkipClean();
                    return;
                }

                if (action == BrowserHostRegistration.PolicyAction.Remove)
                {
                    // Removing what was added needs no elevation.
                    if (BrowserHostRegistration.ApplyExtensionPolicy(Options, targets, install: false, out var removeError))
                    {
                        BrowserExtensionSkipClean();
                    }
                    else
                    {
                        LogMessage("Could not remove the browser extension: " + removeError, BasicLogger.LogLevels.Error);
                    }
                    return;
                }

                // Already declined for this version and nothing has changed
                // since: no prompt and no UAC dialog on launch.
                if (BrowserExtensionSkipped()) { return; }

                // Two targets named A and B give "A and B".
                var browserNames = string.Join(" and ", targets.Select(target => target.Name));

                // Asked with YesNoSkipLater buttons.
                var answer = AskQuestion.Ask(
                    $"TechIDManager can add its extension to {browserNames} so you can fill credentials on web pages.{Environment.NewLine}" +
                    $"{Environment.NewLine}" +
                    $"This needs administrator approval once. Do you want to set it up now?",
                    false, AskQuestionButton.YesNoSkipLater, "Browser Extension");

                // No and Skip both record a decline for this client version.
                if (answer == QuestionResult.Skip || answer == QuestionResult.No)
                {
                    BrowserExtensionSkipThisVersion();
                    return;
                }

                // Any other non-Yes answer (Later) returns without recording, so the question
                // comes back on the next launch.
                if (answer != QuestionResult.Yes) { return; }

                // When the call fails with cancelled set, nothing is logged or shown.
                if (BrowserHostRegistration.ApplyExtensionPolicy(Options, targets, install: true, out var error, out var cancelled))
                {
                    BrowserExtensionSkipClean();
                    MessageBox.Show(
                        "The extension has been added to your browsers. Restart any browser that is already open.",
                        "Browser Extension", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (!cancelled)
                {
                    LogMessage("Could not install the browser extension: " + error, BasicLogger.LogLevels.Error);
                    MessageBox.Show(error, "Browser Extension", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged, so startup carries on.
                LogMessage("Browser extension check failed: " + ex, BasicLogger.LogLevels.Error);
            }
        }

        #endregion

        /// <summary>
        /// Any exception during lookup, download or launch is caught below and ends the check with
        /// no message. An invalid or missing stability setting falls back to General.
        /// </summary>
        private void CheckForUpdate()
        {
            try
            {
                var releaseStability = Options.GetOptionString("ReleaseStability");
                if (!Consts.ReleaseStability.Valid(releaseStability))
                {
                    releaseStability = Consts.ReleaseStability.General;
                }

                // Asks the host for the newest Windows build of this product at the chosen
                // stability.
                RESTData.ReleaseInformation ri = TechIDHost.release.GetLatestVersion
                                                                (Consts.ReleaseProduct.TechClient,
                                                                 Consts.ReleasePlatform.Windows,
                                                                 releaseStability);

                // The version the user skipped is passed over. A newer release has a different
                // version string and will be offered.
                if (SkipThisVersion(ri))
                {
                    return;
                }

                // Offered only when the release is newer than this build and ShouldUpdateCheck
                // agrees.
                if (ri.NewerThan(Consts.Version) && ri.ShouldUpdateCheck())
                {
                    QuestionResult result = AskQuestion.Ask("A new version (" + ri.Version + ") is available. Do you want to update?",
                                                             false, AskQuestionButton.YesNoSkipLater, "Update?");
                    // Skip records the version; Skip, No and Later then all return at the next
                    // check.
                    if (result == QuestionResult.Skip)
                    {
                        SkipVersion(ri);
                    }

                    if (result != QuestionResult.Yes)
                    {
                        return;
                    }

                    // Accepting an update removes any recorded skip.
                    SkipClean();

                    // Downloaded into the temp folder under a name that includes the version.
                    string downloadPath = Path.Combine(Path.GetTempPath(), "TechIDClient-Setup-" + ri.Version + ".msi");

                    TechIDHost.release.DownloadFile(ri.DownloadURL, downloadPath);

                    // The file is run only if its SHA-256 matches the host's hash. A mismatch
                    // deletes it and leaves this version running.
                    if (!RSA.VerifyFileSHA256Hash(ri.DownloadHash, downloadPath))
                    {
                        MessageBox.Show("Update file downloaded with wrong hash. " + downloadPath);
                        File.Delete(downloadPath);
                        return;
                    }

                    var installStartInfo = new ProcessStartInfo(downloadPath)
                    {
                        UseShellExecute = true,
                        CreateNoWindow = true
                    };
                    // UseShellExecute opens the .msi with its registered handler. The client then
                    // exits with code 0 straight after starting it.
                    Process.Start(installStartInfo);
                    Environment.Exit(0);
                }
            }
            catch (Exception)
            {

            }

        }

        private bool RunSetupWizard()
        {
            // At most 10 attempts. Each failure below shows an error and loops back to the wizard;
            // a null result loops back without a message.
            for (int tries = 0; tries < 10; tries++)
            {
                var res = SetupWizard.ShowSetupWizard();

                if (res == null)
                {
                    continue;
                }

                // Cancelling returns false, and the constructor then exits.
                if (res.Cancelled)
                {
                    return false;
                }

                // A new key store replaces the constructor's, filled from the wizard answers. The
                // passphrase is set here because SavePP and Save depend on it.
                Keys = new KeysAES
                {
                    PP = res.PassPhrase,
                    FirstName = res.FirstName,
                    LastName = res.LastName,
                    TechName = res.UserName,
                    Email = res.Email,
                    Phone = res.Phone,
                    ClientGuid = res.ClientGuid,
                };
                Keys.AddKey(new RSA { PrivateKey = res.PrivateKey, PublicKey = res.PublicKey }, "Tech");
                // Points the static account hook at the new store.
                Telreria.Unencrypted.UnencryptedAccount.MainKeys = Keys;
                // Copies the keys collected during the wizard into the new store.
                Keys.CopyKeyStore(res.SetupKeys);

                // On a retry TechIDHost already exists from the first attempt, so this call only
                // fills in a missing public key.
                CreateCentralHost(Keys.ClientGuid, Keys.PublicKey);

                // The host must be reached before anything is uploaded, otherwise
                // registration is attempted against a host that never answered and
                // a failure is blamed on the name.
                if (TechIDHost.HasLastException())
                {
                    // Shows the recorded exception message; nothing has been uploaded or saved
                    // yet.
                    TechIDHost.GetLastException(out Exception ex, out DateTime dt, out string location);

                    ShowErrorMessageBox($"Error: Unable contact server because {ex?.Message ?? "Exception was null, no info available"}. Nothing will be saved. Try again later.",
                                        "Error");
                    continue;
                }

                // An empty base address means the host lookup for this ClientGuid failed.
                if (string.IsNullOrEmpty(TechIDHost.BaseAddress?.ToString()))
                {
                    ShowErrorMessageBox("ClientGuid appears to be invalid because server look up failed. Please check it and try again.", "Error");
                    continue;
                }
                // Uploads the public key and the tech's details to the host.
                RESTData.SimpleReturn result = TechIDHost.tech.PostKeyInfo(Keys.PublicKey, Keys.TechName, Keys.FirstName, Keys.LastName, Keys.Email, Keys.Phone);
                if (result.Success)
                {
                    // The passphrase is saved first, and Save(true) then relies on it being set.
                    if (!Keys.SavePP(false))
                    {
                        ShowErrorMessageBox("Information was uploaded successfully, but could not be saved. Please fix the issue and try again.", "Error");
                        continue;
                    }

                    if (Keys.Save(true)) // uses PP better be set by this point
                    {
                        return true;
                    }

                    ShowErrorMessageBox("Information was uploaded successfully, but could not be saved. Please fix the issue and try again.", "Error");
                    continue;
                }
                else
                {
                    // A reply with no message is reported as "unknown error".
                    var message = result.Message ?? "unknown error";
                    // Either of these two host messages (matched without regard to case) adds a
                    // hint about exporting keys from another computer and importing them during
                    // setup.
                    if (message.Contains("name already in use", StringComparison.InvariantCultureIgnoreCase) ||
                       message.Contains("not in KeyChange", StringComparison.InvariantCultureIgnoreCase)
                       )
                    {
                        ShowErrorMessageBox($"Error: Unable to upload information because {message}. Nothing will be saved. " + Environment.NewLine +
                                                "If you are trying to setup TechClient on a second computer for yourself, you should \"Export Keys\" from the first computer and \"Import...\" those keys on this computer during the setup wizard.",
                                                "Error");
                    }
                    else
                    {
                        ShowErrorMessageBox($"Error: Unable to upload information because {message}. Nothing will be saved. Try again later.", "Error");
                    }
                    continue;
                }
            }

            // Reached after 10 failed attempts. The process exits with code 1, and the return
            // below is never reached.
            MessageBox.Show("Setup wizard failed to complete after too many tries. Please try again later.", "Error", button: MessageBoxButton.OK, icon: MessageBoxImage.Error);
            Environment.Exit(1);
            return false; // needed for compiler
        }

        /// <summary>
        /// Static, so it works through the application's MainWindow instance. It may create the
        /// host with the temporary keys' public key; only a successful reply whose data is exactly
        /// "true" approves the reset.
        /// </summary>
        public static bool IsMFAResetApproved(string clientGuid, KeysAES tempKeys)
        {
            var mwin = (MainWindow)Application.Current.MainWindow;

            mwin.CreateCentralHost(clientGuid, tempKeys.PublicKey);

            var response = mwin.TechIDHost.tech.GetAllowMFAReset(tempKeys.RSAWrapper);

            return response.Success && response.Data == "true";
        }

        /// <summary>
        /// Static entry point that forwards to CreateCentralHost on the application's MainWindow.
        /// </summary>
        public static void SetupCentralHost(string clientGuid, string techPublicKey)
        {
            var mwin = (MainWindow)Application.Current.MainWindow;
            mwin.CreateCentralHost(clientGuid, techPublicKey);
        }

        /// <summary>
        /// Builds the host connection once. Later calls only add a public key if none is set yet.
        /// </summary>
        public void CreateCentralHost(string clientGuid, string techPublicKey)
        {
            if (TechIDHost != null)
            {
                if (string.IsNullOrEmpty(TechIDHost.TechPublicKey))
                {
                    TechIDHost.TechPublicKey = techPublicKey;
                }

                return;
            }

            // Host address priority: a command-line override keeps the address already in Consts;
            // otherwise a non-blank stored address is written into Consts before TechIDHost is
            // constructed.
            string hostaddress = Options.GetOptionString("CentralHostAddress");
            if (Consts.CommandLineSetTechIDHost)
            {
                hostaddress = Consts.TechIDHostAddress; // use default
            }

            if (hostaddress != null && hostaddress.Trim() != "")
            {
                Consts.TechIDHostAddress = hostaddress;
            }

            // Host messages are logged through LogMessage.
            TechIDHost = new TechIDHost(clientGuid, techPublicKey, LogMessage);

            // When a base address was resolved, it is kept in Consts and in options, so the next
            // start uses it.
            if (TechIDHost.BaseAddress != null)
            {
                Consts.TechIDHostAddress = TechIDHost.BaseAddress.ToString();
                Options.SetOptionString("CentralHostAddress", TechIDHost.BaseAddress.ToString());
            }
        }


        /// <summary>
        /// Determine if this TC is required to setup TOTP via host
        /// </summary>
        /// <returns>true when MFA setup is being forced</returns>
        public bool HandleMFAForcing(bool isStartup = false, bool isReturningFromSetup = false)
        {
            // Both modes apply only when the keys do not already require TOTP, so an account that
            // has set up TOTP is never pushed again.
            var forceMFA = Options.IsOptionEqual("CentralHost.ForceMFA", "force") && !Keys.TOTPRequired;
            var suggestMFA = Options.IsOptionEqual("CentralHost.ForceMFA", "suggest") && !Keys.TOTPRequired;
            ForcingMFASetup = forceMFA;

            // && binds tighter than ||, so this reads forceMFA || (suggestMFA && isStartup). A
            // suggestion opens the MFA tab only at startup.
            if (forceMFA || suggestMFA && isStartup)
            {
                // Forcing hides every working tab and the top menu, leaving only MFA settings
                // reachable.
                if (forceMFA)
                {
                    ShowTopMenu = false;
                    ManagedPasswordTab.Visibility = Visibility.Collapsed;
                    UserPasswordTab.Visibility = Visibility.Collapsed;
                    VaultPasswordTab.Visibility = Visibility.Collapsed;
                    LoginRequestsTab.Visibility = Visibility.Collapsed;
                    ElevateRequestsTab.Visibility = Visibility.Collapsed;
                    PipeActivityTab.Visibility = Visibility.Collapsed;
                }
                // With a suggestion only, the top menu stays visible so the user can leave the MFA
                // tab.
                ShowTopMenu = !forceMFA;

                MfaSettingsTab.Visibility = Visibility.Visible;
                MfaSettingsTab.IsSelected = true;
            }
            else
            {
                ShowTopMenu = true;

                ManagedPasswordTab.Visibility = ManagedPasswordTabVisibility;
                UserPasswordTab.Visibility = UserPasswordTabVisibility;
                VaultPasswordTab.Visibility = VaultPasswordTabVisibility;
                LoginRequestsTab.Visibility = LoginRequestsTabVisibility;
                ElevateRequestsTab.Visibility = ElevateRequestsTabVisibility;
                PipeActivityTab.Visibility = PipeActivityTabVisibility;

                // When this is not startup and App holds a URI, the selection is left alone for
                // CheckForPassedURI to decide.
                if (isStartup || (Application.Current as App).PassedURI == null)
                {
                    ShowManagedPasswords();
                }

                // After MFA setup finishes, any pending URI is shown now that the top menu is
                // visible.
                if (isReturningFromSetup)
                {
                    CheckForPassedURI(null);
                }
            }

            // UnlockScreen uses this result to skip restoring the tab selected before the lock.
            return forceMFA;
        }

        #region MessageBoxes
        /// <summary>
        /// Has the single-string signature expected by KeysAES.AlertUser.
        /// </summary>
        public static void ShowMessageBoxAlert(string msg)
        {
            ShowMessageBox(msg);
        }
        public static void ShowMessageBox(string msg, string title = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            MessageBox.Show(msg, title, button, icon);
        }

        public static void ShowErrorMessageBox(string msg, string title = "Error")
        {
            ShowMessageBox(msg, title, button: MessageBoxButton.OK, icon: MessageBoxImage.Error);
        }
        #endregion

        /// <summary>
        /// Activation only marks the window active and refreshes the request list that is showing.
        /// </summary>
        private void MainWindow_Activated(object sender, EventArgs e)
        {
            CachedIsActive = true;
            // Request lists are refreshed each time the window is activated while they are
            // selected.
            if (LoginRequestsTab == MainTabControl.SelectedItem)
            {
                LoginRequests.RefreshAccountInfo(alwaysRefresh: true);
            }

            if (ElevateRequestsTab == MainTabControl.SelectedItem)
            {
                ElevateRequests.RefreshAccountInfo(alwaysRefresh: true);
            }
        }

        private void MainWindow_Deactivated(object sender, EventArgs e)
        {
            CachedIsActive = false;
        }

        public void Minimize()
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// True if refresh performed, false otherwise
        /// </summary>
        public bool CheckRefresh(bool InfoIsCached = false)
        {

            // A refresh is due when RefreshMinutes have passed since LastRefresh, or at once when
            // the caller reports cached data.
            if (InfoIsCached || LastRefresh.AddMinutes(Consts.RefreshMinutes) < DateTime.Now)
            {
                LogMessage("Run: CheckRefresh RefreshAll " + DateTime.Now.ToLocalTime() + ", cached: " + InfoIsCached + ".");
                // Queued at ApplicationIdle, so it runs after pending input and rendering.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    RefreshAll();
                }), DispatcherPriority.ApplicationIdle); // lower priority so more important hings can cut in front
                // Stamped when the refresh is queued, not when it finishes, so a slow refresh is
                // not queued twice.
                LastRefresh = DateTime.Now;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Time of the previous timer tick. A long gap means ticks were missed, for example during
        /// sleep.
        /// </summary>
        DateTime LastIdleCheck = DateTime.Now;
        /// <summary>
        /// The last 10 tick times, written into the log when a tick is missed.
        /// </summary>
        private List<DateTime> DispatchTicks = new List<DateTime>();
        private void OnDispatcherTimer_Tick(object sender, EventArgs e)
        {
            DispatchTicks.Add(DateTime.Now);
            // Dropping the oldest entry keeps the list at no more than 10.
            if (DispatchTicks.Count > 10)
            {
                DispatchTicks.RemoveAt(0);
            }

            LogMessage("Run: dispatcherTimer_Tick " + DateTime.Now.ToLocalTime(), BasicLogger.LogLevels.Trace);

            // Refreshes the lists when RefreshMinutes have passed.
            CheckRefresh();

            // Auto lock screen if idle for too long
            if ((long)IdleTimeFinder.GetIdleMinutes() >= IdleLockMinutes && IdleLockMinutes > 0 && !IsScreenLocked())
            {
                // With IdleLockMinutes 15, a system idle time of 15 minutes locks (>=). A setting
                // of 0 never locks.
                LockScreen(reason: "idle time exceeded");
            }

            // Lock when multifactor has not been verified within the configured interval
            if (!IsScreenLocked() && HasSignedIn && Keys.TOTPRequired &&
                AuthPolicy.IsMFADueByTime(EffectiveMFAPolicy, LastMFAVerified, DateTime.Now))
            {
                // Locks once the MFA policy finds the last verification too old. This applies only
                // after a sign-in and only for keys that require TOTP.
                LockScreen(reason: "MFA required");
            }


            // if not recently moved mouse above tabs, close
            if (SettingsTab.Visibility == Visibility.Visible && !IsScreenLocked() && !ForcingMFASetup && LastAppInput.AddMinutes(SettingsIdleCloseMinutes) <= DateTime.Now)
            {
                // Settings closes 2 minutes after the last input in this app, unless the window is
                // locked or MFA setup is forced.
                LogMessage($"Closing settings tabs after {SettingsIdleCloseMinutes} minutes idle");
                HideSettingsTabs();
            }

            // remove passphrase confirmation after it has expired
            if (LastPassPhraseConfirmation != DateTime.MinValue && !IsPassPhraseConfirmed())
            {
                // Once the 5-minute window has passed, the confirmation is reset and account
                // details are hidden again.
                UnConfirmPassPhrase();
            }

            // take down the overall app until they reauth, because system may have been suspended
            // check if event covers missing timer hits over sleep/conciderably busy
            // Not run on initial setup because it relies on LastIdleCheck
            if (LastIdleCheck.AddSeconds(dispatcherTimer.Interval.TotalSeconds * 3) < DateTime.Now)
            {
                // With the 1-minute interval, more than 180 seconds since the last tick counts as
                // missed and locks the window.
                string strticks = string.Join(",", DispatchTicks);
                LogMessage($"missed idle check {dispatcherTimer.Interval.TotalSeconds}/{(DateTime.Now - LastIdleCheck).TotalSeconds} ({strticks})");
                LockScreen(reason: $"missed idle check {dispatcherTimer.Interval.TotalSeconds}/{(DateTime.Now - LastIdleCheck).TotalSeconds}");
            }

            // squash check to .Now on last action
            LastIdleCheck = DateTime.Now;
        }

        /// <summary>
        /// Locked means the lock tab is visible. Before InitializeComponent, LockTab is null and
        /// this returns false.
        /// </summary>
        public bool IsScreenLocked()
        {
            return LockTab?.Visibility == Visibility.Visible;
        }

        object PreLockSelectedTab;
        /// <summary>
        /// Runs the clipboard cancellation on every call, but hides tabs only when not already
        /// locked, so a second lock keeps the tab remembered by the first.
        /// </summary>
        public void LockScreen(string reason = "", bool requireFullAuth = false)
        {
            // Runs before the locked check, so it happens even when the window is already locked.
            CancelClipboardTimers();

            if (!IsScreenLocked())
            {
                // get our hiding together
                PreLockSelectedTab = MainTabControl.SelectedItem;
                // Collapses every tab, including the settings and history tabs, before the lock
                // tab is shown.
                foreach (TabItem tab in MainTabControl.Items)
                {
                    tab.Visibility = Visibility.Collapsed;
                }
                LockTab.Visibility = Visibility.Visible;
                ShowTopMenu = false;

                MainTabControl.SelectedItem = LockTab;
                // The lock control receives the reason and whether full authentication is
                // required.
                Lock.Show(reason, requireFullAuth);
            }
        }

        /// <summary>
        /// The caller must verify first; an unverified result throws instead of unlocking.
        /// </summary>
        public void UnlockScreen(AuthResult auth)
        {
            if (!auth.Verified)
            {
                throw new Exception("Authentication should be verified before screen is told to unlock!");
            }

            // When the passphrase was skipped, the passphrase already in memory must exist,
            // otherwise the unlock is refused and the screen stays locked.
            if (auth.PassPhraseSkipped)
            {
                // Authorization for this exact use was already established by Keys.CheckAuth.
                // Never call SetAndCheckKeyAuthorization: VerifyPP would return true for whatever
                // password is stored in memory and silently bypass authentication.
                if (string.IsNullOrEmpty(Keys.PP))
                {
                    // Refused: the window stays locked.
                    LogMessage("Unlock without PassPhrase refused: keys are not loaded.", BasicLogger.LogLevels.Warning);
                    return;
                }
            }
            else
            {
                // Copies the passphrase and any code into Keys. The result is not checked here,
                // because auth.Verified was already required above.
                SetAndCheckKeyAuthorization(auth);
            }

            // Marked before Setup, so the timer's timed multifactor lock applies from now on.
            HasSignedIn = true;
            // Runs the post-decryption setup on the first unlock; later calls return at once.
            Setup();
            if (IsScreenLocked())
            {
                // Reset so the time spent locked does not count as a missed tick at the next timer
                // tick.
                LastIdleCheck = DateTime.Now;

                // get our unhiding together
                UserPasswordTab.Visibility = UserPasswordTabVisibility;
                VaultPasswordTab.Visibility = VaultPasswordTabVisibility;
                LoginRequestsTab.Visibility = LoginRequestsTabVisibility;
                ElevateRequestsTab.Visibility = ElevateRequestsTabVisibility;
                ManagedPasswordTab.Visibility = ManagedPasswordTabVisibility;
                // About becomes visible again, while the other settings tabs stay collapsed until
                // the settings button opens them.
                AboutTab.Visibility = Visibility.Visible;
                PipeActivityTab.Visibility = PipeActivityTabVisibility;
                LockTab.Visibility = Visibility.Collapsed;

                // HandleMFAForcing applies tab visibility again. When it forces MFA setup, the
                // earlier selection is not restored.
                if (!HandleMFAForcing())
                {
                    ShowTopMenu = true;

                    // Only a password tab that is still visible is selected again. Any other
                    // earlier tab goes to the first visible list.
                    if (PreLockSelectedTab == ManagedPasswordTab ||
                        PreLockSelectedTab == UserPasswordTab ||
                        PreLockSelectedTab == VaultPasswordTab)
                    {
                        if (((TabItem)PreLockSelectedTab).Visibility == Visibility.Visible)
                        {
                            MainTabControl.SelectedItem = PreLockSelectedTab;
                        }
                        else
                        {
                            ShowManagedPasswords();
                        }
                    }
                    else
                    {
                        ShowManagedPasswords();
                    }

                    // Cached data in any list forces an immediate refresh instead of waiting for
                    // RefreshMinutes.
                    CheckRefresh(ManagedPasswords.VM.InfoIsCached || TechPasswords.VM.InfoIsCached || VaultPasswords.VM.InfoIsCached);
                }
            }
        }

        public void RunResetAndExit()
        {
            // Archiving reports false when the directory does not exist. Either way the process
            // exits with code 0.
            if (!KeysAES.ArchiveTelreriaDirectory())
            {
                ShowMessageBox("Telreria Directory does not exist, no need to reset.");
            }
            else
            {
                ShowMessageBox("Please restart TechIDClient after it closes to continue.");
            }
            Environment.Exit(0);
        }

        private void CancelClipboardTimers()
        {
            // Cancels the clipboard timers of the three password lists and their three history
            // views.
            ManagedPasswords.CancelClipboardTimer();
            TechPasswords.CancelClipboardTimer();
            VaultPasswords.CancelClipboardTimer();
            ManagedPasswordHistory.CancelClipboardTimer();
            TechPasswordHistory.CancelClipboardTimer();
            VaultCredentialHistory.CancelClipboardTimer();
        }

        public void LoginRequestsTabHasNews(bool hasNews)
        {
            IndicateNewsLoginRequestsTab(hasNews);
        }

        public void BlinkElevateRequestsTab(bool blink = true)
        {
            // Invoke blocks the caller until the UI thread has changed the header.
            ElevateRequestsTab.Dispatcher.Invoke(() =>
            {
                // Invoke lets callers on any thread change the tab; it waits for the UI thread.
                // No news: the header goes back to its own look (a black one would hide its black text).
                if (blink) ElevateRequestsTab.Background = Brushes.Red; else ElevateRequestsTab.ClearValue(BackgroundProperty);
            });
        }

        public void IndicateNewsLoginRequestsTab(bool blink = true)
        {
            // Same pattern as the elevate tab, using orange for news and the tab's own look
            // otherwise.
            LoginRequestsTab.Dispatcher.Invoke(() =>
            {
                if (blink) LoginRequestsTab.Background = System.Windows.Media.Brushes.Orange; else LoginRequestsTab.ClearValue(BackgroundProperty);
            });
        }

        void RefreshAll()
        {
            // Runs from CheckRefresh at ApplicationIdle. Each list is refreshed only when its tab
            // is allowed.
            LogMessage("Run: MainWindow.RefreshAll " + DateTime.Now.ToLocalTime());

            if (CanShowManagedPasswordTab) ManagedPasswords.RefreshAccountInfo(alwaysRefresh: true);
            if (CanShowUserPasswordTab) TechPasswords.RefreshAccountInfo(alwaysRefresh: true);
            if (CanShowVaultPasswordTab) VaultPasswords.RefreshAccountInfo(alwaysRefresh: true);

            VaultPasswords.RefreshAccountInfo();
            if (CanShowLoginRequestTab) LoginRequests.RefreshAccountInfo(alwaysRefresh: true);
            if (CanShowElevateRequestTab) ElevateRequests.RefreshAccountInfo(alwaysRefresh: true);

            // Shows any URI App is still holding, now that the lists have been asked to refresh.
            CheckForPassedURI();
        }

        /// <summary>
        /// Static and only ever set to true, so once set it stays set for the process.
        /// </summary>
        public static bool NonDefaultLanguageWithoutMapping = false;
        /// <summary>
        /// Without a custom key mapping, any input language other than "en-US" sets the flag. For
        /// example "de-DE" with no mapping returns true.
        /// </summary>
        public bool CheckInputMapping()
        {
            // use defauts unless custom mapping exists
            if (InputSimulatorHelper.CustomKeyMapping == null)
            {
                InputLanguageName = InputLanguageManager.Current.CurrentInputLanguage.Name;
                if (InputLanguageName != "en-US")
                {
                    NonDefaultLanguageWithoutMapping = true;
                }
            }
            return NonDefaultLanguageWithoutMapping;
        }

        private void RestoreMainWindowSizeAndLocation()
        {
            // A size is applied only when positive, so a missing option (read as 0 or less) keeps
            // the XAML size.
            var width = Options.GetOptionDouble("MainWindow_Width");
            if (width > 0) { Width = width; }

            var height = Options.GetOptionDouble("MainWindow_Height");
            if (height > 0) { Height = height; }

            var top = Options.GetOptionDouble("MainWindow_Top");
            // A top is kept when it lies between 0 and the bottom of the virtual screen, or
            // between the virtual screen's top and 0. With VirtualScreenTop -1080 and height 2160,
            // 500 and -500 are restored and -1200 is not; exactly 0 is never restored.
            if (0 < top && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight) { Top = top; }
            else if (0 > top && top > SystemParameters.VirtualScreenTop) { Top = top; }

            var left = Options.GetOptionDouble("MainWindow_Left");
            // The same range rule as Top, applied to the horizontal extent of the virtual screen.
            if (0 < left && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth) { Left = left; }
            else if (0 > left && left > SystemParameters.VirtualScreenLeft) { Left = left; }
        }

        private void SaveMainWindowSizeAndLocation()
        {
            // Saved with autoSave off; OnWindowClosing writes everything with a single
            // Options.Save.
            Options.SetOptionDouble("MainWindow_Width", Width, autoSave: false);
            Options.SetOptionDouble("MainWindow_Height", Height, autoSave: false);
            // Left and Top are NaN while WPF places the window itself. The stored option is then
            // removed instead of saving NaN.
            if (double.IsNaN(Left))
            {
                Options.DeleteOption("MainWindow_Left");
            }
            else
            {
                Options.SetOptionDouble("MainWindow_Left", Left, autoSave: false);
            }
            if (double.IsNaN(Top))
            {
                Options.DeleteOption("MainWindow_Top");
            }
            else
            {
                Options.SetOptionDouble("MainWindow_Top", Top, autoSave: false);
            }
        }

        public void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The static event handlers are removed, because SystemEvents and InputManager outlive
            // this window.
            SystemEvents.SessionSwitch    -= OnSessionSwitch;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            InputManager.Current.PreProcessInput -= OnPreProcessInput;
            SaveMainWindowSizeAndLocation();
            // Only allowed lists are asked to save.
            if (CanShowManagedPasswordTab) { ManagedPasswords.SaveBeforeExit(); }
            if (CanShowUserPasswordTab) { TechPasswords.SaveBeforeExit(); }
            if (CanShowVaultPasswordTab) { VaultPasswords.SaveBeforeExit(); }
            Options.Save();
            // Ends the process at once, so this handler never lets the close be cancelled.
            Environment.Exit(0);
        }

        public void BringToForeground()
        {
            // A minimized or hidden window is shown and restored before it is activated.
            if (WindowState == WindowState.Minimized || Visibility == Visibility.Hidden)
            {
                Show();
                WindowState = WindowState.Normal;
            }

            // According to some sources these steps gurantee that an app will be brought to foreground.
            Activate();
            // Setting Topmost and clearing it raises the window above others without leaving it
            // pinned on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        public void ShowSettings()
        {
            SettingsTab.IsSelected = true;
        }
        public void ShowTechPasswords()
        {
            UserPasswordTab.IsSelected = true;
        }

        public void ShowPasswords()
        {
            ShowManagedPasswords();
        }


        public void ShowManagedPasswords()
        {
            // Despite the name, this selects the first visible tab in this order, with About as
            // the fallback. If the host hides managed passwords but allows user passwords, the
            // user tab is chosen.
            TabItem[] ApplicableMainTabs = { ManagedPasswordTab, UserPasswordTab, VaultPasswordTab, LoginRequestsTab, ElevateRequestsTab };
            MainTabControl.SelectedItem = ApplicableMainTabs.FirstOrDefault(tab => tab.Visibility == Visibility.Visible) ?? AboutTab;
        }

        /// <summary>
        /// Opens a history tab for the account. A null account is ignored.
        /// UpdateTabsOnSelectionChanged clears and hides the tab once another tab is selected.
        /// </summary>
        public void ShowManagedAccountHistory(Telreria.Unencrypted.UnencryptedManagedAccount uai)
        {
            if (uai != null)
            {
                ManagedPasswordHistory.ShowHistory(uai);
                ManagedHistoryTab.Visibility = Visibility.Visible;
                ManagedHistoryTab.IsSelected = true;
            }
        }

        public void ShowTechPasswordHistory(Telreria.Unencrypted.UnencryptedTechAccount uai)
        {
            if (uai != null)
            {
                TechPasswordHistory.ShowHistory(uai);
                TechHistoryTab.Visibility = Visibility.Visible;
                TechHistoryTab.IsSelected = true;
            }
        }

        public void ShowVaultPasswordHistory(Telreria.Unencrypted.UnencryptedVaultAccount uai)
        {
            if (uai != null)
            {
                VaultCredentialHistory.ShowHistory(uai);
                VaultHistoryTab.Visibility = Visibility.Visible;
                VaultHistoryTab.IsSelected = true;
            }
        }

        /// <summary>
        /// Clears the vault history view without changing its tab's visibility.
        /// </summary>
        public void ClearVaultPasswordHistory() { VaultCredentialHistory.ClearHistory(); }

        public void ClearTechPasswordHistory() { TechPasswordHistory.ClearHistory(); }

        private bool SetAndCheckKeyAuthorization(AuthResult authResult)
        {
            // The passphrase is stored before it is checked, so Keys holds whatever was typed even
            // if the check fails.
            Keys.PP = authResult.Password;

            // When MFA was skipped, only the password is verified and no code is stored.
            if (authResult.MFASkipped)
            {
                return Keys.VerifyPassword();
            }

            // A blank code leaves any earlier Keys.TOTP in place.
            if (!string.IsNullOrWhiteSpace(authResult.SecondFactorCode))
            {
                Keys.TOTP = authResult.SecondFactorCode;
            }

            return Keys.VerifyPP();
        }

        /// <summary>
        /// Shown as a non-login prompt for the given context.
        /// </summary>
        private bool CheckAuthorization(AuthContext context)
        {
            // Not a login, so no reset request comes back: the prompt can only end with a verified
            // result or a refusal.
            var authResult = GetPassPhrase.ShowLoginPopup(isLogin: false, context);

            // A dismissed prompt returns null and counts as a refusal.
            return authResult != null && authResult.Verified;
        }

        /// <summary>
        /// A confirmation at 10:00 stays valid until 10:05. From MinValue the difference is far
        /// larger, so it starts unconfirmed.
        /// </summary>
        public bool IsPassPhraseConfirmed() { return DateTime.Now - LastPassPhraseConfirmation < PassPhraseValidTimeSpan; }

        public DateTime LastPassPhraseConfirmation = DateTime.MinValue;
        public TimeSpan PassPhraseValidTimeSpan = new TimeSpan(0, 5, 0); // time after last confirmation of PP FOR SHOWING PASSWORDS NOT ENCRYPTING THE KEYS

        /// <summary>
        /// Confirms authorization when needed by the configured authentication policies.
        /// </summary>
        public bool ConfirmPassPhrase(bool force_confirmation = false)
        {
            // Ordinary confirmation: it can be satisfied by a recent confirmation or by the
            // policies.
            return ConfirmAuthorization(AuthContext.Confirm, force_confirmation);
        }

        /// <summary>
        /// Confirms authorization for actions that remove, reveal, export, or otherwise
        /// handle sensitive data, regardless of whether confirmation is enabled.
        /// </summary>
        public bool ConfirmSensitive()
        {
            // Sensitive actions always prompt, whatever the policies or the confirmation window.
            return ConfirmAuthorization(AuthContext.Sensitive, force_confirmation: true);
        }

        /// <summary>
        /// Returns true without a prompt when a recent confirmation exists or the policies ask for
        /// nothing; otherwise the user is prompted. Any exception gives false.
        /// </summary>
        private bool ConfirmAuthorization(AuthContext context, bool force_confirmation)
        {
            // function to auth/reauth usage

            try
            {
                // Only non-sensitive contexts may use the shortcuts below.
                if (context != AuthContext.Sensitive)
                {
                    // force_confirmation ignores the 5-minute window but still goes through the
                    // policy check.
                    if (!force_confirmation && IsPassPhraseConfirmed())
                    {
                        return true;
                    }

                    // Prompting at all is gated by the configured policies.
                    // Sensitive operations always prompt; that is their protection.
                    if (GetAuthRequirement(context) == AuthRequirement.Nothing)
                    {
                        LogAuthDecision(context, "nothing due, no prompt");
                        // A "nothing due" answer also opens the 5-minute window, so later
                        // non-forced calls return before the policy is asked again.
                        LastPassPhraseConfirmation = DateTime.Now;
                        return true;
                    }
                }

                // A verified prompt opens a new 5-minute window.
                if (CheckAuthorization(context))
                {
                    LastPassPhraseConfirmation = DateTime.Now;
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Ends the confirmation window and hides account details on every allowed password tab.
        /// </summary>
        public void UnConfirmPassPhrase()
        {
            LastPassPhraseConfirmation = DateTime.MinValue;
            EnableShowPasswords(false);
        }

        /// <summary>
        /// OnSelectionChanged for any tabControl in the overall client
        /// lets sub controls do their thing and then updates the tab layout as needed
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // only use this for things up to the tabcontrols, not for items inside them
            if (sender != e.Source)
            {
                // Selection events that bubble up from lists inside the tabs are ignored here.
                return;
            }

            UpdateTabsOnSelectionChanged(e);
        }

        /// <summary>
        /// Called to pick which tabs actually get shown for the sidebar
        /// on top of the hidden/not option for them in the host
        /// </summary>
        /// <param name="e">null from initial calls</param>
        private void UpdateTabsOnSelectionChanged(SelectionChangedEventArgs e = null)
        {
            // Does nothing until the controls exist and the passphrase is loaded, which also
            // covers the time spent locked.
            if (SettingsTab == null) { return; }
            if (string.IsNullOrEmpty(Keys.PP)) { return; }

            // While MFA is forced, every selection change snaps back to the MFA settings tab, and
            // nothing below runs.
            if (Options.GetOptionString("CentralHost.ForceMFA").ToLower() == "force" && !Keys.TOTPRequired)
            {
                MfaSettingsTab.Visibility = Visibility.Visible;
                MfaSettingsTab.IsSelected = true;
                return;
            }

            // An MFA tab opened by a suggestion is hidden once the user leaves it, unless the
            // settings group is open.
            if (!MfaSettingsTab.IsSelected && MfaSettingsTab.Visibility == Visibility.Visible && SettingsTab.Visibility != Visibility.Visible)
            {
                MfaSettingsTab.Visibility = Visibility.Collapsed;
            }

            // Choosing any tab outside the settings group (Settings, MFA, About, Mobile setup,
            // Import) closes the group. Programmatic swaps pass null and keep it open.
            if (SettingsTab.Visibility == Visibility.Visible
                    && e != null
                    && !e.AddedItems.Contains(SettingsTab)
                    && !e.AddedItems.Contains(MfaSettingsTab)
                    && !e.AddedItems.Contains(AboutTab)
                    && !e.AddedItems.Contains(MobileSetupTab)
                    && !e.AddedItems.Contains(ImportTab))
            {
                SettingsTab.Visibility = Visibility.Collapsed;
                MfaSettingsTab.Visibility = Visibility.Collapsed;
                MobileSetupTab.Visibility = Visibility.Collapsed;
                ImportTab.Visibility = Visibility.Collapsed;
                // removed PP on changing to non-option tab if already unlocked
                UnConfirmPassPhrase();
            }

            // Import is told only when it has just been selected, not on every later event.
            if (ImportTab.Visibility == Visibility.Visible &&
                ImportTab.IsSelected && e != null && e.AddedItems.Contains(ImportTab))
            {
                Import.Showing();
            }

            // History tabs are single-use: once another tab is chosen, their contents are cleared
            // and the tab is hidden.
            if (ManagedHistoryTab.Visibility == Visibility.Visible && !ManagedHistoryTab.IsSelected)
            {
                ManagedPasswordHistory.ClearHistory();
                ManagedHistoryTab.Visibility = Visibility.Collapsed;
            }

            if (TechHistoryTab.Visibility == Visibility.Visible && !TechHistoryTab.IsSelected)
            {
                TechPasswordHistory.ClearHistory();
                TechHistoryTab.Visibility = Visibility.Collapsed;
            }

            if (VaultHistoryTab.Visibility == Visibility.Visible && !VaultHistoryTab.IsSelected)
            {
                VaultCredentialHistory.ClearHistory();
                VaultHistoryTab.Visibility = Visibility.Collapsed;
            }

            // Runs on every pass while the tab stays selected.
            if (MobileSetupTab.Visibility == Visibility.Visible && MobileSetupTab.IsSelected)
            {
                MobileSetup.Showing(); // update qr on showing in case prereqs are now complete
            }

            // Refresh request lists when switching to these tabs
            if (LoginRequestsTab.Visibility == Visibility.Visible && LoginRequestsTab.IsSelected)
            {
                // Refreshes login requests whenever a pass finds their tab selected.
                LoginRequests.Showing();
            }

            if (ElevateRequestsTab.Visibility == Visibility.Visible && ElevateRequestsTab.IsSelected)
            {
                ElevateRequests.Showing();
            }
        }

        /// <summary>
        /// For basic cross communication between tabs where directed
        /// </summary>
        public void SwapToManagedPasswordsTab()
        {
            // Calls the tab update with no event, so the settings group is not closed by this
            // swap.
            ManagedPasswordTab.IsSelected = true;
            UpdateTabsOnSelectionChanged();
        }

        public void SwapToTechPasswordsTab()
        {
            UserPasswordTab.IsSelected = true;
            UpdateTabsOnSelectionChanged();
        }

        public void SwapToVaultPasswordsTab()
        {
            VaultPasswordTab.IsSelected = true;
            UpdateTabsOnSelectionChanged();
        }

        public void SwapToElevateRequestsTab()
        {
            ElevateRequestsTab.IsSelected = true;
            UpdateTabsOnSelectionChanged();
        }

        /// <summary>
        /// For cross communication between tabs, shows or hides account details
        /// on every password tab that is available.
        /// Just needs to be enabled False on startup
        /// </summary>
        public void EnableShowPasswords(bool enabled)
        {
            // Each list is changed only when its tab is allowed.
            if (CanShowManagedPasswordTab)
            {
                ManagedPasswords.VM.ShowAccountDetails = enabled;
            }

            if (CanShowUserPasswordTab)
            {
                TechPasswords.VM.ShowAccountDetails = enabled;
                // Row details stay shown while a note is displayed, even when account details are
                // turned off.
                TechPasswords.VM.ShowRowDetails = TechPasswords.VM.ShowAccountDetails || TechPasswords.VM.ShowAccountNote;
            }

            if (CanShowVaultPasswordTab)
            {
                VaultPasswords.VM.ShowAccountDetails = enabled;
                VaultPasswords.VM.ShowRowDetails = VaultPasswords.VM.ShowAccountDetails || VaultPasswords.VM.ShowAccountNote;
            }
        }

        /// <summary>
        /// The settings button toggles the settings group and does nothing while locked.
        /// </summary>
        private void Button_Click_Settings(object sender, RoutedEventArgs e)
        {
            if (IsScreenLocked())
            {
                return;
            }

            if (SettingsTab.Visibility == Visibility.Visible)
            {
                HideSettingsTabs();
            }
            else
            {
                // Restarts the 2-minute settings idle timer from now.
                LastAppInput = DateTime.Now;
                SettingsTab.Visibility = Visibility.Visible;
                AboutTab.Visibility = Visibility.Visible;
                MfaSettingsTab.Visibility = Visibility.Visible;
                // Import and Mobile follow their host-derived visibility, while Settings, About
                // and MFA always open.
                ImportTab.Visibility = ImportTabVisibility;
                MobileSetupTab.Visibility = MobileTabVisibility;
                // The mobile control itself gets the same visibility as its tab.
                MobileSetup.Visibility = MobileTabVisibility;
                if (CanShowMobileTab)
                {
                    MobileSetup.Showing();
                }

                SettingsTab.IsSelected = true;
            }
        }

        private void HideSettingsTabs()
        {
            SettingsTab.Visibility = Visibility.Collapsed;
            MfaSettingsTab.Visibility = Visibility.Collapsed;
            MobileSetupTab.Visibility = Visibility.Collapsed;
            ImportTab.Visibility = Visibility.Collapsed;

            ShowManagedPasswords();
        }

        private void Button_Click_Lock(object sender, RoutedEventArgs e)
        {
            // The lock button is the only caller here that asks for full authentication on unlock.
            LockScreen(reason: "lock button pushed", requireFullAuth: true);
        }

        /// <summary>
        /// UpdateTheme replaces the Source of the merged resource dictionary at index 1, so the
        /// application resources must have one there.
        /// </summary>
        private const int styleModeIndex = 1;
        private const int typesIndex = 2;
        public bool IsThemeDark = false;
        private bool dark_forced = false;
        private bool light_forced = false;
        /// <summary>
        /// With no override, the first toggle forces the opposite of the Windows theme; after that
        /// it switches between forced dark and forced light. Windows light: first toggle dark, then
        /// light, then dark. Following Windows is not restored.
        /// </summary>
        public void ToggleDarkMode()
        {
            // At the moment, no auto button just user override + reset

            if (dark_forced)
            {
                dark_forced = false;
                light_forced = true;
            }
            else if (light_forced)
            {
                dark_forced = true;
                light_forced = false;
            }
            else if (ThemeWatcher.GetWindowsTheme() == ThemeWatcher.WindowsTheme.Light)
            {
                dark_forced = true;
                light_forced = false;
            }
            else
            {
                dark_forced = false;
                light_forced = true;
            }

            UpdateTheme();
        }

        /// <summary>
        /// Used to build pack-relative resource URIs in SwapImage.
        /// </summary>
        public static string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;

        /// <summary>
        /// Loads the generated XAML dictionary named by uriname from this assembly and copies one
        /// entry into the application resources under resourcename.
        /// </summary>
        public void SwapImage(string resourcename, string uriname, string imagename)
        {
            ResourceDictionary imagedict = (ResourceDictionary)Application.LoadComponent(new Uri($"/{assemblyName};component/Resources/generatedxaml/{uriname}.xaml", UriKind.Relative));
            Application.Current.Resources[resourcename] = imagedict[imagename];
        }

        public void UpdateTheme()
        {
            // Branding is applied first, and then the light or dark style.
            UpdateBranding();

            // Light when light is forced, or when nothing is forced and Windows uses light. Every
            // other case, including forced dark, gives dark.
            if ((!dark_forced && !light_forced && ThemeWatcher.GetWindowsTheme() == ThemeWatcher.WindowsTheme.Light) || light_forced)
            {
                IsThemeDark = false;

                Application.Current.Resources.MergedDictionaries[styleModeIndex].Source = new Uri("/Themes/Light.xaml", UriKind.Relative);
            }
            else
            {
                IsThemeDark = true;

                Application.Current.Resources.MergedDictionaries[styleModeIndex].Source = new Uri("/Themes/Dark.xaml", UriKind.Relative);
            }
        }

        private static void SetBrush(string name, string value)
        {
            try
            {
                // Color text such as "#2C5285" converts to a brush. Text that cannot convert
                // throws, which is caught, and the existing brush stays.
                if (new BrushConverter().ConvertFrom(value) is SolidColorBrush brush && Application.Current.Resources[name] != brush)
                {
                    Application.Current.Resources[name] = brush;
                }
            }
            catch (Exception)
            {
            }

        }

        private bool SetBrandingImage(string optionPath, string brandingPathNoExt)
        {
            // Expects four dot-separated parts: something, "banner" or "icon", a hash, and an
            // extension. For example "x.Banner.ab12.png" gives the option keys "BannerHash" and
            // "BannerPath" and the file BannerPathNoExt + ".png".
            var parts = optionPath.Split('.');
            // Any other number of parts returns false without downloading.
            if (parts.Length != 4) { return false; }

            string iconbanner = parts[1];
            // The check ignores case, but the part keeps its received case when it is used in the
            // option keys below.
            if (iconbanner.ToLower() != "banner" && iconbanner.ToLower() != "icon")
            {
                LogMessage($"Tried to get invalid image type '{iconbanner}'/'{optionPath}' from CH.");
                return false;
            }

            string hash = parts[2];

            string ext = parts[3];
            // full file path
            string optionPathFullFile = brandingPathNoExt + "." + ext;

            // Check to see if current one matches the hash
            if (TechIDHost == null) { return false; }
            // Returns false when TechIDHost is still null, for example during construction.
            if (Options.HasOption(iconbanner + "Hash") && Options.HasOption(iconbanner + "Path"))
            {
                var curHash = Options.GetOptionString(iconbanner + "Hash");
                var curPathFull = Options.GetOptionString(iconbanner + "Path");
                // No download when the stored hash and path match and the file is still on disk.
                if (curHash == hash && curPathFull == optionPathFullFile && File.Exists(optionPathFullFile)) { return false; }
            }

            // A null result from the host is logged and leaves the current branding unchanged.
            var imageBytes = TechIDHost.GetBrandingImage(optionPath);
            if (imageBytes == null)
            {
                LogMessage("Failed to get image '" + optionPath + "' from CH.");
                return false;
            }

            if (!Directory.Exists(Consts.Branding.BrandingPath))
            {
                Directory.CreateDirectory(Consts.Branding.BrandingPath);
            }

            // Overwrites any earlier image with the same path.
            File.WriteAllBytes(optionPathFullFile, imageBytes);

            // Path and hash are stored together and saved once, so they stay in step.
            Options.SetOption(iconbanner + "Path", optionPathFullFile, autoSave: false);
            Options.SetOption(iconbanner + "Hash", hash, autoSave: false);
            Options.Save();
            return true;
        }

        public void UpdateBranding()
        {
            // COLORS
            if (Options.HasOption("CentralHost.AccentColor"))
            {
                // A host accent color replaces the default "#2C5285".
                SetBrush("TechIDManager.Background", Options.GetOptionString("CentralHost.AccentColor"));
            }
            else
            {
                SetBrush("TechIDManager.Background", "#2C5285");
            }

            // BANNER IMAGE
            if (Options.HasOption("CentralHost.Banner"))
            {
                // Downloads a host banner when its hash or path changed. Without a host banner the
                // stored path is removed, so the default is used below.
                SetBrandingImage(Options.GetOptionString("CentralHost.Banner"), Consts.Branding.BannerPathNoExt);
            }
            else
            {
                Options.DeleteOption("BannerPath");
            }

            // LOGO IMAGE
            if (Options.HasOption("CentralHost.Icon"))
            {
                SetBrandingImage(Options.GetOptionString("CentralHost.Icon"), Consts.Branding.IconPathNoExt);
            }
            else
            {
                Options.DeleteOption("IconPath");
            }

            var bannerpath = Options.GetOptionString("BannerPath");
            // Uses the downloaded banner when its file exists, otherwise the built-in default.
            if (File.Exists(bannerpath))
            {
                ((App)Application.Current).BannerImage = App.LoadImageFromFile(bannerpath);
            }
            else
            {
                ((App)Application.Current).BannerImage = App.LoadImageFromResource(Consts.Branding.BannerDefault);
            }

            var iconpath = Options.GetOptionString("IconPath");
            // The window icon follows the same file-or-default rule as the banner.
            if (File.Exists(iconpath))
            {
                ((App)Application.Current).IconImage = App.LoadImageFromFile(iconpath);
                Icon = ((App)Application.Current).IconImage;
            }
            else
            {
                ((App)Application.Current).IconImage = App.LoadImageFromResource(Consts.Branding.IconDefault);
                Icon = ((App)Application.Current).IconImage;
            }
        }
        // Handle URI direction
        // Called on pipe from URI protocol with no argument and usually for initial setup
        public void CheckForPassedURI(string passedURI = null)
        {
            if (ShowTopMenu)
            {
                string uriToShow = passedURI;
                if (passedURI == null)
                {
                    uriToShow = ((App)Application.Current).PassedURI;
                    ((App)Application.Current).PassedURI = null;
                }
                // A null or blank URI is ignored by ShowItemByURI.
                ShowItemByURI(uriToShow);
            }
            else
            {
                // Kept for later: the lock or MFA setup path calls this again once the menu is
                // visible.
                if (passedURI != null)
                {
                    ((App)Application.Current).PassedURI = passedURI;
                }
            }
        }

        public void ShowItemByURI(string uri)
        {
            // Only URIs recognised as client links are acted on.
            if (!string.IsNullOrWhiteSpace(uri) && TechClientURI.IsForTechClient(uri))
            {
                Dictionary<string, string> query = TechClientURI.ParseQueryFromWhole(uri); // always returns empty list if parsing fails so no check for null
                // Type plus a valid guid opens an item. A bad guid falls through to the tab
                // lookup, so "tab=settings" alone opens Settings.
                if (query.ContainsKey("type") && query.ContainsKey("guid") && Guid.TryParse(query["guid"], out Guid itemGuid))
                {
                    ShowItemByGuid(query["type"], itemGuid);
                }
                else if (query.TryGetValue("tab", out string tabName))
                {
                    // An unrecognised tab name does nothing.
                    SwapToTab(tabName);
                }
            }
        }

        /// <summary>
        /// Maps tab names from URIs to the swap methods. "agent" is ignored when managed passwords
        /// are off, and unknown names do nothing.
        /// </summary>
        public void SwapToTab(string tab)
        {
            switch (tab)
            {
                case "agent":
                    if (CanShowManagedPasswordTab) { SwapToManagedPasswordsTab(); }
                    break;
                case "vaultpassword":
                    SwapToVaultPasswordsTab();
                    break;
                case "techpassword":
                    SwapToTechPasswordsTab();
                    break;
                case "elevaterequest":
                    SwapToElevateRequestsTab();
                    break;
                case "settings":
                    // Opens the settings group through the button handler first, because
                    // SettingsTab is collapsed while the group is closed.
                    if (this.SettingsTab.Visibility != Visibility.Visible)
                    {
                        Button_Click_Settings(this, new RoutedEventArgs());
                    }
                    ShowSettings();
                    break;
                default:
                    break;
            }
        }

        public void ShowItemByGuid(string itemType, Guid itemGuid)
        {
            // Table view = agent

            if (CanShowManagedPasswordTab && itemType == TechClientURI.URIGuidTypes.Agent)
            {
                // Each item type needs its tab to be allowed; an unmatched type or a disallowed
                // tab does nothing.
                ManagedPasswordTab.IsSelected = true;
                ManagedPasswords.ShowItemByGuid(itemGuid);
            }
            else if (CanShowVaultPasswordTab && itemType == TechClientURI.URIGuidTypes.Vault)
            {
                VaultPasswordTab.IsSelected = true;
                VaultPasswords.ShowItemByGuid(itemGuid);
            }
            else if (CanShowUserPasswordTab && itemType == TechClientURI.URIGuidTypes.Tech)
            {
                UserPasswordTab.IsSelected = true;
                TechPasswords.ShowItemByGuid(itemGuid);
            }
            else if (CanShowElevateRequestTab && itemType == TechClientURI.URIGuidTypes.Elevate)
            {
                ElevateRequestsTab.IsSelected = true;
                // Elevate requests are keyed by an int, so the guid is converted with GuidAsInt.
                ElevateRequests.ShowItemByKey(TechClientURI.GuidAsInt(itemGuid));
            }
        }

        /// <summary>
        /// Thin ingress for all pipe requests. It times the command, derives a short
        /// human-readable description, and records it for the Pipe Activity tab without
        /// ever writing secrets (passphrase arguments are never recorded and credential
        /// responses are only described, not recorded).
        /// </summary>
        public string HandlePipe(string input, PipeClientInfo client)
        {
            // Every request is timed and recorded, including ones that throw.
            var sw = Stopwatch.StartNew();
            // If the command throws, "error" is what gets recorded, and the exception still
            // reaches the caller.
            string result = "error";
            try
            {
                result = HandlePipeCommand(input);
                return result;
            }
            finally
            {
                sw.Stop();
                LogPipeActivity(input, client, result, sw.Elapsed);
            }
        }

        /// <summary>
        /// For callers that have no client details.
        /// </summary>
        public string HandlePipe(string input) => HandlePipe(input, PipeClientInfo.Unknown);

        private string HandlePipeCommand(string input)
        {
            // An empty request gets an empty reply.
            if (string.IsNullOrEmpty(input))
            {
                return "";
            }
            var cmd = input;
            var args = "";
            // The text before the first colon, lowercased, is the command; everything after it,
            // including further colons, is the argument. "ElevateRequest.Approve:42" gives
            // "elevaterequest.approve" and "42". Without a colon the input is used as given, so
            // "LOCK" is unknown.
            if (input.Contains(":"))
            {
                cmd = input.Substring(0, input.IndexOf(":")).ToLower();
                args = input.Substring(input.IndexOf(":") + 1);
            }

            // The passphrase command is the only one answered while locked. The check runs on the
            // UI thread, and a pass unlocks the window there as well.
            if (cmd == "passphrase")
            {
                var authresult = new AuthResult { Password = args };

                if (Dispatcher.Invoke(() => KeysAES.CheckAuth(authresult)))
                {
                    Application.Current.Dispatcher.Invoke(() => { UnlockScreen(authresult); });

                    return "Unlocked";
                }

                return "Authorization Failed";
            }

            // Every other command is refused while the lock tab is visible.
            if (Dispatcher.Invoke(() => IsScreenLocked()))
            {
                return "locked";
            }

            if (cmd == "lock")
            {
                Application.Current.Dispatcher.Invoke(() => LockScreen(reason: "pipe command"));
                return "locking";
            }
            else if (cmd == "elevaterequest.list")
            {
                // Returns the host's elevation request list as indented JSON.
                var rlist = TechIDHost.elevate.GetRequestList(Keys.RSAWrapper);
                return JSON.SerializePretty(rlist);
            }
            else if (cmd == "elevaterequest.approve")
            {
                // A non-numeric id is rejected before the list is fetched.
                if (!int.TryParse(args, out int id))
                {
                    return "Bad Id (" + args + ")";
                }

                // The list is fetched again and the first request with this id is approved. The
                // host's reply message is returned.
                var rlist = TechIDHost.elevate.GetRequestList(Keys.RSAWrapper);
                foreach (var r in rlist)
                {
                    if (r.ElevateRequestId == id)
                    {
                        r.Status = Consts.ElevateRequestStatus.approved;
                        return TechIDHost.elevate.PostRequestReply(Keys.RSAWrapper, r).Message;
                    }
                }
                return "Unknown ID (" + args + ")";
            }
            else if (cmd == "elevaterequest.deny")
            {
                // Same as approve, but sets the denied status.
                if (!int.TryParse(args, out int id))
                {
                    return "Bad Id (" + args + ")";
                }

                var rlist = TechIDHost.elevate.GetRequestList(Keys.RSAWrapper);
                foreach (var r in rlist)
                {
                    if (r.ElevateRequestId == id)
                    {
                        r.Status = Consts.ElevateRequestStatus.denied;
                        return TechIDHost.elevate.PostRequestReply(Keys.RSAWrapper, r).Message;
                    }
                }
                return "Unknown ID (" + args + ")";
            }
            else if (BrowserBridge.Commands.IsBrowserCommand(cmd))
            {
                return HandleBrowserCommand(cmd, args);
            }
            else if (cmd == "techclientlink.get")
            {
                // Returns the item's JSON, read on the UI thread.
                return InvokedItemJSONByGuid(args);
            }

            return "unknown command (" + cmd + ")";
        }

        #region Browser extension

        /// <summary>
        /// Limits how many distinct origins one matchmultiple request handles, and how many are
        /// described in its activity entry.
        /// </summary>
        private const int MaxBrowserOrigins = 50;

        /// <summary>
        /// Answers requests from the TechIDManager browser extension. Every one
        /// of them is refused while the feature is switched off in the host,
        /// because the pipe is open to any program under the current user.
        /// </summary>
        private string HandleBrowserCommand(string command, string arg)
        {
            if (!IsBrowserExtensionAllowed())
            {
                // While disabled, every browser command gets the same reply and none of them reach
                // the handlers below.
                return JSON.Serialize(BrowserReply.Of("disabled",
                    BrowserReply.DescribeStatus("disabled")));
            }

            // Each handler returns a BrowserReply, which is serialized here.
            switch (command)
            {
                case "browser.match":
                    return JSON.Serialize(BrowserMatch(arg));

                case "browser.matchmultiple":
                    return JSON.Serialize(BrowserMatchMultiple(arg));

                case "browser.selected":
                    return JSON.Serialize(BrowserSelected());

                case "browser.get":
                    return JSON.Serialize(BrowserGet(arg));

                case "browser.generate":
                    return JSON.Serialize(BrowserGenerate(arg));

                case "browser.save":
                    return JSON.Serialize(BrowserSave(arg));

                default:
                    return JSON.Serialize(BrowserReply.Of("error", "Unknown browser command."));
            }
        }

        /// <summary>
        /// Allowed unless the host's option for the browser extension says no;
        /// an option that is not set counts as allowed.
        /// </summary>
        public bool IsBrowserExtensionAllowed()
        {
            // Reads the host option name built by HostOptionName.
            var name = OptionsInfo_TechClient.HostOptionName("AllowBrowserExtension");
            return Consts.IsStringYesOrEmpty(Options.GetOptionString(name));
        }

        /// <summary>
        /// Looks in the vault and tech passwords this client already holds
        /// decrypted for accounts that match the page.
        /// </summary>
        private BrowserReply BrowserMatch(string pageUrl)
        {
            // A blank page address or one with no matchable site is answered "not found" without
            // touching the lists.
            if (string.IsNullOrWhiteSpace(pageUrl) || !SiteMatch.IsMatchableSite(pageUrl))
            {
                return BrowserReply.Of("not found", "That page has no host a credential could match.");
            }

            // The lists are read on the UI thread, vault matches first and then tech matches.
            var candidates = Dispatcher.Invoke(() =>
            {
                var all = new List<BrowserCandidate>();
                all.AddRange(VaultPasswords.GetMatchesBySite(pageUrl));
                all.AddRange(TechPasswords.GetMatchesBySite(pageUrl));
                return all;
            });

            var reply = BrowserReply.Ok();
            // Sorted by name using the current culture and ignoring case.
            reply.Candidates = candidates
                .OrderBy(candidate => candidate.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            return reply;
        }

        /// <summary>
        /// Resolved against the whole chain in one pass, so a page served from
        /// more than one host still gets one answer. Candidates are listed in
        /// the order of their own origin and one that matched through more than
        /// one of them appears only once per origin.
        /// </summary>
        private BrowserReply BrowserMatchMultiple(string arg)
        {
            // Unreadable JSON gives null and an error reply.
            var requested = JSON.TryDeserialize<List<string>>(arg);
            if (requested == null)
            {
                return BrowserReply.Of("error", "Could not read the list of origins.");
            }

            var origins = new List<string>();
            // Blank entries are skipped, entries are trimmed, and exact duplicates are dropped, so
            // [" a ", "a", ""] becomes ["a"]. The loop stops after 50 distinct origins.
            foreach (var raw in requested)
            {
                if (string.IsNullOrWhiteSpace(raw)) { continue; }
                var origin = raw.Trim();
                if (!origins.Contains(origin)) { origins.Add(origin); }
                if (origins.Count >= MaxBrowserOrigins) { break; }
            }

            // Only blank entries means nothing to match.
            if (origins.Count == 0)
            {
                return BrowserReply.Of("not found", "No origins to match.");
            }

            var candidates = Dispatcher.Invoke(() =>
            {
                var all = new List<BrowserCandidate>();
                // Origins that cannot be matched are dropped here. If all are dropped, the reply
                // is ok with an empty list.
                var usable = origins.Where(SiteMatch.IsMatchableSite).ToList();

                foreach (var origin in usable)
                {
                    var inOrder = new List<BrowserCandidate>();
                    inOrder.AddRange(VaultPasswords.GetMatchesBySite(origin));
                    inOrder.AddRange(TechPasswords.GetMatchesBySite(origin));

                    // Accounts saved for a sibling host belong to this page's
                    // site too, and reach it through the same registrable domain.
                    foreach (var sibling in usable)
                    {
                        if (sibling == origin || !SiteMatch.SameRegistrableDomain(origin, sibling)) { continue; }
                        inOrder.AddRange(VaultPasswords.GetMatchesBySite(sibling));
                        inOrder.AddRange(TechPasswords.GetMatchesBySite(sibling));
                    }

                    // Duplicates are removed by candidate Uri within one origin only, so one
                    // account can be listed under several origins.
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var candidate in inOrder
                        .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
                    {
                        // After sorting by name, the first occurrence of each Uri is kept.
                        if (!seen.Add(candidate.Uri)) { continue; }
                        // Records which requested origin this entry answers.
                        candidate.MatchedOrigin = origin;
                        all.Add(candidate);
                    }
                }

                return all;
            });

            var reply = BrowserReply.Ok();
            reply.Candidates = candidates;
            return reply;
        }

        private BrowserReply BrowserSelected()
        {
            // Reads the account selected in the current password tab. It is null when locked or on
            // another tab.
            var candidate = Dispatcher.Invoke(() => BrowserCandidates.From(GetSelectedAccount()));
            // No selection gives the "none" status.
            if (candidate == null)
            {
                return BrowserReply.Of("none", BrowserReply.DescribeStatus("none"));
            }

            var reply = BrowserReply.Ok();
            reply.Selected = candidate;
            return reply;
        }

        /// <summary>
        /// Returns the values decrypted on this side. Always a single shot,
        /// never a stream, so one answer cannot turn into many.
        /// </summary>
        private BrowserReply BrowserGet(string arg)
        {
            // Anything that is not a client link is answered "not found".
            if (string.IsNullOrWhiteSpace(arg) || !TechClientURI.IsForTechClient(arg))
            {
                return BrowserReply.Of("not found",
                    BrowserReply.DescribeStatus("not found"));
            }

            Dictionary<string, string> query;
            try
            {
                // A parse failure is logged at debug level and answered with an error.
                query = TechClientURI.ParseQueryFromWhole(arg);
            }
            catch (Exception ex)
            {
                LogMessage("Browser request could not be read: " + ex.Message, BasicLogger.LogLevels.Debug);
                return BrowserReply.Of("error", "Could not read that request.");
            }

            // Type and a valid guid are both required.
            if (!query.TryGetValue("type", out string itemType) ||
                !query.TryGetValue("guid", out string guidText) ||
                !Guid.TryParse(guidText, out Guid itemGuid))
            {
                return BrowserReply.Of("not found",
                    BrowserReply.DescribeStatus("not found"));
            }

            // A missing "what" passes null to Parse, and the result is then validated.
            query.TryGetValue("what", out string whatText);
            var whats = BrowserBridge.What.Parse(whatText);
            // Only username, password and otp may be asked for.
            if (!BrowserBridge.What.AreValid(whats))
            {
                return BrowserReply.Of("error", "Ask for a username, a password or an otp.");
            }

            return Dispatcher.Invoke(() =>
            {
                // The lookup runs on the UI thread, and an unknown item gives "not found".
                var account = GetAccountByGuid(itemType, itemGuid);
                if (account == null)
                {
                    return BrowserReply.Of("not found",
                        BrowserReply.DescribeStatus("not found"));
                }

                // A vault account is only handed out when its vault's key is
                // shared with this user.
                if (account is Telreria.Unencrypted.UnencryptedVaultAccount vaultAccount && !vaultAccount.IsShared)
                {
                    // A vault account whose key is not shared is reported as not found.
                    return BrowserReply.Of("not found",
                        "That vault's key is not shared with you.");
                }

                // Asking for otp on an account with no OTP setup fails the whole request, even if
                // other fields were asked for.
                if (whats.Contains("otp") && account.OTPAuth == null)
                {
                    return BrowserReply.Of("not found", "That credential has no MFA code.");
                }

                var reply = BrowserReply.Ok();
                foreach (var what in whats)
                {
                    // The username comes from element 0 of the username credential, the password
                    // from element 1 of the password credential, and the code from element 0 of
                    // the OTP credential.
                    reply.Values[what] = what switch
                    {
                        "username" => account.GetCredential(Consts.GetWhat.UserName)[0],
                        "password" => account.GetCredential(Consts.GetWhat.Password)[1],
                        "otp" => account.GetCredential(Consts.GetWhat.OTP)[0],
                        _ => ""
                    };
                }

                // One usage record per request, however many values were returned.
                PostUsage(account, Consts.UsageType.BrowserFill);

                // Only one asked for: no field name is expected on the other
                // side, so its value can go straight into the form.
                if (whats.Count == 1)
                {
                    // With a single field, its value is also given directly in Value.
                    reply.Value = reply.Values[whats[0]];
                }
                return reply;
            });
        }

        /// <summary>
        /// A length that cannot be parsed becomes 0 and is then clamped by ClampPasswordLength.
        /// </summary>
        private BrowserReply BrowserGenerate(string arg)
        {
            int.TryParse(arg, out int requestedLength);

            var reply = BrowserReply.Ok();
            reply.Values["password"] =
                PasswordGenerator.SuggestRandomPassword(BrowserBridge.Limits.ClampPasswordLength(requestedLength));
            return reply;
        }

        /// <summary>
        /// Saves a credential sent by the browser into Tech Passwords, either
        /// as a new item or as an update of one the browser names by its uri.
        /// </summary>
        private BrowserReply BrowserSave(string arg)
        {
            // Unreadable JSON gives an error reply.
            var credential = JSON.TryDeserialize<BrowserCredential>(arg);
            if (credential == null)
            {
                return BrowserReply.Of("error", "Could not read the credential to save.");
            }
            // A site is required, because it is also the fallback name.
            if (string.IsNullOrWhiteSpace(credential.Site))
            {
                return BrowserReply.Of("error", "Enter a site to save this under.");
            }

            // An edit names the item it belongs to. An empty value means a
            // new credential.
            var existing = Guid.Empty;
            // Only a tech-type link with a valid guid can name an update; anything else is refused
            // before the UI thread is used.
            if (!string.IsNullOrWhiteSpace(credential.Uri))
            {
                Dictionary<string, string> query;
                try
                {
                    query = TechClientURI.ParseQueryFromWhole(credential.Uri);
                }
                catch (Exception ex)
                {
                    LogMessage("Browser save could not be read: " + ex.Message, BasicLogger.LogLevels.Debug);
                    return BrowserReply.Of("error", "Could not read that request.");
                }

                // Only the user's own credentials can be updated through here,
                // so an agent's or a vault entry's uri is not one this service
                // will act on.
                if (!query.TryGetValue("type", out string itemType) || itemType != TechClientURI.URIGuidTypes.Tech ||
                    !query.TryGetValue("guid", out string guidText) || !Guid.TryParse(guidText, out existing))
                {
                    // Agent and vault links, and links with bad guids, end here.
                    return BrowserReply.Of("not found", "That is not a credential this can update.");
                }
            }

            return Dispatcher.Invoke(() =>
            {
                // Checked on the UI thread together with the lookups below.
                if (!CanShowUserPasswordTab)
                {
                    return BrowserReply.Of("error", "Tech Passwords are turned off for your account.");
                }

                // An update whose target has since been removed is refused instead of being saved
                // as new.
                if (existing != Guid.Empty && TechPasswords.GetAccountByGuid(existing) == null)
                {
                    return BrowserReply.Of("not found", "That credential is no longer in Tech Passwords.");
                }

                // With no name given the site is also used as its name -
                // otherwise a new account would get no name at all.
                var name = string.IsNullOrWhiteSpace(credential.Name) ? credential.Site.Trim() : credential.Name.Trim();

                // The site is trimmed, and a null username or password is saved as empty text.
                if (!TechPasswords.SaveFromBrowser(existing, name, credential.Site.Trim(),
                        credential.UserName ?? "", credential.Password ?? "",
                        out Guid savedGuid, out string failure))
                {
                    return BrowserReply.Of("error", failure);
                }

                // Logged only once the save has worked.
                if (credential.Used && savedGuid != Guid.Empty)
                {
                    // The usage record goes with the saved account.
                    var saved = TechPasswords.GetAccountByGuid(savedGuid);
                    if (saved != null)
                    {
                        PostUsage(saved, Consts.UsageType.BrowserFill);
                    }
                }

                // An empty guid from the save gives an empty Uri; otherwise a tech link to the
                // saved item is returned.
                var reply = BrowserReply.Ok();
                reply.Uri = savedGuid == Guid.Empty
                    ? ""
                    : TechClientURI.GenerateTCURI(TechClientURI.URIGuidTypes.Tech, savedGuid);
                return reply;
            });
        }

        public Telreria.Unencrypted.UnencryptedAccount GetSelectedAccount()
        {
            // Nothing is selected while locked.
            if (IsScreenLocked()) { return null; }

            // Only the three password tabs can supply a selection.
            if (MainTabControl.SelectedItem == ManagedPasswordTab) { return ManagedPasswords.GetSelectedAccount(); }
            if (MainTabControl.SelectedItem == UserPasswordTab) { return TechPasswords.GetSelectedAccount(); }
            if (MainTabControl.SelectedItem == VaultPasswordTab) { return VaultPasswords.GetSelectedAccount(); }

            return null;
        }

        public Telreria.Unencrypted.UnencryptedAccount GetAccountByGuid(string itemType, Guid itemGuid)
        {
            // An unknown item type returns null.
            if (itemType == TechClientURI.URIGuidTypes.Agent) { return ManagedPasswords.GetAccountByGuid(itemGuid); }
            if (itemType == TechClientURI.URIGuidTypes.Vault) { return VaultPasswords.GetAccountByGuid(itemGuid); }
            if (itemType == TechClientURI.URIGuidTypes.Tech) { return TechPasswords.GetAccountByGuid(itemGuid); }
            return null;
        }

        /// <summary>
        /// Reads a serialized reply; anything that cannot be read yields null.
        /// </summary>
        private static BrowserReply ReadBrowserReply(string result)
        {
            // Any exception while reading gives null, which DescribePipeResult reports as "error".
            try { return JSON.Deserialize<BrowserReply>(result); }
            catch { return null; }
        }
        #endregion

        #region Pipe activity logging

        /// <summary>
        /// Builds a PipeActivityEntry from the raw request and its result. This never sees
        /// secrets in the first place: credential JSON is only produced *for* the browser
        /// and is never passed in here.
        /// </summary>
        private void LogPipeActivity(string input, PipeClientInfo client, string result, TimeSpan elapsed)
        {
            // Any failure here is only logged, so recording can never break a pipe reply.
            try
            {
                // Splits the request the same way as HandlePipeCommand does.
                var raw            = input ?? "";
                var command        = raw;
                var args           = "";
                if (raw.Contains(":"))
                {
                    command = raw.Substring(0, raw.IndexOf(":")).ToLower();
                    args    = raw.Substring(raw.IndexOf(":") + 1);
                }

                // The whole request is searched, in any case, so any request containing
                // "passphrase" anywhere has its argument withheld.
                bool isPassphrase  = raw.ToLower().Contains("passphrase");
                string item        = "";
                // Details start as the raw request, except for passphrase requests.
                string details     = isPassphrase ? command + ":(argument not recorded)" : raw;

                // An empty request is shown as "(empty request)".
                if (string.IsNullOrEmpty(raw))
                {
                    command = "(empty request)";
                }
                else if (isPassphrase)
                {
                    // The passphrase never reaches the item or the details.
                    item = "(passphrase not recorded)";
                }
                else if (command == "techclientlink.get" || command == "browser.get")
                {
                    // Links are shown by the item's name and type, never its values.
                    item = DescribePipeRequestItem(args);
                }
                else if (command == "browser.matchmultiple")
                {
                    var requested = JSON.TryDeserialize<List<string>>(args);
                    if (requested == null)
                    {
                        item = "(unreadable)";
                        details = command + ":" + item;
                    }
                    else
                    {
                        // Each origin is shown as its host, or as host:port when Parse gives a
                        // port of 0 or more. The item is the first one.
                        var described = requested.Take(MaxBrowserOrigins).Select(origin =>
                        {
                            var target = SiteMatch.Parse(origin);
                            if (target.IsEmpty) { return "(no host)"; }
                            return target.Port >= 0 ? $"{target.Host}:{target.Port}" : target.Host;
                        }).ToList();

                        item = described.Count == 0 ? "(no origins)" : described[0];
                        // The count includes every origin sent, including any beyond the first 50,
                        // while the list below it is capped at 50. These details are not cut to
                        // 300 characters.
                        details = $"{command}: {requested.Count} origin(s){Environment.NewLine}{string.Join(Environment.NewLine, described)}";
                    }
                }
                else if (command == "browser.save")
                {
                    var credential = JSON.TryDeserialize<BrowserCredential>(args);
                    if (credential == null)
                    {
                        item = "(unreadable)";
                    }
                    else
                    {
                        // Shows the parsed host, or the raw site text when it cannot be parsed,
                        // cut to 100 characters.
                        var target = SiteMatch.Parse(credential.Site ?? "");
                        item = target.IsEmpty ? credential.Site ?? "" : target.Host;
                        if (item.Length > 100) { item = item.Substring(0, 100) + "..."; }
                    }
                    // "(new)" when no Uri was sent, and also when the JSON could not be read;
                    // "(update)" otherwise.
                    details = command + ":" + item + (string.IsNullOrWhiteSpace(credential?.Uri) ? " (new)" : " (update)");
                }
                else if (command == "browser.generate")
                {
                    // Only the requested length is recorded.
                    item = "length " + args;
                    details = command + ":" + args;
                }
                else if (command == "browser.match")
                {
                    // Only the host of the page is recorded.
                    var target = SiteMatch.Parse(args);
                    item = target.IsEmpty ? "(no host)" : target.Host;
                    details = command + ":" + item;
                }
                else if (!string.IsNullOrWhiteSpace(args))
                {
                    // Other commands with arguments show them as the item.
                    item = args;
                }

                // Keep the stored/displayed activity short so it never bloats the log or UI
                if (details.Length > 300 && command != "browser.matchmultiple")
                {
                    // Details over 300 characters are cut to 300 and given a trailing "...".
                    details = details.Substring(0, 300) + "...";
                }

                // The result is recorded as a description, never as the raw reply.
                var entry = new PipeActivityEntry
                {
                    Client     = client?.ToString() ?? "unknown",
                    Command    = command,
                    Item       = item,
                    Result     = DescribePipeResult(command, result),
                    ElapsedMs  = elapsed.TotalMilliseconds,
                    Details    = details
                };

                LogMessage($"Pipe request from {entry.Client}: {entry.Command} {entry.Item} -> {entry.Result} ({entry.ElapsedMs:F0}ms)", BasicLogger.LogLevels.Info);

                // BeginInvoke lets the pipe reply go back without waiting for the UI thread to add
                // the entry.
                Application.Current.Dispatcher.BeginInvoke(new Action(() => AddPipeActivity(entry)));
            }
            catch (Exception ex)
            {
                LogMessage($"Error logging pipe activity: {ex}", BasicLogger.LogLevels.Error);
            }
        }

        /// <summary>
        /// Describes a response without ever including credential content.
        /// </summary>
        private static string DescribePipeResult(string command, string result)
        {
            // Turns a reply into a short outcome text without any credential content.
            var value = result ?? "";

            if (command == "techclientlink.get")
            {
                // Credential JSON is delivered to the browser and is never logged or
                // displayed by this tab; only the occurrence and outcome are recorded.
                if (value == "") { return "not found"; }
                // A link reply that is not one of these status words is the credential JSON, which
                // is recorded only as "credential sent".
                if (value == "locked" || value == "error" || value == "not found") { return value; }
                return "credential sent";
            }

            if (BrowserBridge.Commands.IsBrowserCommand(command))
            {
                // Bare status replies are returned as-is. Other replies are
                // described by their status rather than their content.
                if (BrowserBridge.Status.IsBare(value)) { return value; }

                // An unreadable reply is reported as "error", and a non-ok status as that status.
                var reply = ReadBrowserReply(value);
                if (reply == null) { return "error"; }
                if (reply.Status != "ok") { return reply.Status; }

                if (command == "browser.match" || command == "browser.matchmultiple")
                {
                    // One candidate gives "1 match sent"; three give "3 matches sent".
                    return $"{reply.Candidates.Count} match{(reply.Candidates.Count == 1 ? "" : "es")} sent";
                }
                if (command == "browser.get") { return "credential sent"; }
                if (command == "browser.generate") { return "password generated"; }
                if (command == "browser.save") { return "credential saved"; }
                // The only browser command left here is browser.selected.
                return "selection sent";
            }

            // The request list itself is never recorded.
            if (command == "elevaterequest.list")
            {
                // The response contains elevation requests, which stay on this side.
                return value == "locked" ? "locked" : "list sent";
            }

            // An empty reply from any other command is shown as "(no response)".
            if (string.IsNullOrEmpty(value))
            {
                return "(no response)";
            }

            // Longer replies are cut to 120 characters plus "...".
            return value.Length <= 120 ? value : value.Substring(0, 120) + "...";
        }

        /// <summary>
        /// Resolves the requested item link to a user friendly description
        /// (type + name when the item is known to this client). Never returns any
        /// password or credential value, only the name/URL/metadata.
        /// </summary>
        private string DescribePipeRequestItem(string url)
        {
            // Gives "name (type)" when the item is known here, or "type guid" when it is not.
            // Anything unparsable, including a thrown exception, gives back the link as it came
            // in.
            try
            {
                if (string.IsNullOrWhiteSpace(url) || !TechClientURI.IsForTechClient(url))
                {
                    return url ?? "";
                }

                var query = TechClientURI.ParseQueryFromWhole(url);
                if (!query.ContainsKey("type") || !query.ContainsKey("guid") || !Guid.TryParse(query["guid"], out Guid itemGuid))
                {
                    return url;
                }

                var itemType = query["type"];
                // The name is looked up on the UI thread, because the lists belong to it.
                var name = Dispatcher.Invoke(() => GetDisplayNameByGuid(itemType, itemGuid));

                return string.IsNullOrWhiteSpace(name) ? $"{itemType} {itemGuid}" : $"{name} ({itemType})";
            }
            catch (Exception ex)
            {
                LogMessage($"Error describing pipe request item: {ex}", BasicLogger.LogLevels.Debug);
            }
            return url ?? "";
        }

        public string GetDisplayNameByGuid(string itemType, Guid itemGuid)
        {
            // An unknown type gives an empty name, which falls back to "type guid".
            if (itemType == TechClientURI.URIGuidTypes.Agent) { return ManagedPasswords.GetDisplayNameByGuid(itemGuid); }
            if (itemType == TechClientURI.URIGuidTypes.Vault) { return VaultPasswords.GetDisplayNameByGuid(itemGuid); }
            if (itemType == TechClientURI.URIGuidTypes.Tech) { return TechPasswords.GetDisplayNameByGuid(itemGuid); }
            return "";
        }

        private void AddPipeActivity(PipeActivityEntry entry)
        {
            // Runs on the UI thread through the BeginInvoke in LogPipeActivity.
            PipeActivity.Add(entry);

            // First entry: reveal the tab (only in the unlocked/normal UI state)
            if (!IsScreenLocked() && !ForcingMFASetup)
            {
                // Shown only in the normal unlocked state; unlock and HandleMFAForcing apply it
                // again later.
                PipeActivityTab.Visibility = PipeActivityTabVisibility;
            }
        }
        #endregion

        public string InvokedItemJSONByGuid(string url)
        {
            try
            {
                // Any exception is logged and answered with "error".
                return Application.Current.Dispatcher.Invoke(() => GetItemJSONByGuid(url));
            }
            catch (Exception ex)
            {
                LogMessage($"Error in InvokedItemJSONByGuid: {ex}");
            }
            return "error";
        }
        // returns the JSON of the requested item so that it can be injected into a webpage
        public string GetItemJSONByGuid(string url)
        {
            // Checked before anything else, so a locked window gives out no item data.
            if (IsScreenLocked()) { return "locked"; }

            // Bad or incomplete links fall through to "not found".
            if (!string.IsNullOrWhiteSpace(url) && TechClientURI.IsForTechClient(url))
            {
                var query = TechClientURI.ParseQueryFromWhole(url);
                if (query.ContainsKey("type") && query.ContainsKey("guid"))
                {
                    if (Guid.TryParse(query["guid"], out Guid itemGuid))
                    {
                        return GetItemJSONByGuid(query["type"], itemGuid);
                    }
                }
            }

            return "not found";
        }

        public string GetItemJSONByGuid(string itemType, Guid itemGuid)
        {
            // An unknown type returns an empty string, which DescribePipeResult records as "not
            // found".
            if (itemType == TechClientURI.URIGuidTypes.Agent) { return ManagedPasswords.GetItemJSONByGuid(itemGuid); }
            if (itemType == TechClientURI.URIGuidTypes.Vault) { return VaultPasswords.GetItemJSONByGuid(itemGuid); }
            if (itemType == TechClientURI.URIGuidTypes.Tech) { return TechPasswords.GetItemJSONByGuid(itemGuid); }
            return "";
        }

        public event EventHandler MessageReceived;

        public void OnMessageReceived(string msg)
        {
            // Wraps the text in MessageReceivedEventArgs for subscribers.
            MessageReceived?.Invoke(this, new Telreria.Events.MessageReceivedEventArgs(msg));
        }

        async private void MainWindowRoot_Loaded(object sender, RoutedEventArgs e)
        {
            // Window messages are passed on through MessageReceived to MainWindow_MessageReceived.
            MessageReceived += MainWindow_MessageReceived;
            WindowMessager.ListenForMessages(((MainWindow)Application.Current.MainWindow));

            // Keeps the browser registration in step with this copy of TechIDClient.
            await Task.Run(() => BrowserHostRegistration.EnsureRegistered(Options));
        }

        private void MainWindow_MessageReceived(object sender, EventArgs e)
        {
            // Only TechIDManager URIs are passed on, and they go through the same pending-URI
            // logic as pipe links.
            if (e is Telreria.Events.MessageReceivedEventArgs mea && TechClientURI.IsTechIDManagerURI(mea.Message))
            {
                CheckForPassedURI(mea.Message);
            }
        }

        public async Task StartSocketAsync()
        {
            // The socket is created once; later calls return at once.
            if (socket == null)
            {
                WebSocketClient._Log = LogMessage;
                // Needs TechIDHost, so Setup calls this only after CreateCentralHost. The endpoint
                // is the host's base address plus "ws/techidclient".
                socket = new WebSocketClient(TechIDHost.TechPublicKey, TechIDHost.BaseAddress + "ws/techidclient");
                socket.MessageReceived += Socket_MessageReceived;

                await socket.StartAsync();
            }
        }

        public async Task StopSocket()
        {
            if (socket != null)
            {
                await socket.StopAsync();
            }
            // Cleared even when no socket existed, so a later StartSocketAsync creates a new one.
            socket = null;
        }

        private async void MainWindowRoot_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stops the socket before closing the log viewer.
            await StopSocket();
            CloseLogViewer();
        }

        private void Socket_MessageReceived(string type, string target, string data)
        {
            // Only refresh messages are handled; any other type is ignored.
            if (type == Consts.Websockets.Type.refresh)
            {
                // A refresh with no target is ignored.
                if (target == null) { return; }

                // Each refresh is queued at ApplicationIdle, so it waits for more urgent UI work.
                if (target == Consts.Websockets.Target.elevaterequest)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ElevateRequests.RefreshAccountInfo(alwaysRefresh: true); // lower priority so more important things can cut in front
                    }), DispatcherPriority.ApplicationIdle);
                    return;
                }

                // Same handling as elevate requests, for login requests.
                if (target == Consts.Websockets.Target.loginrequest)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        LoginRequests.RefreshAccountInfo(alwaysRefresh: true); // lower priority so more important things can cut in front
                    }), DispatcherPriority.ApplicationIdle);
                    return;
                }

                else if (CanShowManagedPasswordTab && target.StartsWith(Consts.Websockets.Target.managedaccount))
                {
                    // A managed-account refresh needs an int domain id in data; anything else is
                    // ignored. The account is polled at once.
                    if (int.TryParse(data, out int domainid))
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            ManagedPasswords.AddItemToPoll(domainid, pollnow: true); // lower priority so more important things can cut in front
                        }), DispatcherPriority.ApplicationIdle);
                    }
                }
            }
        }

        LogViewer logViewer;
        public void ShowLogViewer()
        {
            // Created again when missing, and re-attached to the logger so new lines appear in it.
            if (logViewer == null)
            {
                logViewer = new LogViewer();
                basicLogger.LogWatcher = logViewer.LogWatcher;
            }
            // Shows the same viewer instance on every call.
            logViewer.Show();
        }

        public void CloseLogViewer()
        {
            logViewer?.Close();
        }

        private static readonly object UsageSendLock = new object();
        public void TrySendusage()
        {

            // Static lock, so the background sends started by PostUsage run one at a time.
            lock (UsageSendLock)
            {
                foreach (var usage in LogUsage)
                {
                    // Each entry records whether its post succeeded.
                    usage.Sent = TechIDHost.tech.PostUsage(usage, Keys.RSAWrapper);
                }

                // Only successful entries are removed, so failures stay for the next attempt.
                LogUsage.RemoveAll(usage => usage.Sent);
            }
        }

        public void PostUsage(string AccountType, Int32 Id, string how)
        {
            // Queued first, then sent on a background task, so the caller never waits for the
            // host.
            LogUsage.Add(new LogUsage
            {
                AccountType = AccountType,
                Id = Id,
                UsageType = how
            });

            Task.Run(() =>
            {
                TrySendusage();
            });
        }

        public void PostUsage<T>(T uai, string how) where T : Telreria.Unencrypted.UnencryptedAccount
        {
            // Takes the type string and Id from the account itself.
            PostUsage(uai.AccountTypeString(), uai.Id, how);
        }

        public bool LoadVaultKey(int vaultID)
        {
            // Delegates to the vault list, which reports whether the key was loaded.
            return VaultPasswords.LoadVaultKey(vaultID);
        }
    } // end class
} // end namespace
