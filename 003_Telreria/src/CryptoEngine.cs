/*
 * Encrypts and decrypts strings with a chosen cipher. CryptoEngine sends each call to one
 * per-algorithm class, and it resolves CryptoAlg.Default through the shared static defaultAlg at
 * the moment of the call. CryptoEngineTripleDES stretches or cuts a text key to 24 characters and
 * turns it into key bytes. It then runs Triple DES in ECB mode with PKCS7 padding and returns
 * Base64 text. Decrypt must get the same key string as Encrypt, because both derive the key bytes
 * the same way. KeyCheck accepts a key only if a fixed test string survives a round trip, and it
 * reports any exception message.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Telreria
{
    public class CryptoEngine
    {
        /// <summary>
        /// Default is not a cipher: every dispatch method replaces it with defaultAlg before
        /// choosing a class.
        /// </summary>
        public enum CryptoAlg
        {
            Default,
            TripleDES,
            AES256,
            AESGCM,
            ChaCha,
        }
        // make to be used by others
        public static readonly string TestInputShort = "This is a test string";
        public static readonly string TestInputLong = "Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat. Duis aute irure dolor in reprehenderit in voluptate velit esse cillum dolore eu fugiat nulla pariatur. Excepteur sint occaecat cupidatat non proident, sunt in culpa qui officia deserunt mollit anim id est laborum.";
        /// <summary>
        /// Shared by all callers. Changing it changes the cipher for every later call that passes
        /// Default, Decrypt included, so text encrypted under the old default is then decrypted
        /// with the new cipher.
        /// </summary>
        public static CryptoAlg defaultAlg = CryptoAlg.AES256;
        /// <summary>
        /// Only TripleDES and AES256 are sized here. For AESGCM or ChaCha the second chain retries
        /// with defaultAlg, so with defaultAlg set to AES256 a ChaCha request gets AES256 sizing.
        /// If defaultAlg names neither cipher, the result is an empty string.
        /// </summary>
        public static string MakeKeyTheRightSize(string key, int size = 0, CryptoAlg alg = CryptoAlg.Default)
        {
            if (alg == CryptoAlg.Default)
                alg = defaultAlg;
            if (alg == CryptoAlg.TripleDES)
                return CryptoEngineTripleDES.MakeKeyTheRightSize(key, size);
            else if (alg == CryptoAlg.AES256)
                return CryptoEngineAES256.MakeKeyTheRightSize(key, size);
            if (defaultAlg == CryptoAlg.TripleDES)
                return CryptoEngineTripleDES.MakeKeyTheRightSize(key, size);
            else if (defaultAlg == CryptoAlg.AES256)
                return CryptoEngineAES256.MakeKeyTheRightSize(key, size);
            return "";
        }
        /// <summary>
        /// Returns false with the message set rather than throwing, so callers can show why a key
        /// was refused.
        /// </summary>
        public static bool KeyCheck(string _key, out string message, CryptoAlg alg = CryptoAlg.Default)
        {
            if (alg == CryptoAlg.Default)
                alg = defaultAlg;
            if (alg == CryptoAlg.TripleDES)
                return CryptoEngineTripleDES.KeyCheck(_key, out message);
            else if (alg == CryptoAlg.AES256)
                return CryptoEngineAES256.KeyCheck(_key, out message);
            else if (alg == CryptoAlg.AESGCM)
                return CryptoEngineAesGcm.KeyCheck(_key, out message);
            else if (alg == CryptoAlg.ChaCha)
                return CryptoEngineChaCha20Poly1305.KeyCheck(_key, out message);
            // Reached only when alg matched none of the four ciphers. That happens when defaultAlg
            // is itself Default or when alg holds a value outside the enum; the same check then
            // runs on defaultAlg.
            if (defaultAlg == CryptoAlg.TripleDES)
                return CryptoEngineTripleDES.KeyCheck(_key, out message);
            else if (defaultAlg == CryptoAlg.AES256)
                return CryptoEngineAES256.KeyCheck(_key, out message);
            else if (defaultAlg == CryptoAlg.AESGCM)
                return CryptoEngineAesGcm.KeyCheck(_key, out message);
            else if (defaultAlg == CryptoAlg.ChaCha)
                return CryptoEngineChaCha20Poly1305.KeyCheck(_key, out message);
            else
            {
                message = "Unknown CryptoAlg";
                return false;
            }
        }
        /// <summary>
        /// When neither alg nor defaultAlg names a cipher, the result is an empty string rather
        /// than an exception.
        /// </summary>
        public static string Encrypt(string input, string _key, CryptoAlg alg = CryptoAlg.Default)
        {
            if (alg == CryptoAlg.Default)
                alg = defaultAlg;
            if (alg == CryptoAlg.TripleDES)
                return CryptoEngineTripleDES.Encrypt(input, _key);
            else if (alg == CryptoAlg.AES256)
                return CryptoEngineAES256.Encrypt(input, _key);
            else if (alg == CryptoAlg.AESGCM)
                return CryptoEngineAesGcm.Encrypt(input, _key);
            else if (alg == CryptoAlg.ChaCha)
                return CryptoEngineChaCha20Poly1305.Encrypt(input, _key);
            if (defaultAlg == CryptoAlg.TripleDES)
                return CryptoEngineTripleDES.Encrypt(input, _key);
            else if (defaultAlg == CryptoAlg.AES256)
                return CryptoEngineAES256.Encrypt(input, _key);
            else if (defaultAlg == CryptoAlg.AESGCM)
                return CryptoEngineAesGcm.Encrypt(input, _key);
            else if (defaultAlg == CryptoAlg.ChaCha)
                return CryptoEngineChaCha20Poly1305.Encrypt(input, _key);
            return "";
        }
        /// <summary>
        /// Must be called with the same alg (or the same defaultAlg) and the same key string as the
        /// matching Encrypt. The dispatch mirrors Encrypt, including the empty-string result.
        /// </summary>
        public static string Decrypt(string input, string _key, CryptoAlg alg = CryptoAlg.Default)
        {
            if (alg == CryptoAlg.Default)
                alg = defaultAlg;
            if (alg == CryptoAlg.TripleDES)
                return CryptoEngineTripleDES.Decrypt(input, _key);
            else if (alg == CryptoAlg.AES256)
                return CryptoEngineAES256.Decrypt(input, _key);
            else if (alg == CryptoAlg.AESGCM)
                return CryptoEngineAesGcm.Decrypt(input, _key);
            else if (alg == CryptoAlg.ChaCha)
                return CryptoEngineChaCha20Poly1305.Decrypt(input, _key);
            if (defaultAlg == CryptoAlg.TripleDES)
                return CryptoEngineTripleDES.Decrypt(input, _key);
            else if (defaultAlg == CryptoAlg.AES256)
                return CryptoEngineAES256.Decrypt(input, _key);
            else if (defaultAlg == CryptoAlg.AESGCM)
                return CryptoEngineAesGcm.Decrypt(input, _key);
            else if (defaultAlg == CryptoAlg.ChaCha)
                return CryptoEngineChaCha20Poly1305.Decrypt(input, _key);
            return "";
        }
    }        
    public class CryptoEngineTripleDES
    {
        /// <summary>
        /// Repeats the key until it reaches at least size characters, then cuts it. With key
        /// "abcde" and size 0 (meaning 24), the repeats reach 25 characters and the first 24 are
        /// kept. An empty key is first replaced by a fixed default so that the loop can grow.
        /// </summary>
        public static string MakeKeyTheRightSize(string key, int size = 0)
        {
            if (key.Length == 0)
                key = "1234567890";
            if (size == 0)
                size = 24;
            var tempKey = key;
            while (tempKey.Length < size)
            {
                tempKey += key;
            }
            return tempKey.Substring(0, size);
        }
        /// <summary>
        /// Encrypts and decrypts TestInputShort with the key and returns true only when the text
        /// comes back unchanged. Any exception, such as a padding error, yields false with its
        /// message.
        /// </summary>
        public static bool KeyCheck(string _key, out string message)
        {
            message = "";
            try
            {
                var input = CryptoEngine.TestInputShort;
                var encrypted = Encrypt(input, _key);
                var decrypted = Decrypt(encrypted, _key);
                if (CryptoEngine.TestInputShort == decrypted)
                    return true;
            }
            catch (Exception e)
            {
                message = e.Message;
            }
            return false;
        }
        /// <summary>
        /// key is the 24-character sized key and _key is the caller's original one. Copying 24
        /// bytes needs at least 24 UTF-8 bytes, which 24 characters always give. Characters wider
        /// than one byte push the end of the key past the cut.
        /// </summary>
        private static byte[] KeyBytes(string key, string _key)
        {
            var keyBytes = new byte[24];
            Array.Copy(UTF8Encoding.UTF8.GetBytes(key), keyBytes, 24);
            // When the framework reports the sized key as weak, it is replaced by the first 24 of
            // the 32 SHA-256 bytes of the original key. Encrypt and Decrypt both take this path,
            // so they still get identical key bytes.
            if (System.Security.Cryptography.TripleDES.IsWeakKey(keyBytes))
            {
                using (var sha = SHA256.Create())
                    Array.Copy(sha.ComputeHash(UTF8Encoding.UTF8.GetBytes(_key)), keyBytes, 24);
            }
            return keyBytes;
        }
        public static string Encrypt(string input, string _key)
        {
            var key = MakeKeyTheRightSize(_key);
            var inputArray = UTF8Encoding.UTF8.GetBytes(input);
            using (var tripleDES = System.Security.Cryptography.TripleDES.Create())
            {
                tripleDES.Key = KeyBytes(key, _key);
                // ECB takes no IV, so the same input and key always give the same Base64 output,
                // and Decrypt needs nothing but the key.
                tripleDES.Mode = CipherMode.ECB;
                tripleDES.Padding = PaddingMode.PKCS7;
                var cTransform = tripleDES.CreateEncryptor();
                var resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
                tripleDES.Clear();
                return Convert.ToBase64String(resultArray, 0, resultArray.Length);
            }
        }
        public static string Decrypt(string input, string _key)
        {
            var key = MakeKeyTheRightSize(_key);
            // Throws FormatException on text that isn't Base64. A wrong key usually surfaces as a
            // padding error from TransformFinalBlock.
            var inputArray = Convert.FromBase64String(input);
            using (var tripleDES = System.Security.Cryptography.TripleDES.Create())
            {
                tripleDES.Key = KeyBytes(key, _key);
                tripleDES.Mode = CipherMode.ECB;
                tripleDES.Padding = PaddingMode.PKCS7;
                var cTransform = tripleDES.CreateDecryptor();
                var resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
                tripleDES.Clear();
                return UTF8Encoding.UTF8.GetString(resultArray);
            }
        }
    }
}
