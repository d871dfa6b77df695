using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using CentralHostStub;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using PhoneHost;
using Plugin.Fingerprint.Abstractions;
using Telreria;
using Telreria.TechClient;
using Telreria.TechClient.Mobile.ViewModels;
using Telreria.TechClient.Mobile.Views;
using Xunit;
using ZXing.Net.Maui.Controls;
using static Telreria.RESTData;

namespace TechClientMobile.Tests;

/// <summary>
/// The app keeps itself in statics, so one phone runs per test process: every test of the phone
/// is in this collection and shares one session.
/// </summary>
[CollectionDefinition("Phone", DisableParallelization = true)]
public class PhoneCollection : ICollectionFixture<PhoneSession> { }

/// <summary>
/// One phone (examples/PhoneHost) against one central host stand-in (stubs/CentralHost) on
/// 127.0.0.1. The other machines are played with the project's own classes: the tech's desktop
/// (its keys, the pairing share, a tech password), the agents (managed accounts encrypted for the
/// tech), a vault manager (a vault shared to the tech) and machines asking for logins.
/// </summary>
public sealed class PhoneSession : IDisposable
{
    public const string TotpSecret = "JBSWY3DPEHPK3PXP";

    public const int WebDomainId = 101;          // managed, local machine, with an OTP secret
    public const int DbDomainId = 102;           // just-in-time, disabled
    public const int UnknownDomainId = 999;      // asks for a login; not among the managed accounts
    public const int VaultId = 7;
    public const int RouterVaultPasswordId = 71;

    public string HostUrl { get; }
    public WebApplication CentralHost { get; }
    public StandInStore Store { get; }
    public Phone Phone { get; }

    /// <summary>The tech's keys, as the desktop client holds them.</summary>
    public KeysAES Desktop { get; }
    public RSA VaultKey { get; } = new();
    public RSA CrossDomainRequester { get; } = new();
    public RSA UnknownDomainRequester { get; } = new();
    public int MailTechPasswordId { get; }

