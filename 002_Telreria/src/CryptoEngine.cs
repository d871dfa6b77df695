/*
 * Encrypts and decrypts strings with a text key by routing each call, according to a CryptoAlg
 * value, to one of three engines. CryptoAlg.Default is replaced by the mutable static defaultAlg,
 * initially AES256, so changing that field changes every call that does not name an algorithm. The
 * TripleDES engine stretches the key to 24 characters, derives key bytes, encrypts UTF-8 text in
 * ECB mode with PKCS7 padding and returns Base64; Decrypt repeats the same key derivation and
 * reverses the other steps.
 */
namespace Telreria;
using System;
using System.Security.Cryptography;
using System.Text;

public class CryptoEngine
{
    public enum CryptoAlg
    {
        Default = 0,
        TripleDES = 1,
        AES256 = 2,
        AESGCM = 3
    }

    /// <summary>
    /// This field is read at call time. If it were set to Default, none of the branches would
    /// match, and the methods would return "" or the "Unknown CryptoAlg" message.
    /// </summary>
    public static CryptoAlg defaultAlg = CryptoAlg.AES256;

    /// <summary>
    /// KeyCheck encrypts and decrypts this text to prove that a key round-trips.
    /// </summary>
    public readonly static string TestInputShort = "This is a test string";
    public readonly static string TestInputLong = "Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat. Duis aute irure dolor in reprehenderit in voluptate velit esse cillum dolore eu fugiat nulla pariatur. Excepteur sint occaecat cupidatat non proident, sunt in culpa qui officia deserunt mollit anim id est laborum.";


    /// <summary>
    /// An explicit AESGCM has no branch here, so it falls through to sizing by defaultAlg. When
    /// defaultAlg is itself AESGCM, the result is "". Only the TripleDES and AES256 engines provide
    /// key sizing.
    /// </summary>
    public static string MakeKeyTheRightSize(string key, int size = 0, CryptoAlg alg = CryptoAlg.Default)
    {
        if (alg == CryptoAlg.Default) {
            alg = defaultAlg;
        }
        else if (alg == CryptoAlg.TripleDES) {
            return CryptoEngineTripleDES.MakeKeyTheRightSize(key, size);
        }
        else if (alg == CryptoAlg.AES256) {
            return CryptoEngineAES256.MakeKeyTheRightSize(key, size);
        }
        
        if (defaultAlg == CryptoAlg.TripleDES) {
            return CryptoEngineTripleDES.MakeKeyTheRightSize(key, size);
        }
        else if (defaultAlg == CryptoAlg.AES256) {
            return CryptoEngineAES256.MakeKeyTheRightSize(key, size);
        }
        return "";
    }

    /// <summary>
    /// Same dispatch shape as Encrypt and Decrypt: an explicit algorithm returns at once, while
    /// Default is swapped for defaultAlg and handled by the second chain.
    /// </summary>
    public static bool KeyCheck(string _key, out string message, CryptoAlg alg = CryptoAlg.Default)
    {
        if (alg == CryptoAlg.Default) {
            alg = defaultAlg;
        }
        else if (alg == CryptoAlg.TripleDES) {
            return CryptoEngineTripleDES.KeyCheck(_key, out message);
        }
        else if (alg == CryptoAlg.AES256) {
            return CryptoEngineAES256.KeyCheck(_key, out message);
        }
        else if (alg == CryptoAlg.AESGCM) {
            return CryptoEngineAesGcm.KeyCheck(_key, out message);
        }
        
        if (defaultAlg == CryptoAlg.TripleDES) {
            return CryptoEngineTripleDES.KeyCheck(_key, out message);
        }
        else if (defaultAlg == CryptoAlg.AES256) {
            return CryptoEngineAES256.KeyCheck(_key, out message);
        }
        else if (defaultAlg == CryptoAlg.AESGCM) {
            return CryptoEngineAesGcm.KeyCheck(_key, out message);
        }
        
        message = "Unknown CryptoAlg";
        return false;
    }

    public static string Encrypt(string input, string _key, CryptoAlg alg = CryptoAlg.Default)
    {
        if (alg == CryptoAlg.Default) {
            alg = defaultAlg;
        }
        else if (alg == CryptoAlg.TripleDES) {
            return CryptoEngineTripleDES.Encrypt(input, _key);
        }
        else if (alg == CryptoAlg.AES256) {
            return CryptoEngineAES256.Encrypt(input, _key);
        }
        else if (alg == CryptoAlg.AESGCM) {
            return CryptoEngineAesGcm.Encrypt(input, _key);
        }
        
        if (defaultAlg == CryptoAlg.TripleDES) {
            return CryptoEngineTripleDES.Encrypt(input, _key);
        }
        else if (defaultAlg == CryptoAlg.AES256) {
            return CryptoEngineAES256.Encrypt(input, _key);
        }
        else if (defaultAlg == CryptoAlg.AESGCM) {
            return CryptoEngineAesGcm.Encrypt(input, _key);
        }
        return "";
    }

