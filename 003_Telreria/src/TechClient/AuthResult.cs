/*
 * Carries a passphrase, a second-factor code, and verification and reset flags.
 */
namespace Telreria.TechClient
{
    public class AuthResult
    {
        public string? Password;
        public string? SecondFactorCode;
        public bool Verified = false;

        public bool IsResetting = false;
    }
}
