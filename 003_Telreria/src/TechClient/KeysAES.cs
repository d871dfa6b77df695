/*
 * Keeps a UserData profile, with its RSA key ring and TOTP settings, in a file at Consts.AESPath
 * as JSON encrypted by CryptoEngineAES256 under the passphrase PP. Load decrypts the file into
 * UserData, drops blank keys and sorts them newest first; Save runs Verify, then re-encrypts with
 * PP and writes the ClientGuid to a text file. Login checks use throwaway instances from
 * CreateTempKeys that load the file and apply the TOTP rules, where a stored removal code can
 * switch the second factor off. After Load, EncryptS and DecryptS try the matching ring keys in
 * order. SetRandomPP and GetPPAndLogin keep PP in SecureStorage.
 */
using Microsoft.Maui.Storage;
using OtpNet;
using System.Text.RegularExpressions;

namespace Telreria.TechClient
{
    public class KeysAES
    {
        /// <summary>
        /// Defaults to a no-op, so messages are dropped until something assigns a handler; because
        /// it is static, one handler serves every instance.
        /// </summary>
        public static Action<string> AlertUser = (msg) => { };

        /// <summary>
        /// When true, CheckTelreriaDirectory accepts a missing key file, so Load goes on to the
        /// file read, whose failure then returns false.
        /// </summary>
        public bool NeedsUpgrade = false;

        private bool IsTemporary = false;
        /// <summary>
        /// Only ClearKeyRing consults this flag.
        /// </summary>
        public bool IsVault = false;

        /// <summary>
        /// SecureStorage key under which the generated passphrase is kept.
        /// </summary>
        private const string MobilePPKey = "TechClientMobilePP";

        public string ClientGuid
        {
            get
            {
                return this.UserData.ClientGuid;
            }
            set
            {
                this.UserData.ClientGuid = value;
            }
        }

        public Guid ClientGuidAsGuid
        {
            get
            {
                // A blank or malformed ClientGuid gives Guid.Empty rather than an exception.
                if (Guid.TryParse(this.ClientGuid, out Guid newGuid))
                {
                    return newGuid;
                }
                else
                {
                    return Guid.Empty;
                }
            }
        }

        public string TechName
        {
            get
            {
                return this.UserData.TechName;
            }
            set
            {
                this.UserData.TechName = value;
            }
        }
        public string FirstName
        {
            get
            {
                return this.UserData.FirstName;
            }
            set
            {
                this.UserData.FirstName = value;
            }
        }

        public string LastName
        {
            get
            {
                return this.UserData.LastName;
            }
            set
            {
                this.UserData.LastName = value;
            }
        }
        public string Email
        {
            get
            {
                return this.UserData.Email;
            }
            set
            {
                this.UserData.Email = value;
            }
        }
        public string Phone
        {
            get
            {
                return this.UserData.Phone;
            }
            set
            {
                this.UserData.Phone = value;
            }
        }

        /// <summary>
        /// The passphrase that Load decrypts with and that Save and Export encrypt with.
        /// </summary>
        private string pp = string.Empty;

        /// <summary>
        /// Second-factor code entered for the current attempt and checked by VerifyPP; it lives
        /// outside UserData, so it is never written to the file.
        /// </summary>
        private string totp = string.Empty;

        public string PublicKey
        {
            get
            {
                return UserData.PrimaryKey?.Public ?? "";
            }
        }

        public string PrivateKey
        {
            get
            {
                return UserData.PrimaryKey?.Private ?? "";
            }
        }

        public SimpleRSAWrapper RSAWrapper
        {
            get
            {
                // A new object is built on each access from the primary key's strings, which are
                // empty when there is no primary key.
                return new SimpleRSAWrapper(PrivateKey, PublicKey);
            }
        }

        public RSA RSA
        {
            get
            {
                return new RSA() { PrivateKey = PrivateKey, PublicKey = PublicKey };
            }
        }

        public string PP
        {
            get { return pp; }
            set { pp = value; }
        }

        public string TOTP
        {
            get { return totp; }
            set { totp = value; }
        }

        /// <summary>
        /// All persisted state. The profile and TOTP properties read and write through it, and a
        /// successful Load replaces the whole object.
        /// </summary>
        public UserData UserData = new();

        public string TOTPSecret
        {
            get
            {
                return UserData?.TOTPSecret ?? System.String.Empty;
            }

            set
            {
                UserData.TOTPSecret = value;
            }
        }


