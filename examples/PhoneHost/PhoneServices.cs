#pragma warning disable CS0612 // IFontNamedSizeService is obsolete, yet named font sizes in XAML still resolve through it.
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Storage;
using Plugin.Fingerprint.Abstractions;

namespace PhoneHost;

/// <summary>The app's own folders on the phone: app data and cache, under one root.</summary>
public sealed class PhoneFileSystem(string root) : IFileSystem
{
    public string Root { get; } = root;
    public string AppDataDirectory => Path.Combine(Root, "AppData");
    public string CacheDirectory => Path.Combine(Root, "Cache");

    public Task<Stream> OpenAppPackageFileAsync(string filename)
        => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename)
        => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>The phone's key store, for the life of this process.</summary>
public sealed class PhoneSecureStorage : ISecureStorage
{
    readonly Dictionary<string, string> values = new();

    public Task<string?> GetAsync(string key)
    {
        lock (values) return Task.FromResult(values.TryGetValue(key, out var v) ? v : null);
    }

    public Task SetAsync(string key, string value)
    {
        lock (values) values[key] = value;
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        lock (values) return values.Remove(key);
    }

    public void RemoveAll()
    {
        lock (values) values.Clear();
    }
}

/// <summary>The phone's clipboard.</summary>
public sealed class PhoneClipboard : IClipboard
{
    string? text;

    public string? Text => text;
    public bool HasText => !string.IsNullOrEmpty(text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? value)
    {
        text = value;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(text);
}

/// <summary>The phone's browser: it keeps the pages it was asked to open.</summary>
public sealed class PhoneBrowser : IBrowser
{
    public List<Uri> Opened { get; } = new();

    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
    {
        lock (Opened) Opened.Add(uri);
        return Task.FromResult(true);
    }
}

/// <summary>Sizes for FontSize="Small/Medium/Large/…", as a phone's platform gives them.</summary>
public sealed class PhoneFontSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small => 14,
        NamedSize.Medium => 17,
        NamedSize.Large => 22,
        NamedSize.Body => 16,
        NamedSize.Header => 14,
        NamedSize.Title => 24,
        NamedSize.Subtitle => 16,
        NamedSize.Caption => 12,
        _ => 14,
    };
}

/// <summary>
/// The phone's fingerprint sensor. <see cref="Availability"/> says whether the phone has one set
/// up; <see cref="FingerMatches"/> is whether the finger laid on it is the owner's.
/// </summary>
public sealed class PhoneFingerprint : IFingerprint
{
    public FingerprintAvailability Availability { get; set; } = FingerprintAvailability.Available;
    public bool FingerMatches { get; set; } = true;
    public List<AuthenticationRequestConfiguration> Prompts { get; } = new();

    public Task<FingerprintAvailability> GetAvailabilityAsync(bool allowAlternativeAuthentication = false)
        => Task.FromResult(Availability);

    public Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default)
    {
        lock (Prompts) Prompts.Add(authRequestConfig);
        var status = Availability != FingerprintAvailability.Available ? FingerprintAuthenticationResultStatus.NotAvailable
            : FingerMatches ? FingerprintAuthenticationResultStatus.Succeeded
            : FingerprintAuthenticationResultStatus.Failed;
        return Task.FromResult(new FingerprintAuthenticationResult { Status = status });
    }
}