    /// <summary>
    /// The AES-GCM engine receives an extra false argument that the other engines' Decrypt methods
    /// do not take.
    /// </summary>
    public static string Decrypt(string input, string _key, CryptoAlg alg = CryptoAlg.Default)
    {
        if (alg == CryptoAlg.Default) {
            alg = defaultAlg;
        }
        else if (alg == CryptoAlg.TripleDES) {
            return CryptoEngineTripleDES.Decrypt(input, _key);
        }
        else if (alg == CryptoAlg.AES256) {
            return CryptoEngineAES256.Decrypt(input, _key);
        }
        else if (alg == CryptoAlg.AESGCM) {
            return CryptoEngineAesGcm.Decrypt(input, _key, false);
        }
        
        if (defaultAlg == CryptoAlg.TripleDES) {
            return CryptoEngineTripleDES.Decrypt(input, _key);
        }
        else if (defaultAlg == CryptoAlg.AES256) {
            return CryptoEngineAES256.Decrypt(input, _key);
        }
        else if (defaultAlg == CryptoAlg.AESGCM) {
            return CryptoEngineAesGcm.Decrypt(input, _key, false);
        }
        return "";
    }
}

public class CryptoEngineTripleDES
    {
        /// <summary>
        /// Repeats the key until it reaches the size and then cuts off the excess. With size 0 the
        /// size becomes 24, so "abc" repeats eight times to exactly 24 characters, and a
        /// 10-character key grows to 30 and is trimmed to 24. An empty key is first replaced by a
        /// fixed string, because repeating "" would never grow. A null key throws at Length.
        /// </summary>
        public static string MakeKeyTheRightSize(string key, int size = 0)
        {
            if (key.Length == 0) {
                key = "1234567890";
            }
            if (size == 0) {
                size = 24;
            }
            string ret = key;
            while (ret.Length < size) {
                ret += key;
            }
            return ret.Substring(0, size);
        }

        /// <summary>
        /// Exceptions become the message and a false result. A round trip that completes but
        /// returns different text also gives false, with an empty message.
        /// </summary>
        public static bool KeyCheck(string _key, out string message)
        {
            message = "";
            try {
                string encrypted = Encrypt(CryptoEngine.TestInputShort, _key);
                string decrypted = Decrypt(encrypted, _key);
                if (CryptoEngine.TestInputShort == decrypted) {
                    return true;
                }
            }
            catch (Exception e) {
                message = e.Message;
            }
            return false;
        }

        /// <summary>
        /// Slices the UTF-8 bytes to the sized key's character count, 24, so a key with multi-byte
        /// characters keeps only its first 24 bytes. If those bytes form a weak TripleDES key, the
        /// method uses the first 24 bytes of the SHA-256 hash of the unsized key instead. For
        /// example, "abcdefgh" tripled is weak because its three 8-byte parts are equal.
        /// </summary>
        private static byte[] KeyBytes(string sizedKey, string _key)
        {
            byte[] keyBytes = UTF8Encoding.UTF8.GetBytes(sizedKey)[..sizedKey.Length];
            if (TripleDES.IsWeakKey(keyBytes)) {
                keyBytes = SHA256.HashData(UTF8Encoding.UTF8.GetBytes(_key))[..sizedKey.Length];
            }
            return keyBytes;
        }

        /// <summary>
        /// Encrypt and Decrypt must derive the key in the same way, through MakeKeyTheRightSize and
        /// then KeyBytes. ECB uses no IV, so the Base64 text is the whole ciphertext, and equal
        /// plaintexts under the same key give equal output.
        /// </summary>
        public static string Encrypt(string input, string _key)
        {
            string sizedKey = MakeKeyTheRightSize(_key);
            byte[] inputArray = UTF8Encoding.UTF8.GetBytes(input);
            using (TripleDES tripleDES = TripleDES.Create()) {
                tripleDES.Key = KeyBytes(sizedKey, _key);
                tripleDES.Mode = CipherMode.ECB;
                tripleDES.Padding = PaddingMode.PKCS7;
                ICryptoTransform cTransform = tripleDES.CreateEncryptor();
                byte[] resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
                tripleDES.Clear();
                return Convert.ToBase64String(resultArray, 0, resultArray.Length);
            }
        }

        /// <summary>
        /// The input must be the Base64 of a TripleDES ciphertext. Invalid Base64 throws
        /// FormatException, and a wrong key usually fails PKCS7 padding removal with a
        /// CryptographicException.
        /// </summary>
        public static string Decrypt(string input, string _key)
        {
            string sizedKey = MakeKeyTheRightSize(_key);
            byte[] inputArray = Convert.FromBase64String(input);
            using (TripleDES tripleDES = TripleDES.Create()) {
                tripleDES.Key = KeyBytes(sizedKey, _key);
                tripleDES.Mode = CipherMode.ECB;
                tripleDES.Padding = PaddingMode.PKCS7;
                ICryptoTransform cTransform = tripleDES.CreateDecryptor();
                byte[] resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
                tripleDES.Clear();
                return UTF8Encoding.UTF8.GetString(resultArray);
            }
        }
    }