        public string TOTPRemovalCode
        {
            get
            {
                return UserData?.TOTPRemovalCode ?? System.String.Empty;
            }

            set
            {
                UserData.TOTPRemovalCode = value;
            }
        }

        public bool TOTPRequired
        {
            get
            {
                // A second factor is required exactly when a TOTP secret is stored.
                return !System.String.IsNullOrEmpty(TOTPSecret);
            }
        }

        public bool PPHasTOTP(string test_pp)
        {
            return this.TempNeedsTOTP(test_pp);
        }

        public bool HasPrivateKey()
        {
            // Checks that a primary key exists and that neither of its key strings is the empty
            // string.
            var key = UserData.PrimaryKey;
            return ((key != null) && (key!.Private != string.Empty) && (key!.Public != string.Empty));
        }

        public async Task SetRandomPP()
        {
            // The new passphrase is stored before it is adopted. Nothing is re-encrypted here; a
            // later Save encrypts the file with the new PP.
            string? newPP = PasswordGenerator.SuggestRandomPassword(64);
            await SecureStorage.Default.SetAsync(MobilePPKey, newPP);
            PP = newPP;
        }

        public async Task<bool> SetRandomPPAndSave(UserData userData)
        {
            this.UserData = userData;
            string? newPP = PasswordGenerator.SuggestRandomPassword(64);
            // Removes any previous value, stores the new one and reads it back, so PP holds what
            // storage actually returned; an empty read-back returns false without saving.
            SecureStorage.Default.Remove(MobilePPKey);
            await SecureStorage.Default.SetAsync(MobilePPKey, newPP);
            string? ppLoaded = await SecureStorage.Default.GetAsync(MobilePPKey);
            PP = ppLoaded ?? "";
            if (String.IsNullOrEmpty(PP))
            {
                return false;
            }
            // With no TOTP arguments, SavePP keeps the TOTP data of the supplied UserData and
            // writes the file, returning false if Verify rejects it.
            return this.SavePP(false);
        }

        public async Task<bool> GetPPAndLogin()
        {
            // Only the stored passphrase is used on this path; no TOTP code is checked.
            string? ppLoaded = await GetMobilePP();
            PP = ppLoaded ?? "";
            if (String.IsNullOrWhiteSpace(PP))
            {
                return false;
            }
            return Load();
        }

        public static async Task<string?> GetMobilePP()
        {
            return await SecureStorage.Default.GetAsync(MobilePPKey);
        }

        public KeysAES()
        {
        }

        public void CheckMissingUserData()
        {
            // The name check runs only for a set-up profile: ClientGuid, TechName and a primary
            // key pair must all be present.
            if (!String.IsNullOrEmpty(ClientGuid) && !String.IsNullOrEmpty(TechName) && HasPrivateKey())
            {
                if (String.IsNullOrEmpty(FirstName) || String.IsNullOrEmpty(LastName))
                {
                    AlertUser("Please fill in missing name information on the Settings Tab.");
                }
            }
        }

        public bool TryLogin(AuthResult loginAuthorization)
        {
            // The credentials are checked first on a throwaway instance, which loads the file
            // itself; only on success does this instance take the passphrase and load. A removal
            // code entered here clears TOTP only on that throwaway instance, since VerifyTemp does
            // not save.
            var CheckResult = KeysAES.CheckAuth(loginAuthorization);
            if (CheckResult)
            {
                if (loginAuthorization.Password != null)
                {
                    this.PP = loginAuthorization.Password;
                    return Load();
                }
            }
            return false;
        }

        public bool KeysExist()
        {
            // Checks only that the file exists, not that it decrypts.
            return System.IO.File.Exists(Consts.AESPath);
        }

        public bool AddKey(RSA newKey, string Name, string Id)
        {
            return UserData.AddKey(newKey, Name, Id);
        }
        public void ClearKeyRing()
        {
            //WARNING - Removes ALL stored encryption keys used for decryption of stored vault passwords.
            //Only use in vault database.  Will throw an exception if this occurs.

            if (!IsVault)
            {
                throw new System.Exception("Clearing a non-vault keyring is an error; this should never be done.");
            }

            UserData.ClearKeyRing();
        }

