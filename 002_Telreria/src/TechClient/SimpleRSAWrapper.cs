namespace Telreria.TechClient;

/// <summary>
/// The key pair a signed REST call is made with: signs request text and decrypts host
/// challenges with the private key, through the project's RSA.
/// </summary>
public class SimpleRSAWrapper
{
    private readonly RSA rsa;

    public SimpleRSAWrapper(string privateKey, string publicKey)
    {
        // PrivateKey first: setting it clears a public key set before it.
        rsa = new RSA() { PrivateKey = privateKey, PublicKey = publicKey };
    }

    public SimpleRSAWrapper(RSA rsa)
    {
        this.rsa = rsa;
    }

    /// <summary>
    /// PKCS#1 v1.5 signature over the SHA-256 of the text's UTF-16 bytes (RSA.CreateSignature).
    /// </summary>
    public string Sign(string text)
    {
        return rsa.CreateSignature(text);
    }

    public string DecryptS(string encryptedText)
    {
        return rsa.DecryptS(encryptedText);
    }
}
