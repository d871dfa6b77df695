
/*
 * Holds the mobile client's shared state: the AES keys, the cached account and login-request
 * lists, and the bindable flags that decide whether the setup, login, error and tab views show.
 * The constructor hands the key objects and a CentralHost to UnencryptedAccount's static fields,
 * loads options and checks for stored keys. Window activation runs AttemptLogin, then TryLogin
 * (the biometric gate), then Login, which loads keys, applies server options and calls GoToLast.
 * Deactivation runs UnLogin, which clears every tab permission and returns to About.
 * ScanKeyQRCommand asks before overwriting keys, checks camera permission and then opens the Setup
 * page.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;

using static Telreria.RESTData;

using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.ViewModels;
#region Wrapper and Data

public class AppViewModel : ViewModelBase
{
    #region Properties
    public Options Options = new(false);
    public KeysAES Keys { get; set; } = new KeysAES() { };
    /// <summary>
    /// Flagged IsVault; the constructor assigns this same instance to UnencryptedAccount.VaultKeys,
    /// so later changes to it are seen there.
    /// </summary>
    public KeysAES? VaultKeys { get; set; } = new KeysAES() { IsVault = true };
    /// <summary>
    /// These lists are shared with the page view models; LoginRequestsViewModel, for example, reads
    /// and replaces ItemsLoginRequests through its AllItems property.
    /// </summary>
    public List<VaultData> VaultsData { get; set; } = [];
    public List<AccountLeaf> AccountLeafs { get; set; } = [];
    public List<UnencryptedManagedAccount> ItemsManaged { get; set; } = [];
    public List<UnencryptedTechAccount> ItemsTech { get; set; } = [];
    public List<UnencryptedVaultAccount> ItemsVault { get; set; } = [];
    public List<LoginRequestRow> ItemsLoginRequests { get; set; } = [];
    /// <summary>
    /// Plain fields with no change notification: Login sets them from the server options and
    /// UnLogin clears them, and the matching Show* setters raise the notification.
    /// </summary>
    public bool CanShowVaultTab = false;
    public bool CanShowUserTab = false;
    public bool CanShowLoginRequestTab = false;
    #region Interface
    private bool showVaultTab = false;
    public bool ShowVaultTab
    {
        // The visible value is ANDed with the permission, so ShowVaultTab = true still reads false
        // until Login has set CanShowVaultTab.
        get => CanShowVaultTab && showVaultTab;
        set
        {
            SetProperty(ref showVaultTab, value);
        }
    }
    private bool showUserTab = false;
    public bool ShowUserTab
    {
        get => CanShowUserTab && showUserTab;
        set
        {
            SetProperty(ref showUserTab, value);
        }
    }
    private bool showLoginRequestsTab = false;
    public bool ShowLoginRequestsTab
    {
        get => CanShowLoginRequestTab && showLoginRequestsTab;
        set
        {
            SetProperty(ref showLoginRequestsTab, value);
        }
    }
    private bool hasLoggedIn = false;
    public bool HasLoggedIn
    {
        get => hasLoggedIn;
        set
        {
            SetProperty(ref hasLoggedIn, value);
        }
    }
    private bool hasKeys = false;
    public bool HasKeys
    {
        get => hasKeys;
        set
        {
            SetProperty(ref hasKeys, value);
        }
    }
    private bool showSetup = true;
    public bool ShowSetup
    {
        get => showSetup;
        set
        {
            SetProperty(ref showSetup, value);
        }
    }
    private string majorError = "";
    public string MajorError
    {
        get => majorError;
        set
        {
            SetProperty(ref majorError, value);
        }
    }
    private bool showMajorError = false;
    public bool ShowMajorError
    {
        get => showMajorError;
        set
        {
            SetProperty(ref showMajorError, value);
        }
    }
    public string Version
    {
        get =>
            Consts.Version;
    }
    public string UserFolder
    {
        get => Consts.TelreriaSoftwarePath;
    }
    #endregion
    #region Policies
    /// <summary>
    /// Starts as true and is replaced in Login by the "AllowAccountCaching" option, which counts as
    /// "Yes" when missing.
    /// </summary>
    public bool AllowAccountCaching = true;
    #endregion
    /// <summary>
    /// Read only by GoToLast; only the Tech and Vault page names change where it navigates.
    /// </summary>
    public string LastPage = "";
    #endregion
    #region Keys
    #region Interface
    private bool keysAreSetup = false;
    public bool KeysAreSetup
    {
        get => keysAreSetup;
        set
        {
            SetProperty(ref keysAreSetup, value);
        }
    }
    private string clientGuid = "None";
    public string ClientGuid
    {
        get => clientGuid;
        set
        {
            SetProperty(ref clientGuid, value);
        }
    }
    private string hostAddress = "Empty";
    public string HostAddress
    {
        get => hostAddress;
        set
        {
            SetProperty(ref hostAddress, value);
        }
    }
    #endregion
    public CentralHost? CentralHost { get; private set; }
    public string Host
    {
        // Reads through App.AppViewModel rather than this instance, and falls back to "Empty" when
        // there is no host or no base address.
        get => App.AppViewModel.CentralHost?.BaseAddress?.ToString() ?? "Empty";
    }
    #endregion

    #region Setup
    public Command LoginCommand { get; }
    #region Interface
    public Command OpenWebCommand { get; } = new(async () =>
    {
        // You can use any cross-platform way to open URLs
        await Browser.Default.OpenAsync("https://vendor.example");
    });
    /// <summary>
    /// TryShowScanPage is static and async void because the Command takes a plain action.
    /// </summary>
    public Command ScanKeyQRCommand { get; } = new(TryShowScanPage);
    private string setupText = "Scan Setup QR Code";
    public string SetupText
    {
        get => setupText;
        set
        {
            SetProperty(ref setupText, value);
        }
    }
    private bool showSetupButton = true;
    public bool ShowSetupButton
    {
        get => showSetupButton;
        set
        {
            SetProperty(ref showSetupButton, value);
        }
    }
    private bool showLogin;
    public bool ShowLogin
    {
        get => showLogin;
        set
        {
            SetProperty(ref showLogin, value);
        }
    }
    #endregion

    public AppViewModel()
    {
        LoginCommand = new(async () =>
        {
            await TryLogin();
        });
        // The rows decrypt and report usage with the app's keys and host.
        UnencryptedAccount.MainKeys = Keys;
        UnencryptedAccount.VaultKeys = VaultKeys;
        // Order matters: SetupCH reads Keys.ClientGuid and Keys.PublicKey, and CheckIfHasKeys then
        // compares the new host against those same keys.
        KeysAES.CreateTelreriaDirectory();
        Options.Load();
        SetupCH();
        CheckIfHasKeys();
        }
    public void SetupCH()
    {
        // Every call builds a fresh host from the current keys and points UnencryptedAccount at
        // it, so rows never keep the old host.
        CentralHost = new CentralHost(Keys.ClientGuid, Keys.PublicKey, App.LogMessage);
        UnencryptedAccount.CentralHost = CentralHost;
    }
    public void CheckIfHasKeys()
    {
        // Setup and login views are exclusive: with keys the login view shows, and without them
        // the setup view shows.
        HasKeys = Keys.KeysExist();
        KeysAreSetup = HasKeys;
        ShowLogin = HasKeys;
        ShowSetup = !HasKeys;
        if (HasKeys)
        {
            ClientGuid = Keys.ClientGuid;
            // setup CentralHost if just created, or new public key or client guid
            if (CentralHost == null
                || (string.IsNullOrEmpty(CentralHost?.ClientGuid) && !string.IsNullOrEmpty(Keys.ClientGuid))
                || (string.IsNullOrEmpty(CentralHost?.TechPublicKey) && !string.IsNullOrEmpty(Keys.PublicKey))
                || (CentralHost?.ClientGuid.ToLower() != Keys.ClientGuid.ToLower()
                    || CentralHost.TechPublicKey != Keys.PublicKey))
            {
                // For example, after a QR scan loads keys whose guid differs from the host's
                // (compared case-insensitively), the host is rebuilt with the new guid and public
                // key.
                SetupCH();
            }
            // Falls back to the Consts address when no host or base address exists.
            HostAddress = CentralHost?.BaseAddress ?? Consts.CentralHostAddress;
        }
    }
    public async Task Login()
    {
        // Nothing below runs unless the keys report as loaded; on false the view state is left as
        // it was.
        bool keysLoaded = await Keys.GetPPAndLogin();
        if (keysLoaded)
        {
            CheckIfHasKeys();
            // Check if client options allow mobile
            Dictionary<string, string> opts = CentralHost!.tech.GetOptionsCached(ref Options);
            // A missing key or null value is treated as "Yes". When this check fails, every view
            // and tab is hidden and only the error stays, so the user is left logged out.
            if (!Consts.IsStringYesOrEmpty(opts.TryGetValue("ShowMobileTab", out var mobileTabOption) && mobileTabOption != null ? mobileTabOption : "Yes"))
            {
                // unLogin
                HasLoggedIn = false;
                CanShowUserTab = false;
                CanShowVaultTab = false;
                CanShowLoginRequestTab = false;
                ShowSetup = false;
                ShowSetupButton = false;
                ShowLogin = false;
                MajorError = "Your organization does not allow the Mobile Client. Please speak with your administrator or contact support if this is in error.";
                ShowMajorError = true;
                return;
            }
            ShowLogin = false;
            HasLoggedIn = true;
            CanShowUserTab = Consts.IsStringYesOrEmpty(opts.TryGetValue("UserPasswordTab", out var userTabOption) && userTabOption != null ? userTabOption : "Yes");
            CanShowVaultTab = Consts.IsStringYesOrEmpty(opts.TryGetValue("VaultPasswordTab", out var vaultTabOption) && vaultTabOption != null ? vaultTabOption : "Yes");
            CanShowLoginRequestTab = Consts.IsStringYesOrEmpty(opts.TryGetValue("ShowLoginRequestTab", out var loginRequestTabOption) && loginRequestTabOption != null ? loginRequestTabOption : "Yes");
            // The CanShow* fields are assigned first, so these setters notify values that already
            // respect the options.
            ShowUserTab = true;
            ShowVaultTab = true;
            ShowLoginRequestsTab = true;
            MajorError = "";
            ShowMajorError = false;
            // Set before navigation, so the page opened by GoToLast already keeps to it.
            AllowAccountCaching = Consts.IsStringYesOrEmpty(opts.TryGetValue("AllowAccountCaching", out var cachingOption) && cachingOption != null ? cachingOption : "Yes");
            await GoToLast();
        }
    }
    public async Task GoToLast()
    {
        // Any other value, including the empty default, goes to the Managed page.
        if (LastPage == Consts.MobilePages.Tech || LastPage == Consts.MobilePages.Vault)
        {
            await Shell.Current.GoToAsync("///" + LastPage);
        }
        else
        {
            await Shell.Current.GoToAsync("///Managed");
        }
    }
    public async Task UnLogin()
    {
        // Disables alt - tabbing over app going un - authed
        HasLoggedIn = false;
        CanShowUserTab = false;
        CanShowVaultTab = false;
        CanShowLoginRequestTab = false;
        ShowUserTab = false;
        ShowVaultTab = false;
        ShowLoginRequestsTab = false;
        // The login view comes back only when keys exist; devices without keys keep the setup
        // view.
        ShowLogin = HasKeys;
        await Shell.Current.GoToAsync("///About");
    }
    public async Task TryLogin()
    {
        MajorError = "";
        ShowMajorError = false;
        // If already logged in, this does nothing, so repeated activations don't prompt for
        // biometrics again.
        if (!App.AppViewModel.HasLoggedIn)
        {
            // With no biometrics available login is refused, as the stored keys alone verify no one.
            if (await CrossFingerprint.Current.GetAvailabilityAsync() == FingerprintAvailability.Available)
            {
                var request = new AuthenticationRequestConfiguration("Unlock TechClient Mobile", "Please authenticate with biometrics.");
                var result = await CrossFingerprint.Current.AuthenticateAsync(request);
                if (!result.Authenticated)
                {
                    MajorError = "Failed to authenticate with biometrics.";
                    ShowMajorError = true;
                    return;
                }
            }
            else
            {
                MajorError = "Biometrics are not available; please set them up on this device.";
                ShowMajorError = true;
                return;
            }
            await App.AppViewModel.Login();
        }
    }
    public async Task AttemptLogin()
    {
        if (HasKeys && !HasLoggedIn)
        {
            // Waits half a second after activation before starting the biometric prompt.
            await Task.Delay(TimeSpan.FromMilliseconds(500));
            await TryLogin();
        }
    }
    #region Scanning
    static async void TryShowScanPage()
    {
        if (App.AppViewModel.HasKeys)
        {
            // The overwrite prompt appears only when keys already exist; choosing Cancel stops
            // here without opening the camera.
            if (!await Shell.Current.DisplayAlert("Load new keys?", "Scanning a new code will overwrite existing keys; do you wish to continue?", "Yes", "Cancel"))
                return;
        }
        if (!await CheckCameraPermissions())
        {
            await Shell.Current.DisplayAlert("Camera permission denied.", "Cannot scan QR codes.", "OK", "Cancel");
            return;
        }
        await Shell.Current.GoToAsync("/Setup");
    }
    public static async Task<bool> CheckCameraPermissions()
    {
        if (!await CanUseCamera())
        {
            await Shell.Current.DisplayAlert("Must have permission to use camera to scan QR Code", "", "OK");
            return false;
        }
        return true;
    }
    public static async Task<bool> CanUseCamera()
    {
        // The current status is checked first, and a request is made only when permission isn't
        // already granted. After a fresh grant there is a 100 ms wait before returning true.
        var cameraStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
        if (cameraStatus == PermissionStatus.Granted)
        {
            return true;
        }
        cameraStatus = await new Permissions.Camera().RequestAsync();
        if (cameraStatus == PermissionStatus.Granted)
        {
            await Task.Delay(100);
            return true;
        }

        return false;
    }
    #endregion
    #endregion

    /// <summary>
    /// Losing window focus logs the user out and leaves the app on the About page.
    /// </summary>
    public async void Window_Deactivated(object? sender, EventArgs e)
    {
        await UnLogin();
    }

    /// <summary>
    /// Regaining focus starts a login only when keys exist and no one is logged in.
    /// </summary>
    public async void Window_Activated(object? sender, EventArgs e)
    {
        await AttemptLogin();
    }
}
#endregion