        public bool TempNeedsTOTP(string tmpPP)
        {
            // Decrypts the file with tmpPP without changing this instance; exceptions from reading
            // or decrypting reach the caller.
            var data = System.IO.File.ReadAllText(Consts.AESPath);
            var loadedData = LoadEncryptedData(data, tmpPP);
            string secret = loadedData.TOTPSecret;
            bool needsTOTP = !String.IsNullOrEmpty(secret);
            return needsTOTP;
        }

        public static KeysAES CreateTempKeys(string tmpPP = "", string tmpTOTP = "")
        {
            // The instance starts with an empty UserData; the checks run on it call Load, which
            // fills it from the file.
            return new KeysAES()
            {
                PP = tmpPP,
                TOTP = tmpTOTP,
                IsTemporary = true
            };
        }

        public bool TempAuthPassOnly(string tmpPP)
        {
            var tmpKeys = CreateTempKeys(tmpPP);
            // Checks the passphrase only; no TOTP code is involved.
            return tmpKeys.VerifyPassword();
        }

        public static bool CheckAuth(AuthResult authResult)
        {
            // A null password or code is treated as an empty string.
            return KeysAES.CheckAuth(authResult.Password ?? "", authResult.SecondFactorCode ?? "");
        }

        public static bool CheckAuth(string tmpPP, string tmpTOTP = "")
        {
            var aes = KeysAES.CreateTempKeys(tmpPP, tmpTOTP);
            return aes.VerifyTemp();
        }

        public bool VerifyTemp()
        {
            // Passes false so that a removal code entered during a check is cleared only in memory
            // and is never written to disk.
            return VerifyPP(false);
        }

