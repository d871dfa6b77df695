// Stand-in for Plugin.Fingerprint.Abstractions (package not served here): the reader interface,
// the request the app builds and the result it reads.
namespace Plugin.Fingerprint.Abstractions;

public interface IFingerprint
{
    Task<FingerprintAvailability> GetAvailabilityAsync(bool allowAlternativeAuthentication = false);
    Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default);
}

public enum FingerprintAvailability
{
    Available,
    NoImplementation
}

public enum FingerprintAuthenticationResultStatus
{
    Unknown,
    Succeeded,
    Failed,
    NotAvailable
}

public class AuthenticationRequestConfiguration
{
    public AuthenticationRequestConfiguration(string title, string reason)
    {
        Title = title;
        Reason = reason;
    }

    public string Title { get; }
    public string Reason { get; }
}

public class FingerprintAuthenticationResult
{
    /// <summary>True only when the reader recognised the finger.</summary>
    public bool Authenticated => Status == FingerprintAuthenticationResultStatus.Succeeded;
    public FingerprintAuthenticationResultStatus Status { get; set; }
}
