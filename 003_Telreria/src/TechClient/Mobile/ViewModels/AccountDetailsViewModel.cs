/*
 * Backs an account detail page. Shell navigation supplies Id, the subclass's LoadItem fills
 * Account, and commands copy values, open a string detail page or toggle password visibility. For
 * TOTP second factors, RunTimer drives a one-second timer that refreshes OTPCode and ValidSeconds
 * until OnDisappearing stops it, along with any subclass tasks.
 */
using Telreria.TechClient.Mobile;
using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.ViewModels;

/// <summary>
/// Shell assigns the query parameter named Id to the Id property when navigating here.
/// </summary>
[QueryProperty(nameof(Id), nameof(Id))]
public abstract class AccountDetailsViewModel<AccountTypeClass> : ViewModelBase where AccountTypeClass : UnencryptedAccount
{
    protected abstract void LoadItem(bool postUsage = false);

    AccountTypeClass account;
    public AccountTypeClass Account { get => account; set => SetProperty(ref account, value); }

    int id;
    public int Id { get => id; set => SetProperty(ref id, value); }

    bool showPassword;
    public bool ShowPassword { get => showPassword; set => SetProperty(ref showPassword, value); }

    /// <summary>
    /// Starts true so that it is the inverse of showPassword, and OnShow keeps the two opposite.
    /// </summary>
    bool hidePassword = true;
    public bool HidePassword { get => hidePassword; set => SetProperty(ref hidePassword, value); }

    public Command<string> PasswordTapped { get; }
    public Command<string> UserNameTapped { get; }
    public Command<string> Copy { get; }
    public Command Show { get; }

    public AccountDetailsViewModel() {
        PasswordTapped = new Command<string>(async (item) => await OnSomethingSelect("Password", item));
        UserNameTapped = new Command<string>(async (item) => await OnSomethingSelect("User Name", item));

        Copy = new Command<string>(OnCopy);
        Show = new Command(OnShow);
    }

    /// <summary>
    /// Usage is posted only after the clipboard write completes, and only when Account is loaded.
    /// </summary>
    async void OnCopy(string item) {
        await Clipboard.SetTextAsync(item);
        Account?.PostUsage("copy mobile");
    }

    void OnShow() {
        ShowPassword = !ShowPassword;
        HidePassword = !ShowPassword;
    }

    /// <summary>
    /// Null items are ignored. The value is escaped so that characters such as &amp; or = cannot
    /// break the query string.
    /// </summary>
    async Task OnSomethingSelect(string name, string item) {
        if (item != null) await Shell.Current.GoToAsync($"StringDetails?Title={name}&Data={Uri.EscapeDataString(item)}");
    }

    #region OTP (One Time Passwords) for 2FA

    bool hasSecondFactor;
    public bool HasSecondFactor { get => hasSecondFactor; set => SetProperty(ref hasSecondFactor, value); }

    OTPAuth otpAuth;
    public OTPAuth OTPAuth
    {
        get
        {
            // The auth is created lazily on first read. If TryCreateAuth yields null, the attempt
            // repeats on each read while SecondFactor is set.
            if (otpAuth == null && !string.IsNullOrEmpty(Account?.SecondFactor)) {
                OTPAuth = OTPAuth.TryCreateAuth(Account.SecondFactor);
            }
            return otpAuth;
        }
        set => SetProperty(ref otpAuth, value);
    }

    int? validSeconds = null;
    public int? ValidSeconds { get => validSeconds; set => SetProperty(ref validSeconds, value); }

    string otpcode = "";
    public string OTPCode { get => otpcode; set => SetProperty(ref otpcode, value); }
    DateTime otpTime = DateTime.MinValue;
    void UpdateOTPCode()
    {
        // Recording the time marks that a code exists, so CheckOTPExpiry stops forcing a first
        // computation.
        otpTime = DateTime.Now;
        OTPCode = OTPAuth?.ComputeCode() ?? "";
    }

    Timer CheckOTPExpiryTimer;
    public void RunTimer(bool doRun = false)
    {
        if (OTPAuth?.IsTOTP ?? false)
        {
            if (CheckOTPExpiryTimer == null)
                CheckOTPExpiryTimer = new Timer(CheckOTPExpiry, null, Timeout.Infinite, 1000);
            if (doRun) {
                CheckOTPExpiryTimer.Change(0, 1000);
                UpdateOTPCode();
            } else
                StopTimer();
        } else
            StopTimer();
    }

    public void StopTimer()
    {
        CheckOTPExpiryTimer?.Change(Timeout.Infinite, Timeout.Infinite);
    }

    //the timer runs every second
    void CheckOTPExpiry(object state)
    {
        // This runs on a timer thread. A remaining count of 29 or 1 recomputes the code, while 15
        // only updates the countdown.
        if (otpTime == DateTime.MinValue)
            UpdateOTPCode();

        else
        {
            ValidSeconds = OTPAuth?.RemainingSeconds;
            if (ValidSeconds > 28 || ValidSeconds < 2)
                UpdateOTPCode();
        }
    }

    #endregion
    public virtual void StopOtherTasks() { }

    internal override async Task OnAppearing() {
        LoadItem(postUsage: true);
    }

    internal override async Task OnDisappearing() {
        StopTimer();
        StopOtherTasks();
    }
}
