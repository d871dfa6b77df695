/*
 * Encrypts and decrypts strings with AES in CBC mode and PKCS7 padding, in two formats. The newer
 * format (EncryptNew, DecryptNew) derives a 32-byte key from the passphrase with PBKDF2 over a
 * fresh random salt, and emits base64 of Header, salt, IV and ciphertext. The legacy format
 * (Encrypt, Decrypt) uses the passphrase itself, repeated to 32 characters, and emits base64 of IV
 * and ciphertext only. DecryptNew tells the two apart by the leading header bytes, so it reads
 * both. EncryptBytes and DecryptBytes use the same IV-first byte layout as the legacy methods.
 */
using System.Security.Cryptography;
using System.Text;

namespace Telreria;

/// <summary>
/// Based on AES-256 with CBC mode, and allows one to encrypt and decrypt files. Each Encrypt uses a new random IV, and pads the encrypted input to the 16-byte block size.
/// </summary>
public class CryptoEngineAES256 {
    public static readonly int Iterations = 1000;

    public static readonly HashAlgorithmName HashName = HashAlgorithmName.SHA256;

    public static readonly int SaltSize = 8;

    public static readonly int KeySize = 32;

    public static readonly int TagSize = 16;

    public static readonly byte[] Header = Encoding.UTF8.GetBytes("RUFAesC");

    /// <summary>
    /// Offset where the ciphertext starts in the newer format: 7 header bytes plus 8 salt bytes, so
    /// 15.
    /// </summary>
    public static readonly int HeaderSaltSize = Header.Length + SaltSize;

    public static string DecryptNew(string input, string passphrase, bool deb = false) {
        var testBytes = Convert.FromBase64String(input);
        // Take stops at the array's end, so input shorter than the header compares unequal and
        // goes to the legacy branch.
        var found = testBytes.Take(Header.Length).SequenceEqual(Header);

        if (found) {
            var cipherBytes = testBytes[HeaderSaltSize..];
                // The salt sits right after the header. The same salt must reach PassphraseToKey
                // here as at encryption, or the derived key differs and decryption fails.
                var salt = testBytes[Header.Length..HeaderSaltSize];
                return DecryptBytesToString(cipherBytes, PassphraseToKey(passphrase, salt));
        }
        else {
            // keys from Android, etc, where a seed value goes in the MSB key truncated
            var key_old = MakeKeyTheRightSize(passphrase, 0);
            // Legacy input carries no header or salt, only IV and ciphertext, so the key comes
            // straight from the passphrase, exactly as in Decrypt.
            return DecryptBytesToString(testBytes, KeyStringToBytes(key_old));
        }
    }
    public static string EncryptNew(string input, string passphrase, bool deb = false) {
        // Our default Password Based Encryption with header and salt values
        var salt = MakeSalt();
        // EncryptBytes returns IV followed by ciphertext. The loops below prepend header and salt
        // so that DecryptNew finds both at fixed offsets.
        var cipherTextBytes = EncryptBytes(Encoding.UTF8.GetBytes(input), PassphraseToKey(passphrase, salt));

        int i = 0;
        var rv = new byte[Header.Length + salt.Length + cipherTextBytes.Length];
        foreach (var v in Header) rv[i++] = v;
        foreach (var v in salt) rv[i++] = v;
        foreach (var v in cipherTextBytes) rv[i++] = v;
        return Convert.ToBase64String(rv, 0, rv.Length);
    }

    /// <summary>
    /// Grows a key by doubling it until it reaches size characters, then cuts it. For example,
    /// "abc" with size 0 targets 32: lengths go 3, 6, 12, 24, 48, then the first 32 characters are
    /// kept. An empty key is first replaced by a fixed default string.
    /// </summary>
    public static string MakeKeyTheRightSize(string key, int size = 0) {
        // default and empty string to fair passphrase, etc
        if (key.Length == 0)
            key = "1234567890";
        if (size == 0)
            size = 32;

        // Repeat for large enough sizes
        while (key.Length < size) {
            key = key + key;
        }

        return key.Substring(0, size);
    }

    private static byte[] KeyStringToBytes(string key) {
        var bytes = Encoding.UTF8.GetBytes(key);
        // Length above counts UTF-16 characters, but the key is the UTF-8 bytes, so non-ASCII
        // characters can push the byte count past 32. Cutting to KeySize keeps a valid AES-256
        // key. After MakeKeyTheRightSize the result is therefore exactly 32 bytes.
        return bytes.Length > KeySize ? bytes[..KeySize] : bytes;
    }

    public static bool KeyCheck(string _key, out string message) {
        message = "";

        try {
            // Round-trips a fixed test string through the legacy Encrypt and Decrypt. Any
            // exception becomes false, with its message passed out.
            var s = Decrypt(Encrypt(CryptoEngine.TestInputShort, _key), _key);
            if (CryptoEngine.TestInputShort == s) {
                return true;
            }
        }
        catch (Exception ex) {
            message = ex.Message;
        }

        return false;
    }

    public static byte[] PassphraseToKey(string passphrase, byte[] salt) {
        // PBKDF2 with HMAC-SHA256 and 1000 iterations. The same passphrase and salt always give
        // the same 32 bytes, which is why the salt travels with the ciphertext.
        return new Rfc2898DeriveBytes(passphrase, salt, Iterations, HashName)
            .GetBytes(KeySize);
    }

