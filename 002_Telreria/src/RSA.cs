/*
 * Wraps RSA keys held as XML strings to encrypt, decrypt, sign and verify text, and also hashes
 * files with SHA-256. Text becomes bytes through ByteConverter and is cut into blocks whose size
 * comes from a key-size table. Each block is encrypted on its own, and the ciphertexts are joined.
 * The string variants render bytes as base64 or as dash-separated hex, depending on Version5, and
 * incoming strings are checked for the hex shape so either form can be read back. The public key
 * is derived from the private key when needed, so setting PrivateKey alone is enough for every
 * operation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Text;

namespace Telreria
{
    public class RSA
    {
        /// <summary>
        /// An empty public key is rebuilt from the private key on first read and cached in
        /// _PublicKey until PrivateKey is set again.
        /// </summary>
        public string PublicKey
        {
            get
            {
                if (string.IsNullOrEmpty(_PublicKey) && !string.IsNullOrEmpty(PrivateKey))
                {
                    _PublicKey = PublicKeyFromPrivateKey();
                }
                return _PublicKey;
            }
            set { _PublicKey = value; }
        }   //  XML Format

        public string PrivateKey
        {
            get { return _PrivateKey; }
            // Clearing the cached public key keeps the pair consistent: the next PublicKey read
            // derives it from this new private key instead of returning the old one.
            set
            {
                _PrivateKey = value;
                _PublicKey = ""; // force regenerate
            }
        }   //  XML Format

        private string _PublicKey = "";
        private string _PrivateKey = "";
        /// <summary>
        /// Used both to turn text into bytes before encryption or hashing and to turn decrypted
        /// bytes back into text. Both ends must use the same encoding, or round trips and
        /// signatures will not match. The default UnicodeEncoding gives two bytes per character.
        /// </summary>
        public System.Text.Encoding ByteConverter = new System.Text.UnicodeEncoding();

        public RSA ()
        {
            if (PublicKey == "" && PrivateKey != "")
            {
                PublicKey = PublicKeyFromPrivateKey();
            }
        }

        /// <summary>
        /// The public key is derived immediately, so a private key that cannot be parsed fails here
        /// rather than on first use.
        /// </summary>
        public RSA (string PrivateKey)
        {
            this.PrivateKey = PrivateKey;
            this.PublicKey = PublicKeyFromPrivateKey();
        }

        /// <summary>
        /// Passing false leaves both keys empty until they are assigned or CreateKey is called.
        /// </summary>
        public RSA (bool create_new)
        {
            if (create_new)
            {
                CreateKey();
            }            
        }

        public override string ToString()
        {
            return "Public: " + PublicKey + Environment.NewLine + "Private: " + PrivateKey;
        }

        /// <summary>
        /// RSACryptoServiceProvider generates a fresh pair of the given bit size. Only sizes listed
        /// in BlockSizes (1024, 2048, 4096, 8192) work with Encrypt and Decrypt. Setting PrivateKey
        /// after PublicKey clears the public key, which the getter then derives again.
        /// </summary>
        public void CreateKey (int size = 2048)
        {
            using (var rsa = new RSACryptoServiceProvider(size))
            {
                PublicKey = rsa.ToXmlString(false);
                PrivateKey = rsa.ToXmlString(true);
            }
        }

        /// <summary>
        /// ToXmlString(false) exports only the modulus and exponent, so the private parameters are
        /// dropped from the result.
        /// </summary>
        public string PublicKeyFromPrivateKey ()
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PrivateKey);
                return rsa.ToXmlString(false);
            }
        }

        public byte[] Encrypt (string plain_text)
        {
            return Encrypt(plain_text, PublicKey);
        }

        /// <summary>
        /// Output is base64 when Version5 is true and dash-separated hex otherwise; DecryptS reads
        /// back either form.
        /// </summary>
        public string EncryptS (string plain_text)
        {
            return string_from_byte_array(Encrypt(plain_text, PublicKey));
        }

        /// <summary>
        /// Uses the PublicKey argument, not the property, so the caller can encrypt for another
        /// party's key.
        /// </summary>
        public byte[] Encrypt(string plain_text, string PublicKey)
        {
            if (PublicKey == null || PublicKey.Length == 0)
                { throw new Exception("No PublicKey in RSA object."); }
            if (plain_text == null)
                { throw new Exception("No data to encrypt"); }
            // Empty text returns an empty array without touching the key beyond the null check.
            if (plain_text == "")
                { return new byte[]{}; }

            byte[] PlainBytes = ByteConverter.GetBytes(plain_text);

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PublicKey);
                var KeySize = rsa.KeySize;

                // Looks up the block size by the key's bit size; a key size missing from
                // BlockSizes throws KeyNotFoundException.
                var PLAIN_BLOCK_SIZE = BlockSizes[KeySize].PLAIN_BLOCK_SIZE;
                var blocks = new List<byte[]>(); //? leaf
                var encryptBlocks = new List<byte[]>(); //? Encrypted leaf

                // Example: 100 characters become 200 bytes, and with a 2048-bit key
                // PLAIN_BLOCK_SIZE is 115, so the blocks are 115 and 85 bytes long.
                for (int Offset = 0; Offset < PlainBytes.Length; Offset += PLAIN_BLOCK_SIZE)
                {
                    int lenNeeded = PlainBytes.Length - Offset;
                    if (lenNeeded > PLAIN_BLOCK_SIZE) { lenNeeded = PLAIN_BLOCK_SIZE; }
                    var block = new byte[lenNeeded];
                    Array.Copy(PlainBytes, Offset, block, 0, lenNeeded);
                    blocks.Add(block);
                }

                foreach (var block in blocks)
                {
                    // The true argument selects OAEP padding. Each ciphertext is as long as the
                    // modulus, so the two blocks above become 256 bytes each.
                    var encBlock = rsa.Encrypt(block, true);
                    encryptBlocks.Add(encBlock);
                }

                // Concatenation keeps block order, so the result for the example is 512 bytes, and
                // Decrypt can split it back at fixed 256-byte steps.
                int bufferLen = 0;
                foreach (var block in encryptBlocks)
                {
                    bufferLen += block.Length;
                }

                var buffer = new byte[bufferLen];
                var buffOffset = 0;
                foreach (var block in encryptBlocks)
                {
                    block.CopyTo(buffer, buffOffset);
                    buffOffset += block.Length;
                }
                return buffer;
            
            }
        }

        /// <summary>
        /// Null input returns an empty string unless ThrowErrorIfUnreadable is set. Malformed base64 is not
        /// caught here, because the conversion runs outside Decrypt's try block.
        /// </summary>
        public string DecryptS (string encryptedData, bool ThrowErrorIfUnreadable = false) 
        {
            if (encryptedData == null)
            {
                if (ThrowErrorIfUnreadable) { throw new Exception("No data to decrypt"); }
                return "";
            }

            if (encryptedData == "") { return ""; }

            // converts base64 or hex string to bytes
            var bytes = byte_array_from_string(encryptedData);
            // Decrypts with the PrivateKey property, so this object must hold the private half.
            return Decrypt(bytes, PrivateKey, ThrowErrorIfUnreadable);
        }

        public string Decrypt(byte[] encryptedData, bool throw_on_error=false)
        {
            return Decrypt(encryptedData, PrivateKey, throw_on_error);
        }

        /// <summary>
        /// Casts each char to a byte, keeping only its low 8 bits, then decodes those bytes with
        /// enc and checks that the original text comes back. For example, "ab" gives bytes 0x61
        /// 0x62, which UTF-16 decodes as one character, so isUTF16("ab") is false.
        /// </summary>
        public static bool hasEncoding(string s, Encoding enc)
        {
            byte[] bytes = s.ToCharArray().Select(c => (byte)c).ToArray();

            string revert = enc.GetString(bytes, 0, bytes.Length);

            return string.Equals(revert, s, StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Runs hasEncoding against every encoding reported by Encoding.GetEncodings and keeps
        /// those that reproduce the string.
        /// </summary>
        public static List<EncodingInfo> findEncodings(string s)
        {
            return System.Text.Encoding.GetEncodings().Where(encInfo => hasEncoding(s, encInfo.GetEncoding())).ToList();
        }

        public static bool isUTF8(string s)
        {
            return hasEncoding(s, System.Text.Encoding.UTF8);
        }

        public static bool isUTF16(string s)
        {
            return hasEncoding(s, System.Text.Encoding.Unicode);
        }


        /// <summary>
        /// Mirrors Encrypt: it cuts the input at ENC_BLOCK_SIZE boundaries, decrypts each block,
        /// joins the plain bytes and decodes them with ByteConverter.
        /// </summary>
        public string Decrypt (byte[] encryptedData, string PrivateKey, bool throw_on_error = false)
        {
            // These checks sit outside the try block, so a missing key always throws and null data
            // returns an empty string whatever throw_on_error says.
            if (PrivateKey == null || PrivateKey.Length == 0)
               { throw new Exception("No PrivateKey in RSA object."); }
            if (encryptedData == null)
            {
                if (throw_on_error) { throw new Exception("No data to decrypt"); }
                return "";
            }

            try
            {
                byte[] bytes;
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PrivateKey);
                    var KeySize = rsa.KeySize;

                    // For a 2048-bit key the step is 256, so a 512-byte input gives two blocks; an
                    // unlisted key size lands in the catch below.
                    var ENC_BLOCK_SIZE = BlockSizes[KeySize].ENC_BLOCK_SIZE;

                    var blocks = new List<byte[]>();
                    var decryptBlocks = new List<byte[]>();

                    for (int Offset = 0; Offset < encryptedData.Length; Offset += ENC_BLOCK_SIZE)
                    {
                        int lenNeeded = encryptedData.Length - Offset;
                        if (lenNeeded > ENC_BLOCK_SIZE) { lenNeeded = ENC_BLOCK_SIZE; }
                        var block = new byte[lenNeeded];
                        Array.Copy(encryptedData, Offset, block, 0, lenNeeded);
                        blocks.Add(block);
                    }

                    foreach (var block in blocks)
                    {
                        byte[] decBlock;
                        try
                        {
                            // OAEP padding first
                            decBlock = rsa.Decrypt(block, true);
                        }
                        catch (Exception )
                        {
                            // fall back to PKCS#1 v1.5 padding for backwards compatibility
                            decBlock = rsa.Decrypt(block, false);
                        }
                        decryptBlocks.Add(decBlock);
                    }

                    int bufferLen = 0;
                    foreach (var block in decryptBlocks)
                    {
                        bufferLen += block.Length;
                    }

                    bytes = new byte[bufferLen];
                    var buffOffset = 0;
                    foreach (var block in decryptBlocks)
                    {
                        block.CopyTo(bytes, buffOffset);
                        buffOffset += block.Length;
                    }
                }

                // The joined bytes are decoded with ByteConverter, so text encrypted under a
                // different encoding decodes to other characters rather than failing.
                return (ByteConverter.GetString(bytes));
            }
            catch (Exception )
            {
                if (throw_on_error) { throw; }
                // Any failure, including bad key XML or a block that fails both paddings, yields
                // this fixed text unless throw_on_error is set; callers that must tell failure
                // apart from real text should pass true.
                return "Error Decrypting";
            }
        }

	    private static bool IsHexDigit(char c)
	    {
            if (Char.IsDigit(c)) return true;
            if (c == 'a' || c ==  'A') return true;
            if (c == 'b' || c ==  'B') return true;
            if (c == 'c' || c ==  'C') return true;
            if (c == 'd' || c ==  'D') return true;
            if (c == 'e' || c ==  'E') return true;
            if (c == 'f' || c ==  'F') return true;
            return false;
	    }

	    /// <summary>
	    /// Recognises BitConverter.ToString output by its "XX-XX-XX-" prefix and a length above 10.
	    /// "0A-1B-2C-3D" (four bytes, 11 characters) matches, while "0A-1B-2C" is only 8 characters
	    /// and is treated as base64. Null counts as the hex form.
	    /// </summary>
	    private static bool IsOldStringFormat(string s)
	    {
            if (s == null) return true;
            if (s.Length > 10 && 
                IsHexDigit(s[0]) && 
                IsHexDigit(s[1]) && 
                s[2] == '-' &&
                IsHexDigit(s[3]) && 
                IsHexDigit(s[4]) && 
                s[5] == '-' &&
                IsHexDigit(s[6]) && 
                IsHexDigit(s[7]) && 
                s[8] == '-')
            {
                return true;
            }
            return false;
	    }

        public static bool CheckDecryptResultToLookRight = false;

        /// <summary>
        /// Read once when the class is first used; it fixes the format that string_from_byte_array
        /// writes for the whole process.
        /// </summary>
        public static bool Version5 = Consts.BaseMajorVersion >= 5;

        /// <summary>
        /// Decodes either the dash-separated hex form or base64, choosing by IsOldStringFormat.
        /// </summary>
        private static byte[] byte_array_from_string(string s)
	    {
            // if we think it's an old string format 
            // assume it's the old
            if (IsOldStringFormat(s))
            {
                var hexPairs = s.Split('-');
                var result = new byte[hexPairs.Length];
                for (int i = 0; i < hexPairs.Length; i++)
                {
                    try
                    {
                        // Each pair is parsed as hex and only its first byte from BitConverter is
                        // kept. A pair that fails to parse leaves 0 in its slot, so the array
                        // length always equals the number of pairs.
                        var x = int.Parse(hexPairs[i], NumberStyles.HexNumber);
                        var bytesX = BitConverter.GetBytes(x);
                        result[i] = bytesX[0];
                    }
                    catch (Exception )
                    {
                        // do nothing, keep going
                    }

                }
                return result;
            }

            return Convert.FromBase64String(s);
	    }

        /// <summary>
        /// The hex branch gives uppercase pairs joined by dashes, such as "0A-1B", which is the
        /// shape IsOldStringFormat detects.
        /// </summary>
        private static string string_from_byte_array(byte[] bytes)
        {
            if (Version5)
            {
                return Convert.ToBase64String(bytes);
            }
            return BitConverter.ToString(bytes);
        }


        // Force pad
        private static readonly Dictionary<int, BlockSize> BlockSizes = new Dictionary<int, BlockSize>
        {
            // sizes    Plain data block sizes      Rsa encrypted block sizes
            { 1024,     new (52,                    128) },
            { 2048,     new (115,                   256) },
            { 4096,     new (244,                   512) },
            { 8192,     new (512,                   1024) }
        };

        /// <summary>
        /// Pairs a key size's plaintext block length with its ciphertext block length; Encrypt
        /// reads the first and Decrypt the second.
        /// </summary>
        class BlockSize
        {
            public BlockSize(int pbs, int ebs)
            { PLAIN_BLOCK_SIZE = pbs; ENC_BLOCK_SIZE = ebs; }

            public int PLAIN_BLOCK_SIZE;
            public int ENC_BLOCK_SIZE;
        }

        /// <summary>
        /// Hashes the ByteConverter bytes of the text, so signer and verifier must share the same
        /// encoding for hashes to agree.
        /// </summary>
        private byte[] GetStringSHA256 (string plaintext)
        {
            SHA256 hash = System.Security.Cryptography.SHA256.Create();
            return hash.ComputeHash(ByteConverter.GetBytes(plaintext));
        }

        /// <summary>
        /// Returns a provider loaded with the given key XML; loading fails if the XML is not a
        /// valid key.
        /// </summary>
        private RSACryptoServiceProvider GetProviderFromXML (string xml)
        {
            var provider = new RSACryptoServiceProvider();
            provider.FromXmlString(xml);
            return provider;
        }

        /// <summary>
        /// Signs the SHA-256 hash with PKCS#1 v1.5 under the private key and renders the result in
        /// the format chosen by Version5.
        /// </summary>
        public string CreateSignature (string plaintext, bool sanityCheck = true)
        {
            byte[] hashedBytes = GetStringSHA256(plaintext);
            var Formatter = new RSAPKCS1SignatureFormatter(GetProviderFromXML(PrivateKey));
            Formatter.SetHashAlgorithm("SHA256");
            return string_from_byte_array(Formatter.CreateSignature(hashedBytes));
        }

        /// <summary>
        /// Accepts the signature in either hex or base64 form, because byte_array_from_string
        /// detects which one it is, and checks it against the public key, which may be derived from
        /// PrivateKey.
        /// </summary>
        public bool VerifySignature (string plaintext, string signedHash)
        {
            byte[] hashedBytes = GetStringSHA256(plaintext);
            byte[] signedHashBytes = byte_array_from_string(signedHash);
            var Deformatter = new RSAPKCS1SignatureDeformatter(GetProviderFromXML(PublicKey));
            Deformatter.SetHashAlgorithm("SHA256");
           return (Deformatter.VerifySignature(hashedBytes, signedHashBytes));
        }

        /// <summary>
        /// The hash is compared as 64 lowercase hex digits without separators, ignoring case. Any
        /// failure, such as a missing file or denied access, returns false.
        /// </summary>
        public static bool VerifyFileSHA256Hash (string hash, string path)
        {
            try
            {
                using (SHA256 SHA256 = SHA256.Create())
                {
                    // FileShare.ReadWrite lets the file be hashed while other processes hold it
                    // open for writing.
                    using (FileStream fileStream = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    {
                        var sha256 = SHA256.ComputeHash(fileStream);
                        var result = string.Join("", sha256.Select(b => b.ToString("x2")));
                        return result.Equals(hash, StringComparison.InvariantCultureIgnoreCase);
                    }
                }
            }
            catch (Exception )
            {
                // invalid path, or can't read files, return false
            }
            return false;
        }
        /// <summary>
        /// Returns the hash in the same lowercase hex form that VerifyFileSHA256Hash expects, or an
        /// empty string if the file cannot be read.
        /// </summary>
        public static string ComputeFileSHA256Hash(string path)
        {
            try
            {
                using (SHA256 SHA256 = SHA256.Create())
                {
                    using (FileStream fileStream = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        var sha256 = SHA256.ComputeHash(fileStream);
                        return string.Join("", sha256.Select(b => b.ToString("x2")));
                    }
                }
            }
            catch (Exception )
            {
                // failed to compute SHA256 hash for file, return empty
            }
            return string.Empty;
        }

        /// <summary>
        /// Only the modulus is hashed, and the result is uppercase dash-separated hex: 32 bytes
        /// give 95 characters. A key set only through PrivateKey still works, because PublicKey
        /// derives it.
        /// </summary>
        public string GetFingerPrint()
        {
            using var rsaProvider = new RSACryptoServiceProvider();
            if (string.IsNullOrWhiteSpace(PublicKey))
                { throw new Exception("No key to fingerprint!"); }
            rsaProvider.FromXmlString(PublicKey);
            var Parameters = rsaProvider.ExportParameters(false);
            if (Parameters.Modulus == null)
            {
                throw new Exception("No Modulus in key to fingerprint!");
            }
            var hash = SHA256.HashData(Parameters.Modulus);
            return BitConverter.ToString(hash);
        }

        /// <summary>
        /// Rewrites hex-form text as base64 and returns base64 input and null unchanged, so
        /// applying it twice does no harm.
        /// </summary>
        public static string ConvertStringFormatToNewStringFormat(string s)
        {
            if (s == null || !IsOldStringFormat(s))
            {
                return s;
            }
            var ba = byte_array_from_string(s);
            return Convert.ToBase64String(ba);
        }

        /// <summary>
        /// The reverse conversion: base64 text is decoded and rendered as dash-separated hex, while
        /// text already in hex form or null is returned as is.
        /// </summary>
        public static string ConvertStringFormatToOldStringFormat(string s)
        {
            if (s == null || IsOldStringFormat(s))
            {
                return s;
            }
            var ba = byte_array_from_string(s);
            return BitConverter.ToString(ba);
        }
    }
}
