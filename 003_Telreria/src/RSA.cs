using System.Security.Cryptography;
using System.Text;

namespace Telreria
{
    /// <summary>
    /// A class encapsulating the concept of public key cryptography using the RSA algorithm,
    /// and gives you your own object to talk to instead of working with the MicroSoft objects.
    /// Specifically, this class is a very-thin wrapper around microsoft's RSACryptoServiceProvider class.
    /// <para>To give you this class, the wrapper adds/provides:
    /// </para>
    /// <para>
    ///     Version5 switch,
    ///     Encoding of Bytes both directions,
    ///     Easy creation of key pairs,
    ///     Getting the Public from the Private keys,
    ///     Blocking of data to allow it to be encrypted/decrypted within the limits of RSA,
    ///     Create/Verify signature,
    ///     Convert Hash-string-format from OLD to New and back
    /// </para>
    /// </summary>
    /// <example>
    /// Basic Steps:
    /// <para>1. Get a key pair, or 2 keys:</para>
    /// <para>
    ///     var rsa = new Telreria.RSA();<br/>
    ///     rsa.CreateKey();<br/>
    ///     -or-<br/>
    ///     var rsa = new Telreria.RSA();<br/>
    ///     rsa.PublicKey="pub key xml";<br/>
    ///     rsa.PrivateKey="prv key xml";<br/>
    /// </para>
    /// <para>2. Create a string to encrypt (or a byte array):</para>
    ///     <para>
    ///         string s = "some text";<br />
    ///     </para>
    /// <para>3. Encrypt:</para>
    /// <para>
    ///     var encrypted=rsa.Encrypt(s); //main key<br/>
    ///     var encrypted=rsa.Encrypt(s,AuthPrincipal); //alternate key<br/>
    /// </para>
    /// <para>4. Get ready to decrypt, converting as needed:</para>
    /// <para>
    ///     <br/>
    ///     var encrypted_string=Convert.ToBase64String(encrypted);<br/>
    ///     var encrypted_bytes=Convert.FromBase64String(encrypted_string);<br/>
    /// </para>
    /// <para>5. Decrypt:</para>
    ///     <para>
    ///         string s2=rsa.Decrypt(encrypted); //main key<br/>
    ///         string s2=rsa.Decrypt(encrypted,AuthPrincipal); //alternate key<br/>
    /// </para>
    /// <para>s2 will equal s</para>
    /// </example>
    public class RSA
    {
        /// <summary>
        /// if true, changes string format from OLD to NEW (and vice-versa)
        /// </summary>
        public static bool Version5 = Consts.BaseMajorVersion >= 5;

        /// <summary>
        /// Public key of the pair.
        /// <para>If a private key has been provided and no public key this will produce the public key from the private</para>
        /// </summary>
        /// <returns>The Public key</returns>
        public string PublicKey
        {
            // The public key is derived from the private key on first read and cached until
            // PrivateKey is set again.
            get
            {
                if (string.IsNullOrEmpty(_PublicKey) && !string.IsNullOrEmpty(PrivateKey))
                {
                    _PublicKey = PublicKeyFromPrivateKey();
                }
                return _PublicKey;
            }
            set
            {
                _PublicKey = value;
            }
        }
        /// <summary>
        /// Individual object variable for the public key.
        /// </summary>
        private string _PublicKey = "";
        /// <summary>
        /// Private key of the pair.
        /// </summary>
        /// <returns>The private key</returns>
        public string PrivateKey
        {
            get
            {
                return _PrivateKey;
            }
            set
            {
                // Clearing the cached public key makes the next PublicKey read derive it again
                // from this private key, so the pair cannot fall out of step.
                _PrivateKey = value;
                _PublicKey = "";
            }
        }
        /// <summary>
        /// Individual object variable for the private key.
        /// </summary>
        private string _PrivateKey = "";