        public bool VerifyPassword()
        {
            try
            {
                // Load rethrows KeyUpgradeException, and this catch turns that exception, like any
                // other, into false.
                return Load(PP);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool VerifyTOTP(string tmpTOTP, string tmpSecret)
        {
            var secret_bytes = Base32Encoding.ToBytes(tmpSecret);
            // TOTP with a 30-second step, SHA-1 and 6 digits, after Base32-decoding the secret.
            // The window also accepts codes up to Consts.TOTP_Limit steps before or after the
            // current one: if the limit were 1, a code from the previous, current or next
            // 30-second step would pass.
            var test = new Totp(secret_bytes, 30, OtpHashMode.Sha1, 6);
            return test.VerifyTotp(tmpTOTP, out _, new VerificationWindow(Consts.TOTP_Limit, Consts.TOTP_Limit));
        }

        public bool VerifyTOTP(string tmpTOTP)
        {
            return VerifyTOTP(tmpTOTP, TOTPSecret);
        }

        public bool VerifyTOTPOnly(string tmpTOTP)
        {
            // Unlike VerifyPP, this accepts the removal code without clearing or saving anything,
            // and it throws when no secret is set.
            if (String.IsNullOrEmpty(this.TOTPSecret))
            {
                throw new System.Exception("Can't test TOTP code with an empty secret.");
            }
            if (!String.IsNullOrEmpty(this.TOTPRemovalCode))
            {
                if (tmpTOTP == this.TOTPRemovalCode)
                {
                    return true;
                }
            }
            return VerifyTOTP(tmpTOTP);
        }

        public bool VerifyPP(bool andSave=true)
        {
            // The passphrase is checked first. That check also loads UserData, so TOTPRequired and
            // the stored secrets below come from the file.
            bool passphrase_works = VerifyPassword();
            if (!passphrase_works)
            {
                return false;
            }
            if (this.TOTPRequired)
            {
                // A non-empty code equal to the stored removal code switches TOTP off: both values
                // are cleared and, when andSave is true, SavePP writes them as empty.
                bool using_removal_code = (!String.IsNullOrEmpty(TOTPRemovalCode)) && (!String.IsNullOrEmpty(this.TOTP)) && (this.TOTP == TOTPRemovalCode);
                if (using_removal_code)
                {
                    TOTPSecret = String.Empty;
                    TOTPRemovalCode = String.Empty;
                    if (andSave)
                    {
                        SavePP(false, "", "");
                    }
                    return true;
                }
                return VerifyTOTP(this.TOTP);
            }
            // No secret is stored, so the passphrase alone is enough.
            return true;
        }

        public static void CreateTelreriaDirectory()
        {
            if (!Directory.Exists(Consts.TelreriaSoftwarePath))
            {
                Directory.CreateDirectory(Consts.TelreriaSoftwarePath);
            }
        }

        public static bool ArchiveTelreriaDirectory()
        {
            if (Directory.Exists(Consts.TelreriaSoftwarePath))
            {
                // The directory is first moved to a new temp subdirectory, because a directory
                // cannot be moved into itself. An empty directory is then recreated and the old
                // contents moved into it as TelreriaSoftware.<yyyyMMddHHmm>.bak.
                string yMDhm = DateTime.Now.ToString("yyyyMMddHHmm");
                string newPath = $"TelreriaSoftware.{yMDhm}.bak";
                string newPathFullPath = System.IO.Path.Combine(Consts.TelreriaSoftwarePath, newPath);
                string tmpPath = System.IO.Path.Combine(System.IO.Directory.CreateTempSubdirectory("Telreria.bak").FullName, newPath);
                Directory.Move(Consts.TelreriaSoftwarePath, tmpPath);
                CreateTelreriaDirectory();
                Directory.Move(tmpPath, newPathFullPath);
                return true;
            }
            return false;
        }

        public bool Save(bool ShowMessages = false)
        {
            // Verify runs first and may rewrite ClientGuid into canonical form before it is
            // written; if any check fails, nothing is written.
            bool verifiedOK = Verify(ShowMessages);
            if (!verifiedOK)
            {
                return false;
            }

            CreateTelreriaDirectory();
            Export(Consts.AESPath, PP);

            //Also, write out the ClientGuid for EntraID
            Directory.CreateDirectory(Consts.EntraIDClientGuidPath);
            // The ClientGuid is also written as plain text to a separate file, replacing any
            // earlier content.
            System.IO.File.WriteAllText(Consts.EntraIDClientGuidTxt, this.ClientGuid);
            return true;
        }

        public bool CheckTelreriaDirectory(bool ShowMessages = false)
        {
            if (!Directory.Exists(Consts.TelreriaSoftwarePath))
            {
                if (ShowMessages)
                {
                    AlertUser?.Invoke("Directory missing : " + Consts.TelreriaSoftwarePath);
                }
                return false;
            }
            if (!NeedsUpgrade)
            {
                // This check is skipped while NeedsUpgrade is set.
                if (!System.IO.File.Exists(Consts.AESPath))
                {
                    if (ShowMessages)
                    {
                        AlertUser?.Invoke("File missing : " + Consts.AESPath + ".");
                    }
                    return false;
                }
            }
            return true;
        }

        public UserData LoadEncryptedData(string data, string password)
        {
            // Decrypts the text with password and parses the JSON into a UserData; nothing on this
            // instance changes.
            return LoadData(CryptoEngineAES256.Decrypt(data, password));
        }

        public UserData LoadData(string data)
        {
            UserData empty = new();
            return JSON.TryDeserialize(data, empty);
        }

        public bool Load()
        {
            return Load(PP);
        }

        public bool Load(string test_pp)
        {
            // The directory and file check runs first, so a missing file returns false without a
            // read.
            if (!CheckTelreriaDirectory())
            {
                return false;
            }
            try
            {
                var data = System.IO.File.ReadAllText(Consts.AESPath);
                // UserData is replaced only after the decrypt and parse succeed; on failure the
                // old data stays.
                this.UserData = LoadEncryptedData(data, test_pp);
            }
            catch (KeyUpgradeException)
            {
                // KeyUpgradeException alone is passed up; every other exception, including one
                // from a wrong passphrase, becomes false.
                throw;
            }
            catch (Exception)
            {
                return false;
            }
            // Keys with a blank private key are dropped and the ring is sorted newest first, so
            // PrimaryKey is the newest matching key.
            this.UserData.CleanKeys();
            this.UserData.SortKeys();
            return true;
        }

        public void CopyKeyStore(KeysAES keys)
        {
            // Appends the other instance's keys to this ring; nothing is saved.
            UserData.CopyKeys(keys.UserData);
        }

        public string DecryptS(string enc_text, string Name = "Tech", string Id = "")
        {
            // Keys are tried in ring order, newest first after Load. The first key that decrypts
            // without an exception wins, and the failures of the others are ignored.
            var keysToTry = UserData.GetKeys(Name, Id);

            foreach (var key in keysToTry)
            {
                try
                {
                    return key.Key.DecryptS(enc_text, true);
                }
                catch (Exception)
                {
                }
            }
            //throw a different exception so that it is clear in the program why the end user is seeing it.
            throw new CryptException("Decryption Error: no key could decrypt this data.");
        }

        public TelreriaRSAKey? GetKey(string Name = "Tech", string Id = "")
        {
            return UserData.GetKeys(Name, Id).FirstOrDefault();
        }

        public bool HasKey(string name, string id = "")
        {
            return this.UserData.HasKey(name, id);
        }

        public string TryDecryptSBase(string enc_text, string Name, string Id, string defaultReturn)
        {
            // Blank input returns an empty string, not defaultReturn.
            if(String.IsNullOrWhiteSpace(enc_text)) { return string.Empty;  }
            try
            {
                return DecryptS(enc_text, Name, Id);
            }
            catch (Exception)
            {
                return defaultReturn;
            }
        }

        public string TryDecryptS(string enc_text, string Name = "Tech", string Id = "", string defaultReturn = "Error Decrypting")
        {
            return TryDecryptSBase(enc_text, Name, Id, defaultReturn);
        }

        public string TryDecryptS(string enc_text, string defaultReturn)
        {
            return TryDecryptSBase(enc_text, "Tech", "", defaultReturn);
        }

        public string EncryptS(string plainText, string Name = "Tech", string Id = "")
        {
            // The first matching key that encrypts without an exception is used. With the
            // defaults, the matching keys are those named Tech or with an empty id, taken in ring
            // order.
            var keysToTry = UserData.GetKeys(Name, Id);

            foreach (var key in keysToTry)
            {
                try
                {
                    return key.Key.EncryptS(plainText);
                }
                catch (Exception)
                {
                }
            }
            throw new CryptException("Error Encrypting");
        }

        public static bool VerifyPPIsUsable(string newPP)
        {
            // A throwaway instance carries the candidate, so no existing PP is changed.
            KeysAES aes = new()
            {
                PP = newPP
            };
            return aes.VerifyPPIsUsable(false);
        }

        public bool VerifyPPIsUsable(bool ShowMessages = false)
        {
            // Rejects a PP shorter than Consts.PassphraseMinimumLength, then round-trips a fixed
            // string through CryptoEngineAES256 with it; any mismatch or exception makes the
            // passphrase unusable.
            if ((PP == null) || (PP == String.Empty) || (PP.Length < Consts.PassphraseMinimumLength))
            {
                if (ShowMessages)
                {
                    AlertUser?.Invoke($"PassPhrase is empty or too short (min {8}).");
                }
                return false;
            }
            else
            {
                try
                {
                    string test_str = "this is a test string";
                    string encrypted_testpp_str = CryptoEngineAES256.Encrypt(test_str, PP);
                    string dec_testpp_str = CryptoEngineAES256.Decrypt(encrypted_testpp_str, PP);
                    if (test_str != dec_testpp_str)
                    {
                        if (ShowMessages)
                        {
                            AlertUser?.Invoke("PassPhrase failure.");
                        }
                        return false;
                    }
                }
                catch (Exception e)
                {
                    if (ShowMessages)
                    {
                        AlertUser?.Invoke("PassPhrase failure." + e.Message);
                    }
                    return false;
                }
            }
            return true;
        }

        /* Verify the key pair and the user data */
        public bool Verify(bool ShowMessages)
        {
            // The checks run in order and stop at the first failure: key pair present, key pair
            // round trip, ClientGuid, TechName, LastName, FirstName, then PP if it is set. Email
            // and Phone are not checked.
            var UserRSAKey = UserData.PrimaryKey;
            RSA key = new()
            {
                PrivateKey = UserRSAKey?.Private ?? "",
                PublicKey = UserRSAKey?.Public ?? ""
            };

            if (UserRSAKey == null || key.PrivateKey == "" || key.PublicKey == "")
            {
                if (ShowMessages)
                {
                    AlertUser?.Invoke("Private/public key pair not loaded or they are blank.");
                }
                return false;
            }

            // test the public/private key pair

            string test_str = "This is a key test";
            string enc_str = key.EncryptS(test_str);
            string dec_str = key.DecryptS(enc_str, false);
            if (dec_str != test_str)
            {
                if (ShowMessages)
                {
                    AlertUser?.Invoke("Private/public key pair do not match. Generating new keys should fix this.");
                }
                return false;
            }

            //test for incorrect format on the ClientGuid
            ClientGuid = Regex.Replace(ClientGuid, "[^A-Fa-f0-9]", String.Empty);

            // The non-hex strip above leaves only hex digits, which must number 32 to parse. The
            // value is then rewritten hyphenated and lowercase, so
            // "{ABCDEF01-2345-6789-ABCD-EF0123456789}" becomes
            // "abcdef01-2345-6789-abcd-ef0123456789". ClientGuid keeps the stripped form even when
            // this check or a later one fails.
            if (!Guid.TryParse(ClientGuid, out _))
            {
                if (ShowMessages)
                {
                    AlertUser?.Invoke("ClientGuid is not valid. Please put in a valid ClientGuid.");
                }
                return false;
            }
            var newGuid = new Guid(ClientGuid);
            ClientGuid = newGuid.ToString();

            //test for valid entries in the other places

            if (TechName == "")
            {
                if (ShowMessages)
                {
                    AlertUser?.Invoke("TechName can not be blank. Please put in a valid TechName.");
                }
                return false;
            }
            if (LastName == "")
            {
                if (ShowMessages)
                {
                    AlertUser?.Invoke("LastName can not be blank. Please put in a valid LastName.");
                }
                return false;
            }
            if (FirstName == "")
            {
                if (ShowMessages)
                {
                    AlertUser?.Invoke("FirstName can not be blank. Please put in a valid FirstName.");
                }
                return false;
            }

            // An empty PP is not checked here; SavePP and RemoveTOTP check PP themselves before
            // they call Save.
            if (PP != "")
            {
                //if a new password is set, then check to see if it okay to use
                if (VerifyPPIsUsable(ShowMessages) == false)
                {
                    return false;
                }
            }
            return true;
        }

        public bool RemoveTOTP()
        {
            // Needs a usable PP because Save re-encrypts the file with it. The TOTP data is
            // cleared in memory before Save and stays cleared even if Save fails.
            if (!VerifyPPIsUsable(true))
            {
                return false;
            }
            this.UserData.ClearTOTP();
            return Save(true);
        }


        public bool SavePP(bool ShowMessages, string? totpsecret = null, string? RemovalCode=null)
        {
            // checks the new pp and saves the key file
            if (!VerifyPPIsUsable(ShowMessages))
            {
                return false;
            }
            // The TOTP values change only when both are given: empty strings clear them, and null
            // keeps the current ones.
            if ((totpsecret != null) && (RemovalCode != null))
            {
                this.UserData.TOTPSecret = totpsecret;
                this.UserData.TOTPRemovalCode = RemovalCode;
            }
            // The result of Save is returned, so false is returned when Verify fails and
            // nothing is written.
            return Save(ShowMessages);
        }

        public void ExportPlain(string path)
        {
        }
        public void Export(string path, string password)
        {
            // Writes the same encrypted JSON that Load reads back, replacing whatever is at path.
            var data_text = JSON.Serialize(UserData);
            var encrypted_text = CryptoEngineAES256.Encrypt(data_text, password);
            System.IO.File.WriteAllText(path, encrypted_text);
        }
        public string ExportJSONEncrypted(string password)
        {
            // Returns the encrypted text instead of writing it.
            var data_text = JSON.Serialize(UserData);
            var encrypted_text = CryptoEngineAES256.Encrypt(data_text, password);
            return encrypted_text;
        }

        public bool Import(string path, string password, bool replaceAllUserData = false)
        {
            // The file read sits outside both try blocks, so a missing or unreadable file throws
            // to the caller.
            string encripted_userData = System.IO.File.ReadAllText(path);
            UserData? ImportedData = null;
            try
            {
                try
                {
                    ImportedData = this.LoadEncryptedData(encripted_userData, password);
                }
                catch (System.Exception e)
                {
                    ImportedData = null;
                    AlertUser($"Encryption: Importing AES keys failed: {e.Message}.");
                    return false;
                }

                if (ImportedData == null)
                {
                    return false;
                }

                // Replacing takes the imported profile and keys but clears their TOTP data;
                // merging only appends keys to the current ring. In both cases the result is saved
                // under the current PP, not under the import password.
                if (replaceAllUserData)
                {
                    this.UserData = ImportedData;
                    this.UserData.ClearTOTP();
                }
                else
                {
                    UserData.CopyKeys(ImportedData);
                }

                // A failed Verify means nothing is saved, so false is returned.
                if (!Save())
                {
                    return false;
                }
            }
            catch (System.Exception e)
            {
                AlertUser($"Encryption: Importing keys failed to save: {e.Message}.");
                return false;
            }
            return true;
        }
    }

}