    public static byte[] MakeSalt() => GetRandomBytes(SaltSize);

    public static byte[] GetRandomBytes(int size) {
        using RandomNumberGenerator RandomProvider = RandomNumberGenerator.Create();
        var saltBytes = new byte[size];
        RandomProvider.GetBytes(saltBytes);
        return saltBytes;
    }

    public static string DecryptBytesToString(byte[] input, byte[] key) => Encoding.UTF8.GetString(DecryptBytes(input, key));

    public static byte[] EncryptBytes(byte[] inputArray, byte[] key) {
        using (Aes aes = Aes.Create()) {
            aes.Key = key;
            aes.GenerateIV();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            ICryptoTransform transform = aes.CreateEncryptor();
            // PKCS7 always adds 1 to 16 bytes, so the ciphertext is the next multiple of 16 above
            // the input length: 20 bytes become 32, and empty input becomes 16.
            var resultArray = transform.TransformFinalBlock(inputArray, 0, inputArray.Length);

            var iv = aes.IV;
            aes.Clear();

            // Layout is IV (16 bytes) then ciphertext, so 20 input bytes give 48 output bytes.
            // DecryptBytes and Decrypt expect exactly this layout.
            var output = new byte[resultArray.Length + iv.Length];
            iv.CopyTo(output, 0);
            resultArray.CopyTo(output, iv.Length);

            return output;
        }
    }

    public static byte[] DecryptBytes(byte[] inputArray, byte[] key) {
        using (Aes aes = Aes.Create()) {
            aes.Key = key;
            var blockSize = aes.BlockSize / 8; // 16

            var iv = new byte[blockSize];
            // Everything after the first block is ciphertext, and input shorter than 16 bytes
            // fails here.
            var encrypted = new byte[inputArray.Length - blockSize];

            Array.Copy(inputArray, 0, iv, 0, blockSize);
            Array.Copy(inputArray, blockSize, encrypted, 0, encrypted.Length);

            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            ICryptoTransform transform = aes.CreateDecryptor();
            // A wrong key or damaged data usually throws a CryptographicException on bad padding,
            // but CBC has no authentication, so it can also return garbage bytes.
            var resultArray = transform.TransformFinalBlock(encrypted, 0, encrypted.Length);

            aes.Clear();
            return resultArray;
        }
    }

    /// <summary>
    /// LEGACY - comm with Server API, etc
    /// </summary>
    /// <param name="input"></param>
    /// <param name="_key"></param>
    /// <returns></returns>
    public static string Encrypt(string input, string _key) {
        // Using 256-bit encryption key for AES, since input key could be longer or shorter, might as well repeat input out to 256-bit
        string key = MakeKeyTheRightSize(_key, 0);
        byte[] inputArray = UTF8Encoding.UTF8.GetBytes(input);

        using (Aes aes = Aes.Create()) {
            // The key string is 32 characters here, giving 32 bytes. No salt is used, so a
            // passphrase always maps to the same key.
            aes.Key = KeyStringToBytes(key);
            aes.GenerateIV();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            ICryptoTransform transform = aes.CreateEncryptor();
            byte[] encrypted2 = transform.TransformFinalBlock(inputArray, 0, inputArray.Length);
            var iv = aes.IV;
            aes.Clear();

            var encrypted = new byte[encrypted2.Length + iv.Length];
            iv.CopyTo(encrypted, 0);
            encrypted2.CopyTo(encrypted, iv.Length);

            // Output has no header, which is how DecryptNew recognises it as the legacy format.
            return Convert.ToBase64String(encrypted, 0, encrypted.Length);
        }
    }

    /// <summary>
    /// Decrypt, reporting failure (bad base64, wrong key, bad padding) as (false, "") instead of throwing.
    /// </summary>
    public static (bool success, string json) TryDecrypt(string input, string _key) {
        try {
            return (true, Decrypt(input, _key));
        }
        catch (Exception) {
            return (false, "");
        }
    }

    /// <summary>
    /// LEGACY - comm with Server API, etc
    /// </summary>
    /// <param name="input"></param>
    /// <param name="_key"></param>
    /// <returns></returns>
    public static string Decrypt(string input, string _key) {
        string key = MakeKeyTheRightSize(_key, 0);
        byte[] inputArray = Convert.FromBase64String(input);

        using (Aes aes = Aes.Create()) {
            aes.Key = KeyStringToBytes(key);

            int blockSize = aes.BlockSize / 8; // 16
            var iv = new byte[blockSize];
            var encrypted = new byte[inputArray.Length - blockSize];

            Array.Copy(inputArray, 0, iv, 0, blockSize);
            Array.Copy(inputArray, blockSize, encrypted, 0, encrypted.Length);

            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            ICryptoTransform transform = aes.CreateDecryptor();
            // Bad base64, input shorter than one block or bad padding all throw from here on up.
            byte[] result = transform.TransformFinalBlock(encrypted, 0, encrypted.Length);
            aes.Clear();

            return Encoding.UTF8.GetString(result);
        }
    }
}
