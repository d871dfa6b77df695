using System.Diagnostics;
using Microsoft.Maui.Controls;
using OtpNet;
using PhoneHost;
using Plugin.Fingerprint.Abstractions;
using Telreria;
using Telreria.TechClient.Mobile.ViewModels;
using Telreria.TechClient.Mobile.Views;
using Xunit;
using static TechClientMobile.Tests.PhoneSession;

namespace TechClientMobile.Tests;

/// <summary>
/// Each of the phone's jobs, from the app's start, through its own pages, commands and view models,
/// against the central host stand-in.
/// </summary>
[Collection("Phone")]
public class PhoneJobTests(PhoneSession s)
{
    [Fact]
    public void PhoneHost_StartsTheAppOnItsAboutPage()
    {
        // PhoneHost as built in its own folder (bin/<configuration>/net10.0), as `dotnet run` starts it.
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        string configuration = testBin.Parent!.Name;
        string root = testBin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        string phoneHost = Path.Combine(root, "examples", "PhoneHost", "bin", configuration, testBin.Name, "PhoneHost.dll");
        var run = Process.Start(new ProcessStartInfo("dotnet", [phoneHost, s.HostUrl])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        string output = run.StandardOutput.ReadToEnd();
        string errors = run.StandardError.ReadToEnd();
        Assert.True(run.WaitForExit(60000));
        Assert.True(run.ExitCode == 0, output + errors);
        Assert.Equal("Opened on AboutPage (//About)", output.Trim());
    }

    [Fact]
    public void Pairing_ByTheDesktopsQrCode_SavesTheKeysAndLogsIn()
    {
        s.LogIn();
        s.LockedInFront();
        string? oldPassphrase = s.StoredPassphrase();
        var prompts = s.Phone.Fingerprint.Prompts.Count;

        s.ScanOnSetupPage(s.DesktopShareQr());

        s.WaitUntil(() => s.StoredPassphrase() != oldPassphrase && s.Phone.Shell.CurrentPage is not SetupPage, "new keys are saved and setup is left");
        Assert.True(s.OnUi(() => s.AppVm.HasKeys));
        Assert.Equal(s.Desktop.ClientGuid, s.OnUi(() => s.AppVm.ClientGuid));
        Assert.True(File.Exists(Consts.AESPath));
        // Setup asks About to log in: the fingerprint prompt comes up and the tabs open.
        s.WaitUntil(() => s.AppVm.HasLoggedIn, "logged in after pairing");
        Assert.Equal(prompts + 1, s.Phone.Fingerprint.Prompts.Count);
    }

    [Fact]
    public void Pairing_WithAShareTheHostDoesNotHave_AsksToStartAgain()
    {
        s.LogIn();
        var qr = JSON.Serialize(new RESTData.MobileShareRequestKey { ClientGuid = s.Desktop.ClientGuidAsGuid, Name = "nobody", Host = s.HostUrl, MobileShareKey = "x" })!;

        var page = s.ScanOnSetupPage(qr);

        var vm = (SetupViewModel)s.OnUi(() => page.BindingContext);
        s.WaitUntil(() => vm.ErrorText != "", "an error is shown");
        Assert.Equal("Request not found; please restart the process on the desktop.", s.OnUi(() => vm.ErrorText));
        Assert.False(s.OnUi(() => vm.ContactingCH));
        Assert.True(s.OnUi(() => vm.BeScanning));
        Assert.True(s.OnUi(() => s.AppVm.HasKeys));
        s.Navigate("///About");
    }

    [Fact]
    public void Login_WithTheOwnersFinger_OpensTheTabsTheHostAllows()
    {
        s.LogIn();
        s.Phone.Deactivate();
        s.WaitUntil(() => !s.AppVm.HasLoggedIn, "locked");
        s.SetHostOption("VaultPasswordTab", "No");
        s.SetHostOption("AllowAccountCaching", "No");
        try
        {
            File.Delete(Consts.PathForManagedLeafCacheFile);
            s.OnUi(() => { s.AppVm.ItemsManaged = []; s.AppVm.LastPage = Consts.MobilePages.Managed; });
            var prompts = s.Phone.Fingerprint.Prompts.Count;

            s.Phone.Activate();

            s.WaitUntil(() => s.AppVm.HasLoggedIn, "logged in");
            Assert.Equal(prompts + 1, s.Phone.Fingerprint.Prompts.Count);
            var tabs = s.OnUi(() => s.Phone.Shell.Items.SelectMany(i => i.Items).SelectMany(i => i.Items).ToDictionary(c => c.Title, c => c.IsVisible));
            Assert.True(tabs["Managed"]);
            Assert.True(tabs["User"]);
            Assert.False(tabs["Vault"]);
            Assert.True(tabs["Login Requests"]);
            // The first page opened already keeps to the host's no-caching policy.
            s.WaitUntil(() => s.AppVm.ItemsManaged.Count == 2, "the managed accounts are loaded");
            Assert.False(File.Exists(Consts.PathForManagedLeafCacheFile));
        }
        finally
        {
            s.SetHostOption("VaultPasswordTab", "Yes");
            s.SetHostOption("AllowAccountCaching", "Yes");
            s.Phone.Deactivate();
            s.WaitUntil(() => !s.AppVm.HasLoggedIn, "locked");
        }
    }

    [Fact]
    public void Login_WithAFingerThatIsNotTheOwners_StaysLocked_TillTheOwnersFinger()
    {
        s.LogIn();

        s.LockedInFront();

        Assert.Equal("Failed to authenticate with biometrics.", s.OnUi(() => s.AppVm.MajorError));
        Assert.False(s.OnUi(() => s.AppVm.HasLoggedIn));
        Assert.IsType<AboutPage>(s.Phone.CurrentPage);

        s.Phone.Fingerprint.Availability = FingerprintAvailability.NoImplementation;
        s.OnUi(() => s.AppVm.LoginCommand.Execute(null));
        s.WaitUntil(() => s.AppVm.MajorError == "Biometrics are not available; please set them up on this device.", "a phone without biometrics is refused");
        Assert.False(s.OnUi(() => s.AppVm.HasLoggedIn));
        s.Phone.Fingerprint.Availability = FingerprintAvailability.Available;

        s.OnUi(() => s.AppVm.LoginCommand.Execute(null));

        s.WaitUntil(() => s.AppVm.HasLoggedIn && !s.AppVm.ShowMajorError, "logged in with the owner's finger");
    }

    [Fact]
    public void GoingToTheBackground_LocksTheApp_AndComingBackLogsInAgain()
    {
        s.LogIn();
        s.Navigate("///User");
        s.WaitForPage<TechAccountsPage>();

        s.Phone.Deactivate();

        s.WaitUntil(() => !s.AppVm.HasLoggedIn && s.Phone.Shell.CurrentPage is AboutPage, "locked on About");
        Assert.False(s.OnUi(() => s.AppVm.ShowUserTab || s.AppVm.ShowVaultTab || s.AppVm.ShowLoginRequestsTab));

        s.Phone.Activate();

        s.WaitUntil(() => s.AppVm.HasLoggedIn, "logged in again");
        s.WaitForPage<TechAccountsPage>();
    }

    [Fact]
    public void ManagedAccounts_ListSearchOpenCopyAndOtp_ReportUsage()
    {
        s.LogIn();
        s.Navigate("///Managed");
        var page = s.WaitForPage<ManagedAccountsPage>();
        var vm = (ManagedAccountsViewModel)s.OnUi(() => page.BindingContext);
        s.WaitUntil(() => vm.Items.Count == 2, "both managed accounts are listed");

        s.OnUi(() => { vm.SearchText = "web"; vm.SearchTextChangedCommand.Execute(null); });
        s.WaitUntil(() => vm.Items.Count == 1, "the search keeps one account");
        var web = s.OnUi(() => vm.Items[0]);
        Assert.Equal(WebDomainId, web.DomainId);
        s.OnUi(() => { vm.SearchText = ""; vm.SearchBar_TextChanged(); });

        s.OnUi(() => vm.ItemTapped.Execute(web));
        var details = s.WaitForPage<ManagedAccountDetailsPage>();
        var dvm = (ManagedAccountDetailsViewModel)s.OnUi(() => details.BindingContext);
        s.WaitUntil(() => dvm.Account?.DomainId == WebDomainId && dvm.OTPCode != "", "web01 is open with its OTP code");
        Assert.Equal("webadmin", s.OnUi(() => dvm.Account.UserName));

        s.OnUi(() => dvm.Copy.Execute(dvm.Account.UserName));
        s.WaitUntil(() => s.Phone.Clipboard.Text == "webadmin", "the user name is on the clipboard");
        s.OnUi(() => dvm.Copy.Execute(dvm.Account.Password));
        s.WaitUntil(() => s.Phone.Clipboard.Text == "Web-Pass-0101", "the password is on the clipboard");

        var totp = new Totp(Base32Encoding.ToBytes(TotpSecret));
        Assert.True(totp.VerifyTotp(s.OnUi(() => dvm.OTPCode), out _, new VerificationWindow(1, 1)));
        s.WaitUntil(() => s.UsageOf("Managed", WebDomainId).Count(u => u == "copy mobile") >= 2, "the host has the copies");
        Assert.Contains("view mobile", s.UsageOf("Managed", WebDomainId));
        s.Navigate("///Managed");
    }

    [Fact]
    public void ManagedAccount_JitEnable_ReachesTheHostAndShowsEnabled()
    {
        s.LogIn();
        s.Navigate("///Managed");
        var page = s.WaitForPage<ManagedAccountsPage>();
        var vm = (ManagedAccountsViewModel)s.OnUi(() => page.BindingContext);
        s.WaitUntil(() => vm.Items.Any(a => a.DomainId == DbDomainId), "db01 is listed");
        s.OnUi(() => vm.ItemTapped.Execute(vm.Items.First(a => a.DomainId == DbDomainId)));
        var details = s.WaitForPage<ManagedAccountDetailsPage>();
        var dvm = (ManagedAccountDetailsViewModel)s.OnUi(() => details.BindingContext);
        s.WaitUntil(() => dvm.Account?.DomainId == DbDomainId, "db01 is open");
        Assert.Equal("Enable", s.OnUi(() => dvm.Account.JITEnableLabel));

        s.OnUi(() => dvm.ToggleJITEnabled.Execute(null));

        lock (s.Store.Gate)
            Assert.Contains(s.Store.JitRequests, r => CentralHostStub.StandInStore.Int(r, "DomainId") == DbDomainId && CentralHostStub.StandInStore.Str(r, "Status") == Consts.AccountStatus.jit_enable);
        s.WaitUntil(() => dvm.Account.Status == Consts.AccountStatus.jit_enable && dvm.JITCanExtend, "the poll has the host's new status");
        // The open page shows it: the status line and the password row.
        var labels = s.OnUi(() => details.GetVisualTreeDescendants().OfType<Label>().ToList());
        s.WaitUntil(() => labels.Any(l => l.Text == "Enabled"), "the page shows Enabled");
        var passwordRow = s.OnUi(() => details.GetVisualTreeDescendants().OfType<StackLayout>().First(l => l.Children.OfType<Label>().Any(t => t.Text == "Password:")));
        Assert.True(s.OnUi(() => passwordRow.IsVisible));
        s.Navigate("///Managed");
    }

    [Fact]
    public void TechPasswords_ListOpenAndCopy_ReportUsage()
    {
        s.LogIn();
        s.Navigate("///User");
        var page = s.WaitForPage<TechAccountsPage>();
        var vm = (TechAccountsViewModel)s.OnUi(() => page.BindingContext);
        s.WaitUntil(() => vm.Items.Count == 1, "the desktop's tech password is listed");
        var mail = s.OnUi(() => vm.Items[0]);
        Assert.Equal(("Mail", "mail.example", "alice@mail.example"), s.OnUi(() => (mail.Name, mail.Site, mail.UserName)));

        s.OnUi(() => vm.ItemTapped.Execute(mail));
        var details = s.WaitForPage<TechAccountDetailsPage>();
        var dvm = (TechAccountDetailsViewModel)s.OnUi(() => details.BindingContext);
        s.WaitUntil(() => dvm.Account?.TechPasswordId == s.MailTechPasswordId, "Mail is open");
        s.OnUi(() => dvm.Copy.Execute(dvm.Account.Password));

        s.WaitUntil(() => s.Phone.Clipboard.Text == "Mail-Pass-2024", "the password is on the clipboard");
        s.WaitUntil(() => s.UsageOf("User", s.MailTechPasswordId).Contains("copy mobile"), "the host has the copy");
        Assert.Contains("view mobile", s.UsageOf("User", s.MailTechPasswordId));
        s.Navigate("///User");
    }

    [Fact]
    public void VaultCredentials_ListOpenAndCopy_ReportUsage()
    {
        s.LogIn();
        s.Navigate("///Vault");
        var page = s.WaitForPage<VaultAccountsPage>();
        var vm = (VaultAccountsViewModel)s.OnUi(() => page.BindingContext);
        s.WaitUntil(() => vm.Items.Count == 1, "the vault credential is listed");
        var router = s.OnUi(() => vm.Items[0]);
        Assert.Equal(("Router", "Team vault", true, "netadmin"), s.OnUi(() => (router.Name, router.VaultName, router.IsShared, router.UserName)));

        s.OnUi(() => vm.ItemTapped.Execute(router));
        var details = s.WaitForPage<VaultAccountDetailsPage>();
        var dvm = (VaultAccountDetailsViewModel)s.OnUi(() => details.BindingContext);
        s.WaitUntil(() => dvm.Account?.VaultPasswordId == RouterVaultPasswordId, "Router is open");
        // The OTP section follows IsSFVisible, which changes once the credential is loaded.
        var mfa = s.OnUi(() => details.GetVisualTreeDescendants().OfType<StackLayout>().First(l => l.Children.OfType<Label>().Any(t => t.Text == "MFA:")));
        s.WaitUntil(() => mfa.IsVisible, "the OTP section is shown");
        s.OnUi(() => dvm.Copy.Execute(dvm.Account.Password));

        s.WaitUntil(() => s.Phone.Clipboard.Text == "Router-Pass-77", "the password is on the clipboard");
        s.WaitUntil(() => s.UsageOf("Vault", RouterVaultPasswordId).Contains("copy mobile"), "the host has the copy");
        Assert.Contains("view mobile", s.UsageOf("Vault", RouterVaultPasswordId));
        s.Navigate("///Vault");
    }

    LoginRequestsDetailsViewModel OpenLoginRequest(int domainId)
    {
        s.LogIn();
        s.Navigate("///Managed");
        var managed = (ManagedAccountsViewModel)s.OnUi(() => s.WaitForPage<ManagedAccountsPage>().BindingContext);
        s.WaitUntil(() => managed.Items.Count == 2, "the managed accounts are loaded");
        s.Navigate("///LoginRequests");
        var page = s.WaitForPage<LoginRequestsPage>();
        var vm = (LoginRequestsViewModel)s.OnUi(() => page.BindingContext);
        s.WaitUntil(() => vm.Items.Any(r => r.Domain.DomainId == domainId), $"the request from domain {domainId} is listed");
        s.OnUi(() => vm.ItemTapped.Execute(vm.Items.First(r => r.Domain.DomainId == domainId)));
        var details = s.WaitForPage<LoginRequestsDetailsPage>();
        var dvm = (LoginRequestsDetailsViewModel)s.OnUi(() => details.BindingContext);
        s.WaitUntil(() => dvm.Account?.Domain.DomainId == domainId, "the request is open");
        return dvm;
    }

    System.Text.Json.Nodes.JsonNode? AnswerFor(Telreria.RSA requester)
    {
        lock (s.Store.Gate)
            return s.Store.LoginAnswers.LastOrDefault(a => CentralHostStub.StandInStore.Str(a, "RequestPublicKey") == requester.PublicKey)?.DeepClone();
    }

    [Fact]
    public void LoginRequest_ForAnotherMachinesLogin_ShowsTheRequester_AndApprove_SendsThatLogin()
    {
        var dvm = OpenLoginRequest(DbDomainId);
        var details = (LoginRequestsDetailsPage)s.Phone.CurrentPage!;
        var fromMachine = s.OnUi(() => details.GetVisualTreeDescendants().OfType<StackLayout>().First(l => l.Children.OfType<Label>().Any(t => t.Text == "Request From Machine")));
        s.WaitUntil(() => fromMachine.IsVisible, "the requesting machine is shown");

        s.OnUi(() => dvm.Approve.Execute(null));

        // db01 asks for web01's login: the requester gets web01's, encrypted to its own key.
        s.WaitUntil(() => AnswerFor(s.CrossDomainRequester) != null, "the host has the answer");
        var answer = AnswerFor(s.CrossDomainRequester)!;
        Assert.Equal(Consts.AccountInfoRequestStatus.approved, CentralHostStub.StandInStore.Str(answer, "Status"));
        Assert.Equal("webadmin", s.CrossDomainRequester.DecryptS(CentralHostStub.StandInStore.Str(answer, "EncryptedUserName"), true));
        Assert.Equal("Web-Pass-0101", s.CrossDomainRequester.DecryptS(CentralHostStub.StandInStore.Str(answer, "EncryptedPassword"), true));
        var list = s.WaitForPage<LoginRequestsPage>();
        var vm = (LoginRequestsViewModel)s.OnUi(() => list.BindingContext);
        s.WaitUntil(() => vm.Items.All(r => r.Domain.DomainId != DbDomainId), "the answered request has left the list");
    }

    [Fact]
    public void LoginRequest_ForAMachineThatIsNotManaged_CanBeDenied()
    {
        var dvm = OpenLoginRequest(UnknownDomainId);

        s.OnUi(() => dvm.Approve.Execute(null));
        s.OnUi(() => dvm.Deny.Execute(null));

        s.WaitUntil(() => AnswerFor(s.UnknownDomainRequester) != null, "the host has the answer");
        Assert.Equal(Consts.AccountInfoRequestStatus.denied, CentralHostStub.StandInStore.Str(AnswerFor(s.UnknownDomainRequester), "Status"));
        Assert.Empty(s.Phone.Ui.Unhandled);
    }

    [Fact]
    public void BigLetterView_ShowsTheValueInGroupsOfFive_AndCopiesIt()
    {
        s.LogIn();
        s.Navigate("///User");
        var vm = (TechAccountsViewModel)s.OnUi(() => s.WaitForPage<TechAccountsPage>().BindingContext);
        s.WaitUntil(() => vm.Items.Count == 1, "the tech password is listed");
        s.OnUi(() => vm.ItemTapped.Execute(vm.Items[0]));
        var dvm = (TechAccountDetailsViewModel)s.OnUi(() => s.WaitForPage<TechAccountDetailsPage>().BindingContext);
        s.WaitUntil(() => dvm.Account != null, "the tech password is open");

        s.OnUi(() => dvm.PasswordTapped.Execute(dvm.Account.Password));

        var page = s.WaitForPage<StringDetailsPage>();
        var big = (StringDetailsViewModel)s.OnUi(() => page.BindingContext);
        s.WaitUntil(() => big.Parts.Count > 0, "the value is shown");
        Assert.Equal("Password", s.OnUi(() => big.Title));
        Assert.Equal(new[] { "Mail-", "Pass-", "2024" }, s.OnUi(() => big.Parts.ToArray()));
        Assert.Equal(new[] { "Mail-", "Pass-", "2024" }, s.OnUi(() => page.GetVisualTreeDescendants().OfType<Label>().Where(l => l.FontSize == 40).Select(l => l.Text).ToArray()));

        s.OnUi(() => big.Copy.Execute(null));
        s.WaitUntil(() => s.Phone.Clipboard.Text == "Mail-Pass-2024", "the whole value is on the clipboard");
        s.Navigate("///User");
    }

    [Fact]
    public void About_ShowsTheKeysAndHost_AndOpensTheWebSite()
    {
        s.LogIn();
        s.Navigate("///About");
        var page = s.WaitForPage<AboutPage>();
        var texts = s.OnUi(() => page.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToList());
        Assert.Contains($"Version: {Consts.Version}", texts);
        Assert.Contains("Keys Set Up: True", texts);
        Assert.Contains($"ClientGUID: \"{s.Desktop.ClientGuid}\"", texts);
        Assert.Contains($"Host: {s.HostUrl}", texts);

        s.OnUi(() => s.AppVm.OpenWebCommand.Execute(null));

        s.WaitUntil(() => s.Phone.Browser.Opened.Count > 0, "the browser was asked to open the web site");
        Assert.Equal("https://vendor.example/", s.Phone.Browser.Opened[^1].ToString());
    }
}