        /// <summary>
        /// Creates an RSA object.  You can set the PublicKey first, or the Private key, or call:
        /// 
        /// rsa.CreateKey();
        /// </summary>
        public RSA()
        {
            // On a fresh object both keys are still "", so this branch has no effect at
            // construction time.
            if (PublicKey == "" && PrivateKey != "")
            {
                PublicKey = PublicKeyFromPrivateKey();
            }
        }

        /// <summary>
        /// Get a debug string version of private key, just plain XML.
        /// </summary>
        /// <returns>both keys</returns>
        public override string ToString()
        {
            // Includes the private key in plain XML, so the result must not reach logs or the
            // user.
            return "Public: " + PublicKey + Environment.NewLine + "Private: " + PrivateKey;
        }

        /// <summary>
        /// Create a fresh new key pair and store it into the appropriate keys
        /// </summary>
        public void CreateKey(int size = 2048)
        {
            // The key size must be one of the BlockSizes keys (1024, 2048, 4096 or 8192), or
            // Encrypt and Decrypt with this key will throw KeyNotFoundException.
            using (var rsa = new RSACryptoServiceProvider(size))
            {
                PublicKey = rsa.ToXmlString(false);
                // Setting PrivateKey clears the public key set on the line above. The getter then
                // rebuilds the same key from the private key.
                PrivateKey = rsa.ToXmlString(true);
            }
        }
        /// <summary>
        /// Generate a Public key from the private key
        /// </summary>
        /// <returns>public key</returns>
        public string PublicKeyFromPrivateKey()
        {
            // Throws if PrivateKey is empty or is not valid RSA key XML.
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PrivateKey);
                return rsa.ToXmlString(false);
            }
        }

        /// <summary>
        /// Encrypt the data with the RSA of the object.
        /// </summary>
        /// <param name="plain_text">Text to encrypt</param>
        /// <returns>byte[] encrypted result</returns>
        public byte[] Encrypt(string plain_text)
        {
            return Encrypt(plain_text, PublicKey);
        }
        public string EncryptS(string plain_text)
        {
            // Text is Base64 when Version5 is true and dashed hex otherwise. DecryptS reads both
            // forms.
            return string_from_byte_array(Encrypt(plain_text, PublicKey));
        }

        /// <summary>
        /// Encrypt the data with the alternate public key.
        /// </summary>
        /// <param name="plain_text">Text to encrypt</param>
        /// <param name="PublicKey">public key of some RSA to use instead of pre-set public key</param>
        /// <returns>byte[] encrypted result.</returns>
        public byte[] Encrypt(string plain_text, string PublicKey)
        {
            // The parameter hides the PublicKey property, so every check and use in this method
            // refers to the key passed in.
            if (PublicKey == null || PublicKey.Length == 0)
            {
                throw new Exception("No PublicKey in RSA object.");
            }
            if (plain_text == null)
            {
                throw new Exception("No data to encrypt");
            }
            // ByteConverter is UTF-16, so each char becomes two bytes. For example, 150 chars
            // become 300 plain bytes.
            byte[] PlainBytes = ByteConverter.GetBytes(plain_text);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PublicKey);
                int keySize = rsa.KeySize;
                // A key size with no BlockSizes entry throws KeyNotFoundException here.
                int numBytesPerPlainBlock = BlockSizes[keySize].PLAIN_BLOCK_SIZE;

                var listOfPlainByteBlocks = new List<byte[]>();
                var listOfEncryptedByteBlocks = new List<byte[]>();

                // Block it up to insure encryption can handle the datasize
                for (var position = 0; position < PlainBytes.Length;)
                {
                    var bytesLeft = PlainBytes.Length - position;
                    if (bytesLeft > numBytesPerPlainBlock)
                    {
                        bytesLeft = numBytesPerPlainBlock;
                    }

                    var plainByteBlock = new byte[bytesLeft];
                    Array.Copy(PlainBytes, position, plainByteBlock, 0, bytesLeft);
                    listOfPlainByteBlocks.Add(plainByteBlock);
                    // Position always advances by a full block, and the loop exits once it passes
                    // the end. With 300 bytes and a 2048-bit key the blocks are 115, 115 and 70
                    // bytes.
                    position += numBytesPerPlainBlock;
                }

                // empty input still gets one block
                if (listOfPlainByteBlocks.Count == 0)
                {
                    // An empty string still produces one encrypted block, so the ciphertext is
                    // never zero bytes long.
                    listOfPlainByteBlocks.Add(PlainBytes);
                }

                // carry out the conversions
                foreach (var plainByteBlock in listOfPlainByteBlocks)
                {
                    // OAEP padding gives each block a full key-size result. With a 2048-bit key,
                    // three plain blocks become 3 × 256 = 768 bytes.
                    var encryptedByteBlock = rsa.Encrypt(plainByteBlock, fOAEP: true);
                    listOfEncryptedByteBlocks.Add(encryptedByteBlock);
                }

                // make it back into one byte[] to return data
                int totalSize = 0;
                foreach (var encryptedByteBlock in listOfEncryptedByteBlocks)
                {
                    totalSize += encryptedByteBlock.Length;
                }
                byte[] EncryptedData = new byte[totalSize];
                int EncryptedData_pos = 0;

                foreach (var encryptedByteBlock in listOfEncryptedByteBlocks)
                {
                    encryptedByteBlock.CopyTo(EncryptedData, EncryptedData_pos);
                    EncryptedData_pos += encryptedByteBlock.Length;
                }

                // The output is the encrypted blocks joined in order, each ENC_BLOCK_SIZE long.
                // Decrypt splits it again at that same length.
                return EncryptedData;
            }
        }


        /// <summary>
        /// After conversion of bytes to blocks to provide for sizes that RSA can handle and extracting data stored we end up
        /// with a list of blocks in bytes that then get decoded and put back together into a big string which
        /// we'll return.
        /// </summary>
        /// <param name="encryptedData">Data to be decrypted.</param>
        /// <param name="throw_on_error"></param>
        /// <returns></returns>
        public string DecryptS(string encryptedData, bool throw_on_error = false)
        {
            // A null input returns "" unless throw_on_error is set. An empty string always returns
            // "".
            if (encryptedData == null)
            {
                if (throw_on_error)
                {
                    throw new Exception("No data to decrypt")
                        ;
                }

                return "";

            }
            if (encryptedData == "")
            {
                return "";
            }
            // Old dashed-hex text and Base64 text are both accepted here.
            return Decrypt(byte_array_from_string(encryptedData), PrivateKey, throw_on_error);
        }

        /// <summary>
        /// After conversion of bytes to blocks to provide for sizes that RSA can handle and extracting data stored we end up
        /// with a list of blocks in bytes that then get decoded and put back together into a big string which
        /// we'll return.
        /// </summary>
        /// <param name="encryptedData">Data to be decrypted.</param>
        /// <returns>decrypted string</returns>
        public string Decrypt(byte[] encryptedData, bool throw_on_error = false)
        {
            // Uses the object's PrivateKey, which must match the public key that encrypted the
            // data.
            return Decrypt(encryptedData, PrivateKey, throw_on_error);
        }



        /// <summary>
        /// Static to determine if bytes on decrypting look right. Take this with a grain of salt.
        /// It will ruin Decrypt if you leave it on - so use only as check also.
        /// </summary>
        public static bool CheckDecryptResultToLookRight = false;

        /// <summary>
        /// encoding test that asks the question's does a string contain only good encoding chars.
        /// </summary>
        /// <param name="s">the string</param>
        /// <param name="enc">the thing it contains</param>
        /// <returns></returns>
        public static bool hasEncoding(string s, Encoding enc)
        {
            // Each char is cut to its low byte before decoding, so only strings made of chars
            // below 256 can compare equal.
            var bytes = s.ToCharArray().Select(c => (byte)c).ToArray();
            return string.Equals(enc.GetString(bytes, 0, bytes.Length), s, StringComparison.InvariantCulture);
        }

        /// <summary>
        /// encoding test to check if any of the encodingss fit
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static List<EncodingInfo> findEncodings(string s)
        {
            // Checks every encoding the runtime reports, so the cost grows with that list for
            // every call.
            return Encoding.GetEncodings().Where(encInfo => hasEncoding(s, encInfo.GetEncoding())).ToList();
        }

        public static bool isUTF8(string s)
        {
            return hasEncoding(s, Encoding.UTF8);
        }

        public static bool isUTF16(string s)
        {
            return hasEncoding(s, Encoding.Unicode);
        }


        /// <summary>
        /// Decrypt the data from an encrypted data set.
        /// </summary>
        /// <param name="encryptedData">The data to encrypt.</param>
        /// <param name="PrivateKey">Private key of any RSA we want to use instead of default.</param>
        /// <param name="throw_on_error">if true, a bad decrypt will throw</param>
        /// <returns>Decrypted string.</returns>
        public string Decrypt(byte[] encryptedData, string PrivateKey, bool throw_on_error = false)
        {
            // As in Encrypt, the parameter hides the property of the same name.
            if (PrivateKey == null || PrivateKey.Length == 0)
            {
                throw new Exception("No PrivateKey in RSA object.");
            }
            if (encryptedData == null)
            {
                if (throw_on_error)
                {
                    throw new Exception("No data to decrypt");
                }
                return "";
            }
            byte[] decryptedData;
            string s;
            try
            {

                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PrivateKey);
                    int keySize = rsa.KeySize;
                    // The ciphertext is split on the key's byte length. For example, 768 bytes
                    // with a 2048-bit key give three 256-byte blocks.
                    int numBytesPerEncBlock = BlockSizes[keySize].ENC_BLOCK_SIZE;

                    var listOfEncryptBytes = new List<byte[]>();
                    var listOfDecryptedByteBlocks = new List<byte[]>();

                    // loop through data - break into blocks - then decrypt each.
                    for (var position = 0; position < encryptedData.Length;)
                    {
                        var bytesLeft = encryptedData.Length - position;
                        if (bytesLeft > numBytesPerEncBlock)
                        {
                            bytesLeft = numBytesPerEncBlock;
                        }

                        var encryptedDataBlock = new byte[bytesLeft];
                        Array.Copy(encryptedData, position, encryptedDataBlock, 0, bytesLeft);
                        listOfEncryptBytes.Add(encryptedDataBlock);
                        position += numBytesPerEncBlock;
                    }

                    foreach (var encryptedDataBlock in listOfEncryptBytes)
                    {

                        byte[] decryptedDataBlock;

                        try
                        {
                            // With CheckDecryptResultToLookRight on, a block that holds any char
                            // outside printable ASCII (32 to 126) throws into the catch below.
                            decryptedDataBlock = rsa.Decrypt(encryptedDataBlock, true);

                            if (CheckDecryptResultToLookRight)
                            {
                                var decstring = ByteConverter.GetString(decryptedDataBlock);
                                for (int i = 0; i < decstring.Length; i++)
                                {
                                    char ch = decstring[i];
                                    if (ch < 32 || ch > 126)
                                    {
                                        throw new Exception("Decrypt looks wrong");
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // A block that fails the OAEP decrypt or the printable check is
                            // decrypted again with PKCS#1 v1.5 padding. If that also throws, the
                            // outer catch handles it.
                            decryptedDataBlock = rsa.Decrypt(encryptedDataBlock, false);
                        }


                        listOfDecryptedByteBlocks.Add(decryptedDataBlock);


                    }
                    int totalSize = 0;
                    foreach (var decryptedDataBlock in listOfDecryptedByteBlocks)
                    {
                        totalSize += decryptedDataBlock.Length;
                    }
                    decryptedData = new byte[totalSize];
                    int decyptedsize_pos = 0;

                    foreach (var decryptedDataBlock in listOfDecryptedByteBlocks)
                    {
                        decryptedDataBlock.CopyTo(decryptedData, decyptedsize_pos);
                        decyptedsize_pos += decryptedDataBlock.Length;
                    }
                }
                // Blocks are joined before decoding, because a UTF-16 char can be split across two
                // blocks.
                s = ByteConverter.GetString(decryptedData);
            }
            catch (Exception)
            {
                if (throw_on_error)
                {
                    throw;
                }
                // Callers that do not throw get this fixed text back in place of plaintext, and
                // OTPAuth below checks for it.
                s = "Error Decrypting";
            }
            return s;
        }
        /// <summary>
        /// Convert a string format into a new format.
        /// OLD was hex base16, NEW is base64.
        /// OLD: 55-77-84-10-AA
        /// NEW: aaaaaaaf/88w8=
        /// </summary>
        /// <param name="s">old or new string_format</param>
        /// <returns>new string_format (some random base64 string)</returns>
        public static string ConvertStringFormatToNewStringFormat(string s)
        {
            // The string is returned unchanged when it is null or already Base64.
            if (s == null || !IsOldStringFormat(s))
            {
                return s;
            }

            var bytes = byte_array_from_string(s);
            var newStringBase64 = Convert.ToBase64String(bytes);

            return newStringBase64;
        }

        /// <summary>
        /// Convert a string format into the old format.
        /// OLD was hex base16, NEW is base64.
        /// OLD: 55-77-84-10-AA
        /// NEW: aaaaaaaf/88w8=
        /// </summary>
        /// <param name="s">old or new string_format</param>
        /// <returns>old string_format - (some random dashed hex)</returns>
        public static string ConvertStringFormatToOldStringFormat(string s)
        {
            // Null and strings already in dashed hex are returned unchanged.
            if (s == null || IsOldStringFormat(s))
            {
                return s;
            }

            var bytes = byte_array_from_string(s);
            // BitConverter writes uppercase pairs joined by '-', for example "0A-1B-2C".
            var oldString = BitConverter.ToString(bytes);

            return oldString;
        }
        #region byteblockSize

        /// <summary>
        /// magic numbers of RSA for all the conversions of the wrapper to work
        /// </summary>
        private class BlockSize
        {
            public int PLAIN_BLOCK_SIZE;
            public int ENC_BLOCK_SIZE;
            public BlockSize(int pbs, int ebs)
            {
                PLAIN_BLOCK_SIZE = pbs;
                ENC_BLOCK_SIZE = ebs;
            }
        }
        /// <summary>
        /// Keyed by key size in bits. ENC_BLOCK_SIZE is the key length in bytes (2048 / 8 = 256),
        /// and each ciphertext block has that length.
        /// </summary>
        private static readonly Dictionary<int, BlockSize> BlockSizes = new Dictionary<int, BlockSize>{
            {1024,new BlockSize(52,128)},
            {2048,new BlockSize(115,256)},
            {4096,new BlockSize(244,512)},
            {8192,new BlockSize(512,1024)},
        };
        #endregion

        #region Sign-Verify
        /// <summary>
        /// Encoding used to turn strings into bytes and back.
        /// </summary>
        public System.Text.Encoding ByteConverter = new UnicodeEncoding();

        /// <summary>
        /// Determines if a string is in the OLD format.
        /// </summary>
        /// <param name="s">the string to determine</param>
        /// <returns>true if its the old format</returns>
        private static bool IsOldStringFormat(string s)
        {
            if (s == null)
            {
                // Null counts as the old format, so both Convert methods return null unchanged.
                return true;
            }
            // transition from base16 to base64.
            return (s.Length > 10 && IsHexDigit(s[0])
                && IsHexDigit(s[1]) && s[2] == '-'
                && IsHexDigit(s[3]) && IsHexDigit(s[4]) && s[5] == '-'
                && IsHexDigit(s[6]) && IsHexDigit(s[7])
                && s[8] == '-');

            //  hh-hh-hh-hh-hh-hh-hh-hh

        }

        /// <summary>
        /// Convert a string to a byte array.
        /// </summary>
        /// <param name="s">the string</param>
        /// <returns>a byte array</returns>
        private static byte[] byte_array_from_string(string s)
        {
            // transition from base16 to base64.
            if (s.Length > 10 && IsHexDigit(s[0])
                && IsHexDigit(s[1]) && s[2] == '-'
                && IsHexDigit(s[3]) && IsHexDigit(s[4]) && s[5] == '-'
                && IsHexDigit(s[6]) && IsHexDigit(s[7])
                && s[8] == '-')
            {
                // condition check to determine if this is the old HEX base=16 rather than base=64
                var parts = s.Split('-');
                // A part that fails to parse is caught and leaves its byte as 0.
                var bytesfromhex = new byte[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                {
                    try
                    {
                        var value = int.Parse(parts[i], System.Globalization.NumberStyles.HexNumber);
                        // Takes the lowest byte of the parsed value, because BitConverter is
                        // little-endian on the platforms .NET targets.
                        bytesfromhex[i] = BitConverter.GetBytes(value)[0];
                    }
                    catch (Exception) { }
                }

                return bytesfromhex;
            }
            // Throws FormatException when the text is neither dashed hex nor valid Base64.
            var bytes = Convert.FromBase64String(s);
            return bytes;
        }
        /// <summary>
        /// Convert a byte array to a string.
        /// </summary>
        /// <param name="bytes">bytes to convert</param>
        /// <returns>the string</returns>
        private static string string_from_byte_array(byte[] bytes)
        {
            // Version5 is static, so it switches the output format for every RSA instance at once.
            if (Version5)
            {
                return Convert.ToBase64String(bytes);
            }
            return BitConverter.ToString(bytes);
        }

        /// <summary>
        /// Get a 32 byte array representing the hash of the string, running the string through the ByteConverter.
        /// </summary>
        /// <param name="plaintext">the string</param>
        /// <returns>its hash</returns>
        private byte[] GetStringSHA256(string plaintext)
        {
            // The hash covers the UTF-16 bytes. The signer and the verifier must both use this
            // same ByteConverter.
            var bytes = ByteConverter.GetBytes(plaintext);
            var hash = System.Security.Cryptography.SHA256.Create().ComputeHash(bytes);
            return hash;
        }

        /// <summary>
        /// Get the rsa from the XML
        /// </summary>
        /// <param name="xml">XML string</param>
        /// <returns>an RSACryptoServiceProvider</returns>
        private RSACryptoServiceProvider GetProviderFromXML(string xml)
        {
            // The caller owns the returned provider.
            RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
            provider.FromXmlString(xml);
            return provider;
        }

        /// <summary>
        /// Creates a signature with the private key. You'll need the public key/object and the original plain
        /// text to test.
        /// </summary>
        /// <param name="plaintext">text to sign</param>
        /// <param name="sanityCheck">not used</param>
        /// <returns>a string version of a byte array</returns>
        public string CreateSignature(string plaintext, bool sanityCheck = true)
        {
            var hash = GetStringSHA256(plaintext);

            // Needs PrivateKey set to a key that includes its private parts. A public-only key
            // makes signing throw.
            var f = new RSAPKCS1SignatureFormatter(GetProviderFromXML(PrivateKey));
            f.SetHashAlgorithm("SHA256");

            var signedHashValue = f.CreateSignature(hash);


            return string_from_byte_array(signedHashValue); ;

        }

        /// <summary>
        /// Verify the signature from a text given the signed hash
        /// </summary>
        /// <param name="plaintext">text of the signed hash</param>
        /// <param name="signedHash">string of signature</param>
        /// <returns></returns>
        public bool VerifySignature(string plaintext, string signedHash)
        {

            var hash = GetStringSHA256(plaintext);

            // Accepts a signature in either dashed hex or Base64.
            var signedHashValue = byte_array_from_string(signedHash);

            // A public key derived from PrivateKey is used when none was set explicitly.
            var deformatter = new RSAPKCS1SignatureDeformatter(GetProviderFromXML(PublicKey));
            deformatter.SetHashAlgorithm("SHA256");

            return deformatter.VerifySignature(hash, signedHashValue);
        }
        #endregion

        #region Fingerprinting
        /// <summary>
        /// Verify a file is as expected by checking its "hash" or fingerprint as defined by SHA256.
        /// Changing even one bit of the original file will produce a new hash.
        /// </summary>
        /// <param name="hash">The hash of the file we think we have</param>
        /// <param name="path">File to compute the hash for</param>
        /// <returns>True or false if this file seems identical to the one used to compute the original hash</returns>
        public static bool VerifyFileSHA256Hash(string hash, string path)
        {
            try
            {
                using (SHA256 SHA256 = SHA256.Create())
                {
                    using (var fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var bytes = SHA256.ComputeHash(fileStream);
                        // Compares against lowercase hex with no separators, ignoring case, so an
                        // uppercase hash still matches.
                        return (string.Join("", bytes.Select(b => b.ToString("x2"))).Equals(hash, StringComparison.InvariantCultureIgnoreCase));
                    }
                }
            }
            catch (Exception) { }
            // A missing or unreadable file gives false, the same result as a mismatch.
            return false;
        }

        /// <summary>
        /// Compute the file hash for a path given.
        /// </summary>
        /// <param name="path">Path to the file</param>
        /// <returns>a 32 byte array hexed string of the hash</returns>
        public static string ComputeFileSHA256Hash(string path)
        {
            try
            {
                using (SHA256 SHA256 = SHA256.Create())
                {
                    using (FileStream fileStream = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        var bytes = SHA256.ComputeHash(fileStream);
                        return (string.Join("", bytes.Select(b => b.ToString("x2"))));
                    }
                }
            }
            catch (Exception) { }
            // A failure gives "", which no real 64-character hash equals.
            return "";
        }

        /// <summary>
        /// Create a fingerprint – a "hash" of the public key in the object. As the hash will ALWAYS be the same
        /// length, you can use this single look up value in its place almost anywhere.
        /// </summary>
        /// <returns>dashed hex string of a hash</returns>
        /// <exception cref="CryptographicException"></exception>
        /// <exception cref="Exception">If no key has been loaded.</exception>
        public string GetFingerPrint()
        {
            using (var RSA = new RSACryptoServiceProvider())
            {
                // This check runs after the provider is created but before any key is loaded into
                // it.
                if (string.IsNullOrWhiteSpace(PublicKey))
                {
                    throw new Exception("No key to fingerprint!");
                }
                RSA.FromXmlString(PublicKey);
                RSAParameters rsaKeyInfo = RSA.ExportParameters(false);
                if (rsaKeyInfo.Modulus == null)
                {
                    throw new Exception("No Modulus in key to fingerprint!");
                }
                // Only the modulus is hashed, so the exponent does not affect the fingerprint. The
                // result is 32 bytes shown as dashed uppercase hex, 95 characters long.
                return BitConverter.ToString(SHA256.HashData(rsaKeyInfo.Modulus));
            }
        }
        #endregion


        #region Helpers
        /// <summary>
        /// Simple tester of hex-base16 nature of the string.
        /// </summary>
        /// <param name="c">some character</param>
        /// <returns></returns>
        private static bool IsHexDigit(char c)
        {
            // char.IsDigit also accepts non-ASCII Unicode digits, not just 0 to 9.
            if (char.IsDigit(c)) return true;
            if (c == 'a') return true;
            if (c == 'A') return true;
            if (c == 'b') return true;
            if (c == 'B') return true;
            if (c == 'c') return true;
            if (c == 'C') return true;
            if (c == 'd') return true;
            if (c == 'D') return true;
            if (c == 'e') return true;
            if (c == 'E') return true;
            if (c == 'f') return true;
            if (c == 'F') return true;
            return false;
        }

        #endregion
    }
}
