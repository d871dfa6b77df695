/*
 * Encrypts strings with AES-GCM under a key derived from the passphrase by PBKDF2 over a random
 * 8-byte salt, and decrypts them back. Encrypt produces base64 of header, salt, nonce, tag and
 * ciphertext. Decrypt checks the header, derives the key again from the stored salt and hands the
 * rest to DecryptBytes. There is no headerless fallback, and a tampered or wrongly keyed input is
 * rejected by the tag check instead of yielding garbage.
 */
using System.Security.Cryptography;
using System.Text;

namespace Telreria;

// Modeled after CryptoEngineAES256...
/// <summary>
/// Based on AES-GCM and allows one to encrypt and decrypt files. Each Encrypt uses a new random nonce.
/// </summary>
public class CryptoEngineAesGcm {
    public static readonly int Iterations = 1000;
    public static readonly HashAlgorithmName HashName = HashAlgorithmName.SHA256;
    public static readonly int KeySize = 32;

    public static readonly int SaltSize = 8;

    public static readonly int NonceSize = 12;

    public static readonly int TagSize = 16;

    public static readonly byte[] Header = Encoding.UTF8.GetBytes("RUFAesG");

    /// <summary>
    /// Ciphertext offset: 7 header bytes plus 8 salt bytes, so 15.
    /// </summary>
    public static readonly int HeaderSaltSize = Header.Length + SaltSize;

    public static string Decrypt(string input, string passphrase, bool deb = false) {
        var testBytes = Convert.FromBase64String(input);
        var found = testBytes.Take(Header.Length).SequenceEqual(Header);

        if (found) {
            var cipherBytes = testBytes[HeaderSaltSize..];
            var salt = testBytes[Header.Length..HeaderSaltSize];
            return Encoding.UTF8.GetString(DecryptBytes(cipherBytes, PassphraseToKey(passphrase, salt)));
        }
        else {
            throw new ArgumentException("Input to AesGcm Decrypt lacks correct header.");
        }
    }

    public static byte[] EncryptBytes(byte[] plaintext, byte[] key) {
        byte[] ciphertext;

        using (var aesGcm = new AesGcm(key, TagSize)) {
            // A fresh random 12-byte nonce on every call. GCM must not reuse a nonce under one
            // key, and the random salt also gives each call a new key.
            var nonce = MakeNonce();
            // Encrypt
            var tag = new byte[TagSize];
            // GCM adds no padding, so the ciphertext is exactly as long as the plaintext.
            ciphertext = new byte[plaintext.Length];
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

            // Layout is nonce (12), tag (16), ciphertext. DecryptBytes slices at these fixed
            // offsets.
            return [.. nonce, .. tag, .. ciphertext];
        }
    }

    public static byte[] DecryptBytes(byte[] input, byte[] key) {
        // Use of Using systax here.  AesGcm is disposible object.
        using (var aesGcm = new AesGcm(key, TagSize)) {
            // Nonce is first 12 bytes, then tag of 16 bytes, rest is ciphertext
            byte[] nonce = input[0..NonceSize];
            byte[] tag = input[NonceSize..(NonceSize + TagSize)];
            // Input shorter than 28 bytes makes these range slices throw.
            byte[] ciphertext = input[(NonceSize + TagSize)..];
            // Decrypt
            var plainBytes = new byte[ciphertext.Length];
            // Throws a CryptographicException when the tag does not match, as with a wrong
            // passphrase or altered bytes, and writes no usable plaintext.
            aesGcm.Decrypt(nonce, ciphertext, tag, plainBytes);

            return plainBytes;
        }
    }

    public static string Encrypt(string input, string passphrase) {
        // Our default Password Based Encryption with header and salt values
        var salt = MakeSalt();
        var cipherTextBytes = EncryptBytes(Encoding.UTF8.GetBytes(input), PassphraseToKey(passphrase, salt));

        int i = 0;
        // For 10 plaintext bytes the total is 7 + 8 + 12 + 16 + 10 = 53 bytes, which is 72 base64
        // characters.
        var rv = new byte[Header.Length + salt.Length + cipherTextBytes.Length];
        foreach (var v in Header) rv[i++] = v;
        foreach (var v in salt) rv[i++] = v;
        foreach (var v in cipherTextBytes) rv[i++] = v;
        return Convert.ToBase64String(rv, 0, rv.Length);
    }

    public static bool KeyCheck(string passphrase, out string message) {
        message = "";

        try {
            // Full round trip of a fixed test string. Exceptions become false, with the message
            // passed out.
            var s = Decrypt(Encrypt(CryptoEngine.TestInputLong, passphrase), passphrase);
            return s == CryptoEngine.TestInputLong;
        }
        catch (Exception ex) {
            message = ex.Message;
        }

        return false;
    }

    public static byte[] PassphraseToKey(string passphrase, byte[] salt) {
        return new Rfc2898DeriveBytes(passphrase, salt, Iterations, HashName)
            .GetBytes(KeySize);
    }

    public static byte[] MakeSalt() => GetRandomBytes(SaltSize);
    public static byte[] MakeNonce() => GetRandomBytes(NonceSize);
    public static byte[] GetRandomBytes(int size) {
        using RandomNumberGenerator RandomProvider = RandomNumberGenerator.Create();
        var saltBytes = new byte[size];
        RandomProvider.GetBytes(saltBytes);
        return saltBytes;
    }
}
