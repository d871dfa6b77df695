// Stand-in for Plugin.Fingerprint's CrossFingerprint (package not served here). It holds the
// reader the app asks; a device (or examples/PhoneHost, which plays the phone's OS) sets it.
using Plugin.Fingerprint.Abstractions;

namespace Plugin.Fingerprint;

public static class CrossFingerprint
{
    static IFingerprint? current;

    /// <summary>
    /// The fingerprint reader of this device. Until one is set, the device has none
    /// (<see cref="FingerprintAvailability.NoImplementation"/>), as on a platform the plugin does not support.
    /// </summary>
    public static IFingerprint Current
    {
        get => current ??= new NoFingerprintReader();
        set => current = value;
    }

    sealed class NoFingerprintReader : IFingerprint
    {
        public Task<FingerprintAvailability> GetAvailabilityAsync(bool allowAlternativeAuthentication = false)
            => Task.FromResult(FingerprintAvailability.NoImplementation);

        public Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default)
            => Task.FromResult(new FingerprintAuthenticationResult { Status = FingerprintAuthenticationResultStatus.NotAvailable });
    }
}