    public PhoneSession()
    {
        // The phone first: the app's folders must be in place before its classes (Consts) are used.
        HostUrl = $"http://127.0.0.1:{FreePort()}/";
        Phone = Phone.Start(HostUrl);

        Desktop = new KeysAES
        {
            UserData = new UserData { ClientGuid = Guid.NewGuid().ToString(), TechName = "alice", FirstName = "Alice", LastName = "Tech", Email = "alice@tech.example" }
        };
        var techKey = new RSA();
        techKey.CreateKey();
        Desktop.AddKey(techKey, "Tech", "");
        foreach (var key in new[] { VaultKey, CrossDomainRequester, UnknownDomainRequester })
            key.CreateKey();

        CentralHost = CentralHostStandIn.Start(HostUrl.TrimEnd('/'), Seed(techKey));
        Store = CentralHost.Services.GetRequiredService<StandInStore>();

        // The desktop keeps a tech password on the host (TechPasswordsControl saves it so).
        var reply = DesktopHost().tech.PostTechPassword(new TechPassword
        {
            TechPasswordGuid = Guid.NewGuid(),
            Name = "Mail",
            Site = "mail.example",
            Description = "Mail account",
            EncryptedUserName = techKey.EncryptS("alice@mail.example"),
            EncryptedPassword = techKey.EncryptS("Mail-Pass-2024"),
            EncryptedSecondFactor = techKey.EncryptS(""),
            EncryptedNote = techKey.EncryptS("kept by the desktop"),
            CreatedDateTime = DateTime.UtcNow,
        }, Desktop.RSAWrapper);
        Assert.True(reply.Success, reply.Message);
        MailTechPasswordId = reply.Id;
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    string Seed(RSA techKey)
    {
        var web = new AccountInfo
        {
            DomainId = WebDomainId, DomainGuid = Guid.NewGuid(), DomainName = "web01", MachineName = "WEB01", FriendlyName = "Web server", RmmName = "rmm-web",
            AccountType = Consts.AccountType.LocalMachine, AgentType = Consts.AgentType.Managed, Status = Consts.AccountStatus.enable, AccountLeaf = "/servers",
            EncryptedUserName = techKey.EncryptS("webadmin"), EncryptedPassword = techKey.EncryptS("Web-Pass-0101"),
            EncryptedSecondFactor = techKey.EncryptS($"otpauth://totp/web01?secret={TotpSecret}"), CreatedDateTime = DateTime.UtcNow.AddDays(-1),
        };
        var db = new AccountInfo
        {
            DomainId = DbDomainId, DomainGuid = Guid.NewGuid(), DomainName = "db01", MachineName = "DB01", FriendlyName = "Database", RmmName = "rmm-db",
            AccountType = Consts.AccountType.Domain, AgentType = Consts.AgentType.JIT, Status = Consts.AccountStatus.jit_disable, AccountLeaf = "/servers",
            EncryptedUserName = techKey.EncryptS("dbadmin"), EncryptedPassword = techKey.EncryptS("Db-Pass-0102"),
            EncryptedSecondFactor = techKey.EncryptS(""), CreatedDateTime = DateTime.UtcNow.AddDays(-2),
        };
        var vault = new Vault
        {
            VaultId = VaultId, VaultGuid = Guid.NewGuid(), Name = "Team vault", Description = "Shared with alice",
            PublicKey = VaultKey.PublicKey, EncryptedPrivateKey = techKey.EncryptS(VaultKey.PrivateKey), VaultAccess = Consts.VaultAccess.visible,
        };
        var router = new VaultPassword
        {
            VaultPasswordId = RouterVaultPasswordId, VaultId = VaultId, VaultGuid = vault.VaultGuid, VaultName = vault.Name, VaultPasswordGuid = Guid.NewGuid(),
            Name = "Router", Site = "router.example", Description = "Office router", AccountLeaf = "/network",
            EncryptedUserName = VaultKey.EncryptS("netadmin"), EncryptedPassword = VaultKey.EncryptS("Router-Pass-77"),
            EncryptedSecondFactor = VaultKey.EncryptS($"otpauth://totp/router?secret={TotpSecret}"), EncryptedNote = VaultKey.EncryptS("rack 2"),
            CreatedDateTime = DateTime.UtcNow.AddDays(-3),
        };
        Domain DomainOf(AccountInfo a) => new() { DomainId = a.DomainId, DomainGuid = a.DomainGuid, Name = a.DomainName, MachineName = a.MachineName, FriendlyName = a.FriendlyName, RmmName = a.RmmName };
        var unknown = new Domain { DomainId = UnknownDomainId, DomainGuid = Guid.NewGuid(), Name = "kiosk", MachineName = "KIOSK" };
        AccountInfoRequest Request(Domain from, Domain to, RSA requester, int minutesAgo) => new()
        {
            Domain = from, ToDomain = to, RequestPublicKey = requester.PublicKey, Status = Consts.AccountInfoRequestStatus.pending,
            RequestCentralHostDateTime = DateTime.UtcNow.AddMinutes(-minutesAgo),
        };

        var seed = new
        {
            Options = new Dictionary<string, string>
            {
                ["ShowMobileTab"] = "Yes", ["UserPasswordTab"] = "Yes", ["VaultPasswordTab"] = "Yes", ["ShowLoginRequestTab"] = "Yes", ["AllowAccountCaching"] = "Yes",
            },
            AccountInfo = new[] { web, db },
            LeafsAccounts = new[] { new AccountLeaf { AccountLeafId = 1, Path = "/servers" } },
            LeafsVaults = new[] { new AccountLeaf { AccountLeafId = 2, Path = "/network" } },
            Vaults = new[] { vault },
            VaultPasswords = new[] { router },
            LoginRequests = new[]
            {
                Request(DomainOf(db), DomainOf(web), CrossDomainRequester, 2),
                Request(unknown, unknown, UnknownDomainRequester, 1),
            },
        };
        return JSON.Serialize(seed)!;
    }

    /// <summary>A REST client of the tech's, as the desktop has one.</summary>
    public CentralHost DesktopHost() => new(Desktop.ClientGuid, Desktop.PublicKey);

    public AppViewModel AppVm => Telreria.TechClient.Mobile.App.AppViewModel;

    public T OnUi<T>(Func<T> func) => Phone.Run(func);

    public void OnUi(Action action) => Phone.Run(action);

    /// <summary>Goes where the user's tap would go (a tab, or a page by route), and waits until it is there.</summary>
    public void Navigate(string route) => Phone.Ui.InvokeAsync(() => Phone.Shell.GoToAsync(route));

    public TPage WaitForPage<TPage>() where TPage : Page
    {
        Assert.True(Phone.WaitFor(() => Phone.Shell.CurrentPage is TPage), $"expected {typeof(TPage).Name}, the phone shows {Phone.CurrentPage?.GetType().Name} at {Phone.Location}");
        return (TPage)Phone.CurrentPage!;
    }

    public void WaitUntil(Func<bool> condition, string what) => Assert.True(Phone.WaitFor(condition), "timed out waiting until " + what);

    /// <summary>
    /// The desktop's half of pairing, as MobileSetupControl.Button_Click_Show does it: the tech's
    /// keys go to the host encrypted with a random share key, and the QR code carries that key.
    /// </summary>
    public string DesktopShareQr()
    {
        PasswordGenerator pg = new(16, false, true, 5, "");
        string pass = pg.CreateRandomPassword(32);
        var host = DesktopHost();
        Assert.True(host.CheckConnection());
        var res = host.tech.PutMobileShareResponse(new MobileShareResponse
        {
            ClientGuid = Desktop.ClientGuidAsGuid,
            Name = Desktop.TechName,
            UserData = Desktop.ExportJSONEncrypted(pass),
        }, Desktop.RSAWrapper);
        Assert.True(res.Success, res.Message);
        return JSON.Serialize(new MobileShareRequestKey
        {
            ClientGuid = Desktop.ClientGuidAsGuid,
            Name = Desktop.TechName,
            Host = HostUrl,
            MobileShareKey = pass,
        })!;
    }

    /// <summary>Opens the setup page and holds the QR code in front of its camera.</summary>
    public SetupPage ScanOnSetupPage(string qr)
    {
        Navigate("Setup");
        var page = WaitForPage<SetupPage>();
        Assert.True(OnUi(() => page.FindByName<CameraBarcodeReaderView>("BarcodeReader").Detect(qr)), "the camera was not detecting");
        return page;
    }

    public void Pair()
    {
        ScanOnSetupPage(DesktopShareQr());
        WaitUntil(() => AppVm.HasKeys && Phone.Shell.CurrentPage is not SetupPage, "the phone has keys and has left the setup page");
    }

    /// <summary>
    /// Pairs if needed, brings the app to the front and logs in with the owner's finger (coming to
    /// the front asks for it by itself; the Login button does otherwise).
    /// </summary>
    public void LogIn()
    {
        Phone.Fingerprint.Availability = FingerprintAvailability.Available;
        Phone.Fingerprint.FingerMatches = true;
        if (!OnUi(() => AppVm.HasKeys))
            Pair();
        Phone.Activate();
        if (!Phone.WaitFor(() => AppVm.HasLoggedIn, TimeSpan.FromSeconds(3)))
            OnUi(() => AppVm.LoginCommand.Execute(null));
        WaitUntil(() => AppVm.HasLoggedIn, "logged in");
    }

    /// <summary>Locks the app (it goes to the background) and opens it with a finger that is not the owner's.</summary>
    public void LockedInFront()
    {
        Phone.Deactivate();
        WaitUntil(() => !AppVm.HasLoggedIn, "locked");
        Phone.Fingerprint.FingerMatches = false;
        Phone.Activate();
        WaitUntil(() => AppVm.ShowMajorError, "the refused finger is reported");
        Phone.Fingerprint.FingerMatches = true;
    }

    /// <summary>The usage reports the host received for one account.</summary>
    public List<string> UsageOf(string accountType, int id)
    {
        lock (Store.Gate)
            return Store.Usage.Where(u => StandInStore.Str(u, "AccountType") == accountType && StandInStore.Int(u, "Id") == id)
                .Select(u => StandInStore.Str(u, "UsageType")).ToList();
    }

    public void SetHostOption(string name, string value)
    {
        lock (Store.Gate)
            Store.Options[name] = value;
    }

    /// <summary>The passphrase the app keeps in the phone's key store.</summary>
    public string? StoredPassphrase() => Phone.SecureStorage.GetAsync("TechClientMobilePP").GetAwaiter().GetResult();

    public void Dispose()
    {
        CentralHost.StopAsync().GetAwaiter().GetResult();
        try { Directory.Delete(Phone.FileSystem.Root, true); } catch (IOException) { }
    }
}
