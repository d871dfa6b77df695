/*
 * Keeps a tech's profile as AES-encrypted JSON in Consts.AESPath under the passphrase PP, with an
 * optional TOTP second factor, and moves a legacy Triple DES store into that format through
 * KeysPPDES when NeedsUpgrade is set. Credentials are tested on a temporary instance: CheckAuth
 * calls VerifyTemp, VerifyPP and VerifyPassword, which treats a successful Load as proof of the
 * passphrase before the TOTP code is compared. TryLogin then loads into the real instance. Save
 * writes only after Verify accepts the profile. EncryptS and DecryptS use the loaded key ring.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using OtpNet;

namespace Telreria.TechClient;

public class KeysAES
{
    public UserData UserData = new UserData();
    /// <summary>
    /// Set by the constructor when KeysPPDES finds a Triple DES store; it routes PPHasTOTP,
    /// TempAuthPassOnly, VerifyTemp and Load to the legacy code and is cleared once Load has saved
    /// the upgraded profile.
    /// </summary>
    public bool NeedsUpgrade;
    /// <summary>
    /// Set only by CreateTempKeys; a temporary instance checks credentials in Load without saving
    /// the upgraded profile or archiving the legacy files.
    /// </summary>
    bool IsTemporary;
    public bool IsVault;
    public string ClientGuid { get => UserData.ClientGuid; set => UserData.ClientGuid=value; }
    /// <summary>
    /// Returns Guid.Empty when ClientGuid does not parse, so callers always get a value.
    /// </summary>
    public Guid ClientGuidAsGuid { get
        {
            Guid guid;
            if (Guid.TryParse(ClientGuid, out guid))
            {
                return guid;
            }
            else
            {
                return Guid.Empty;
            }
        }}

    public string TechName { get => UserData.TechName; set => UserData.TechName = value; }
    public string FirstName { get => UserData.FirstName; set => UserData.FirstName = value; }
    public string LastName { get => UserData.LastName; set => UserData.LastName = value; }

    public string Email { get => UserData.Email; set => UserData.Email = value;  }
    public string Phone { get => UserData.Phone; set => UserData.Phone = value;  }

    /// <summary>
    /// Both keys come from UserData.PrimaryKey and fall back to an empty string when the ring has
    /// no match.
    /// </summary>
    public string PublicKey { get => UserData.PrimaryKey?.Public ?? ""; }

    public string PrivateKey { get => UserData.PrimaryKey?.Private ?? ""; }

    /// <summary>
    /// Each access builds a new object from the current primary key, so ring changes show up on the
    /// next read.
    /// </summary>
    public SimpleRSAWrapper RSAWrapper => new SimpleRSAWrapper(PrivateKey, PublicKey);

    public RSA RSA => new RSA() { PrivateKey = PrivateKey, PublicKey = PublicKey };

    /// <summary>
    /// PP is the passphrase that Load, Save and Export use; TOTP is the code entered for the second
    /// factor.
    /// </summary>
    public string PP { get => pp; set => pp = value; }
    public string TOTP { get => totp; set => totp = value; }

    public string TOTPSecret { get => UserData?.TOTPSecret ?? string.Empty; set => UserData.TOTPSecret = value; }
    public string TOTPRemovalCode { get => UserData?.TOTPRemovalCode ?? string.Empty; set => UserData.TOTPRemovalCode = value; }
    /// <summary>
    /// Any non-empty secret turns on the second-factor check in VerifyPP.
    /// </summary>
    public bool TOTPRequired => !string.IsNullOrEmpty(TOTPSecret);

    /// <summary>
    /// Chooses between the AES file and the legacy store according to NeedsUpgrade.
    /// </summary>
    public bool PPHasTOTP(string test_pp)
    {
        if (!NeedsUpgrade)
        {
            return TempNeedsTOTP(test_pp);
        }
        else
        {
            return KeysPPDES.PPHasTOTP(test_pp);
        }
    }

    /// <summary>
    /// A primary key counts only when both halves are non-empty.
    /// </summary>
    public bool HasPrivateKey()
    {
        var currentKey = UserData.PrimaryKey;
        return currentKey != null && currentKey.Private != string.Empty && currentKey.Public != string.Empty;
    }

    private string cachePP;

    /// <summary>
    /// Static and shared by all instances; the default does nothing until a handler is assigned.
    /// </summary>
    public static Action<string> AlertUser = (msg) => { };

    string pp = string.Empty;
    string totp = string.Empty;

    /// <summary>
    /// Asks KeysPPDES whether a legacy Triple DES store exists and records the answer in
    /// NeedsUpgrade.
    /// </summary>
    public KeysAES()
    {
        if (!IsVault)
            NeedsUpgrade = KeysPPDES.CheckForTripleDESVersion();
    }

    public void CheckMissingUserData()
    {
        // Only a profile that already has a guid, tech name and primary key gets the reminder
        // about missing names.
        if (!string.IsNullOrEmpty(ClientGuid) &&
            !string.IsNullOrEmpty(TechName) &&
            HasPrivateKey())
        {
            if (string.IsNullOrEmpty(FirstName) || string.IsNullOrEmpty(LastName))
            {
                AlertUser("Please fill in missing name information on the Settings Tab.");
            }
        }
    }

    public bool TryLogin(AuthResult loginAuthorization)
    {
        if (CheckAuth(loginAuthorization))
        {
            // CheckAuth treats a null password as empty, so even when that verifies, no load
            // happens with a null passphrase.
            if (loginAuthorization.Password == null)
            {
                return false;
            }

            PP = loginAuthorization.Password;
            return Load();
        }

        return false;
    }

    public bool KeysExist()
    {
        // Either the AES file or a legacy Triple DES store counts.
        return File.Exists(Consts.AESPath) || KeysPPDES.KeysExist();
    }

    
    public bool AddKey(RSA newKey, string Name, string Id = "")
    {
        return UserData.AddKey(newKey, Name, Id);
    }

    public bool ReplaceKey(string Name, string Id, string privateKeyString)
    {
        return UserData.ReplaceKey(Name, Id, privateKeyString);
    }

    public void ClearKeyRing()
    {
        // Only vault instances may be cleared; on a tech profile this throws.
        if (!IsVault)
        {
            throw new Exception("Clearing a non-vault keyring is an error; this should never be done.");
        }

        UserData.ClearKeyRing();
    }

    public bool TempNeedsTOTP(string tmpPP)
    {
        // Decrypts the AES file with the candidate passphrase to see whether the stored profile
        // has a TOTP secret; read or decryption errors are not caught here.
        return !string.IsNullOrEmpty(LoadEncryptedData(File.ReadAllText(Consts.AESPath), tmpPP).TOTPSecret);
    }

    public static KeysAES CreateTempKeys(string tmpPP = "", string tmpTOTP = "")
    {
        return new KeysAES() { PP = tmpPP, TOTP = tmpTOTP, IsTemporary = true };
    }
    
    /// <summary>
    /// Checks the passphrase alone, ignoring any TOTP requirement.
    /// </summary>
    public bool TempAuthPassOnly(string tmpPP)
    {
        if (!NeedsUpgrade)
        {
            return CreateTempKeys(tmpPP).VerifyPassword();
        }
        else
        {
            return KeysPPDES.TempAuthPassOnly(tmpPP);
        }
    }

    public static bool CheckAuth(AuthResult authResult)
    {
        // Null inputs become empty strings, and the outcome is also written back to
        // authResult.Verified.
        var result = CheckAuth(authResult.Password ?? "", authResult.SecondFactorCode ?? "");
        authResult.Verified = result;
        return result;
    }

    public static bool CheckAuth(string tmpPP, string tmpTOTP = "")
    {
        return CreateTempKeys(tmpPP, tmpTOTP).VerifyTemp();
    }

    public bool VerifyTemp()
    {
        if (!NeedsUpgrade)
        {
            // andSave is false, so a removal code accepted on a temporary instance clears TOTP
            // only in memory, not on disk.
            return VerifyPP(false);
        }
        else
        {
            return KeysPPDES.TempAuth(PP, TOTP);
        }
    }

    /// <summary>
    /// Any exception, including a KeyUpgradeException rethrown by Load, counts as an unverified
    /// passphrase.
    /// </summary>
    public bool VerifyPassword()
    {
        try
        {
            // Error Loading => Not Verified => False
            return Load(PP);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool VerifyTOTP(string tmpTOTP, string tmpSecret)
    {
        // Six-digit codes from a Base32 secret; the window accepts Consts.TOTP_Limit time steps
        // before and after the current one.
        var totp = new Totp(Base32Encoding.ToBytes(tmpSecret), totpSize: 6);
        return totp.VerifyTotp(tmpTOTP, out _, new VerificationWindow(Consts.TOTP_Limit, Consts.TOTP_Limit));
    }

    public bool VerifyTOTP(string tmpTOTP)
    {
        return VerifyTOTP(tmpTOTP, TOTPSecret);
    }

    public bool VerifyTOTPOnly(string tmpTOTP)
    {
        // Throws rather than judging a code when no secret is set; a stored removal code is
        // accepted as well as a current TOTP code.
        if (string.IsNullOrEmpty(TOTPSecret))
        {
            throw new Exception("Can't test TOTP code with an empty secret.");
        }

        if (!string.IsNullOrEmpty(TOTPRemovalCode))
        {
            if (tmpTOTP == TOTPRemovalCode)
            {
                return true;
            }
        }

        return VerifyTOTP(tmpTOTP);
    }

    public bool VerifyPP(bool andSave = true)
    {
        // Load must succeed first because it fills UserData, so the secret and removal code
        // checked below come from the file just decrypted.
        if (VerifyPassword() == false)
            return false;

        if (TOTPRequired)
        {
            // Handle Removal Authentication
            if (!string.IsNullOrEmpty(TOTPRemovalCode) && !String.IsNullOrEmpty(TOTP) && TOTP == TOTPRemovalCode)
            {
                TOTPSecret = string.Empty;
                TOTPRemovalCode = string.Empty;
                if (andSave)
                {
                    SavePP(false, "", "");
                }

                return true;
            }

            return VerifyTOTP(TOTP);
        }
        else
        {
            // No stored secret means the passphrase alone suffices.
            return true;
        }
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
        // Returns false when there is nothing to archive. Otherwise the directory moves to a temp
        // folder, is recreated empty, and the old contents move back inside as
        // TelreriaSoftware.<yyyyMMddHHmm>.bak, since a directory cannot be moved into itself.
        if (!Directory.Exists(Consts.TelreriaSoftwarePath))
        {
            return false;
        }

        var ts = DateTime.Now.ToString("yyyyMMddHHmm");
        var f = $"TelreriaSoftware.{ts}.bak";

        var targetPath = Path.Combine(Consts.TelreriaSoftwarePath, f);
        var tempPath = Path.Combine(Directory.CreateTempSubdirectory("Telreria.bak").FullName, f);

        Directory.Move(Consts.TelreriaSoftwarePath, tempPath);
        CreateTelreriaDirectory();
        Directory.Move(tempPath, targetPath);

        return true;
    }

    public bool Save(bool ShowMessages = false)
    {
        // Don't save bad keys!
        if(!Verify(ShowMessages))
        {
            return false;
        }

        // Write Keys
        CreateTelreriaDirectory();
        // Writes the profile encrypted under PP; the ClientGuid is then also stored as plain text
        // at Consts.EntraIDClientGuidTxt.
        Export(Consts.AESPath, PP);

        Directory.CreateDirectory(Consts.EntraIDClientGuidPath);
        File.WriteAllText(Consts.EntraIDClientGuidTxt, ClientGuid);
        return true;
    }

    public bool CheckTelreriaDirectory(bool ShowMessages = false)
    {
        if (!Directory.Exists(Consts.TelreriaSoftwarePath))
        {
            if (ShowMessages)
            {
                AlertUser?.Invoke($"Directory missing : {Consts.TelreriaSoftwarePath}");
            }
            return false;
        }

        // In upgrade mode the AES file is not expected yet, so only the directory is required.
        if (!NeedsUpgrade)
        {
            if (!File.Exists(Consts.AESPath))
            {
                if (ShowMessages)
                {
                    AlertUser?.Invoke($"File missing : {Consts.AESPath}.");
                }
                return false;
            }
        }

        return true;
    }

    public UserData LoadEncryptedData(string data, string password)
    {
        return LoadData(CryptoEngineAES256.Decrypt(data, password));
    }

    public UserData LoadData(string data)
    {
        // An empty UserData is passed as the fallback value for JSON.TryDeserialize.
        return JSON.TryDeserialize(data, new UserData());
    }

    public bool Load()
    {
        return Load(PP);
    }

    public bool Load(string test_pp)
    {
        if (!CheckTelreriaDirectory(ShowMessages: false))
        {
            return false;
        }

        try
        {
            // In upgrade mode the legacy store is read with PP; test_pp is used only for the AES
            // file.
            if (NeedsUpgrade)
            {
                UserData = KeysPPDES.ExportUserData(PP);
                // A real instance saves the upgraded profile as AES before archiving the Triple
                // DES files, and clears NeedsUpgrade only after both steps.
                if (!IsTemporary)
                {
                    if (!Save(false))
                    {
                        throw new KeyUpgradeException("Upgraded keys failed to save.");
                    }
                    KeysPPDES.ArchiveDESPPs();
                    NeedsUpgrade = false;
                }
            }
            else
            {
                UserData = LoadEncryptedData(File.ReadAllText(Consts.AESPath), test_pp);
            }
        }
        catch (KeyUpgradeException)
        {
            // An upgrade save failure propagates; any other exception, such as a wrong passphrase,
            // becomes false.
            throw;
        }
        catch (Exception)
        {
            return false;
        }

        // Entries with empty private keys are dropped and the rest ordered newest first, whichever
        // format was read.
        UserData.CleanKeys();
        UserData.SortKeys();
        
        return true;
    }
    
    public void CopyKeyStore(KeysAES keys)
    {
        UserData.CopyKeys(keys.UserData);
    }

    public string DecryptS(string enc_text, string Name = "Tech", string Id = "")
    {
        // Tries each key matching the name or the id in ring order, newest first, and returns the
        // first successful decryption. When nothing matches or every key fails, it throws
        // CryptException, so older keys can still read data encrypted before a key change.
        var keys = UserData.GetKeys(Name, Id);
        foreach (var key in keys)
        {
            try
            {
                return key.Key.DecryptS(enc_text, ThrowErrorIfUnreadable: true);
            }
            catch
            {
                // Doesn't matter. We'll throw at the end.
            }
        }

        throw new CryptException("Decryption Error: no key could decrypt this data.");
    }

    public TelreriaRSAKey GetKey(string Name = "Tech", string Id = "")
    {
        return UserData.GetKeys(Name, Id).FirstOrDefault();
    }

    public TelreriaRSAKey GetVaultKey(int id)
    {
        // Non-vault instances get null. Vault keys match name Vault{id} or Id {id}: id 3 matches
        // Name Vault3 or Id 3.
        if (!IsVault)
        {
            return null;
        }

        return UserData.GetKeys($"Vault{id}", $"{id}").FirstOrDefault();
    }
    
    public bool HasKey(string name, string id="")
    {
        return UserData.HasKey(name, id);
    }

    public bool HasExactKey(string privateKey, string Name, string Id = "")
    {
        return UserData.HasExactKey(privateKey, Name, Id);
    }

    public string TryDecryptSBase(string? enc_text, string Name, string Id, string defaultReturn)
    {
        // Blank input yields an empty string, not defaultReturn; any decryption failure, including
        // CryptException, yields defaultReturn.
        if (string.IsNullOrWhiteSpace(enc_text))
        {
            return "";
        }
        
        try
        {
            return DecryptS(enc_text, Name, Id);
        }
        catch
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
        // The first matching key, newest first, that encrypts without throwing is used;
        // CryptException is thrown when none can.
        var keys = UserData.GetKeys(Name, Id);
        foreach (var key in keys)
        {
            try
            {
                return key.Key.EncryptS(plainText);
            }
            catch
            {
                // Doesn't matter.
            }
        }

        throw new CryptException("Error Encrypting");
    }

    public static bool VerifyPPIsUsable(string newPP)
    {
        // A fresh instance, so only the passphrase itself is tested, not any loaded profile.
        var keys = new KeysAES() { PP = newPP };
        return keys.VerifyPPIsUsable(false);
    }

    public bool VerifyPPIsUsable(bool ShowMessages = false)
    {
        // Too short means fewer characters than Consts.PassphraseMinimumLength; a usable
        // passphrase must also survive the AES encrypt and decrypt round trip below.
        if (string.IsNullOrEmpty(PP) || PP.Length < Consts.PassphraseMinimumLength)
        {
            if (ShowMessages)
            {
                AlertUser?.Invoke("PassPhrase is empty or too short (min 8).");
            }
            return false;
        }

        try
        {
            var testString = "this is a test string";
            var encryptedString = CryptoEngineAES256.Encrypt(testString, PP);
            var decryptedString = CryptoEngineAES256.Decrypt(encryptedString, PP);

            if (testString != decryptedString)
            {
                if (ShowMessages)
                {
                    AlertUser?.Invoke("PassPhrase failure.");
                }
                return false;
            }
        }
        catch (Exception ex)
        {
            if (ShowMessages)
            {
                AlertUser?.Invoke("PassPhrase failure." + ex.Message);
            }
            return false;
        }

        return true;
    }

    public bool Verify(bool ShowMessages)
    {
        var currentKey = UserData.PrimaryKey;
        var testKey = new RSA() { 
            PrivateKey = currentKey?.Private ?? "", 
            PublicKey = currentKey?.Public ?? "" 
        };

        // A missing primary key or a blank half fails. Otherwise the pair is tested by a round
        // trip through the same RSA object, and a changed result fails.
        if (currentKey == null || testKey.PrivateKey == "" || testKey.PublicKey == "")
        {
            if (ShowMessages)
                AlertUser?.Invoke("Private/public key pair not loaded or they are blank.");

            return false;
        }
        else
        {
            // Do our right hand better know our left?
            var testString = "This is a key test";
            var encryptedTestString = testKey.EncryptS(testString);
            var decryptedTestString = testKey.DecryptS(encryptedTestString, ThrowErrorIfUnreadable:false);

            if (decryptedTestString != testString)
            {
                if (ShowMessages)
                    AlertUser?.Invoke("Private/public key pair do not match. Generating new keys should fix this.");
                return false;
            }
        }

        // Strips every non-hex character, then rewrites the guid in standard form:
        // "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}" becomes 32 hex digits, parses, and is stored as
        // "3f2504e0-4f89-11d3-9a0c-0305e82c3301". Verify therefore changes ClientGuid as a side
        // effect.
        ClientGuid = Regex.Replace(ClientGuid, "[^A-Fa-f0-9]", String.Empty);
        if (!Guid.TryParse(ClientGuid, out _))
        {
            if (ShowMessages)
                AlertUser?.Invoke("ClientGuid is not valid. Please put in a valid ClientGuid.");
            return false;
        }
        ClientGuid = new Guid(ClientGuid).ToString();

        if (TechName == "")
        {
            if (ShowMessages)
                AlertUser?.Invoke("TechName can not be blank. Please put in a valid TechName.");
            return false;
        }

        if (LastName == "")
        {
            if (ShowMessages)
                AlertUser?.Invoke("LastName can not be blank. Please put in a valid LastName.");
            return false;
        }

        if (FirstName == "")
        {
            if (ShowMessages)
                AlertUser?.Invoke("FirstName can not be blank. Please put in a valid FirstName.");
            return false;
        }

        // An empty PP skips the usability check.
        if (PP != "")
        {
            if (!VerifyPPIsUsable(ShowMessages))
            {
                return false;
            }
        }

        return true;
    }

    public bool RemoveTOTP()
    {
        // The cleared secret and removal code stay only in memory when Save fails Verify.
        if (!VerifyPPIsUsable(ShowMessages:true))
        {
            return false;
        }

        UserData.ClearTOTP();
        return Save(ShowMessages:true);
    }
    
    /// <summary>
    /// Save NewPP, TOTPSecret and RemovalCode
    /// </summary>
    /// <returns>True if successful, false otherwise.</returns>
    public bool SavePP(bool ShowMessages, string? totpsecret = null, string? RemovalCode = null)
    {
        // TOTP values change only when both arguments are non-null; a null keeps the stored secret
        // and removal code.
        if (!VerifyPPIsUsable(ShowMessages))
        {
            return false;
        }

        if (totpsecret != null && RemovalCode != null)
        {
            UserData.TOTPSecret = totpsecret ?? "";
            UserData.TOTPRemovalCode = RemovalCode ?? "";
        }
        
        // The result of Save is passed on, so a profile failing Verify reports false.
        return Save(ShowMessages);
    }

    public void ExportPlain(string path)
    {

    }

    public void Export(string path, string password)
    {
        // Unlike Save, no Verify runs before the file is written.
        var json = JSON.Serialize(UserData);
        File.WriteAllText(path, CryptoEngineAES256.Encrypt(json, password));
    }

    public string ExportJSONEncrypted(string password)
    {
        var json = JSON.Serialize(UserData);
        return CryptoEngineAES256.Encrypt(json, password);
    }

    public bool Import(string path, string password, bool replaceAllUserData = false)
    {
        // Tries the AES format first and falls back to the legacy Triple DES format; if both fail,
        // both error messages go to AlertUser.
        var data = File.ReadAllText(path);
        UserData? newUserData = null;

        try
        {
            try
            {
                newUserData = LoadEncryptedData(data, password);
            }
            catch (Exception AESEx)
            {
                newUserData = null;

                try
                {
                    newUserData = KeysPPDES.ImportThenExportUserData(password, data);
                }
                catch (Exception DESEx)
                {
                    AlertUser.Invoke($"Encryption: Importing AES keys failed, and importing as legacy 3DES keys failed AES Failure: '{AESEx.Message}'; 3DES Failure: '{DESEx.Message}'.");
                    return false;
                }
            }

            if (newUserData == null)
            {
                return false;
            }
            
            // Replacing takes the whole imported profile but drops its TOTP settings; otherwise
            // only its keys are merged into the current ring.
            if (replaceAllUserData)
            {
                UserData = newUserData;
                UserData.ClearTOTP();
            }
            else
            {
                UserData.CopyKeys(newUserData);
            }

            // A profile failing Verify is not saved and reports failure.
            if (!Save())
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            AlertUser.Invoke($"Encryption: Importing keys failed to save: {ex.Message}.");
            return false;
        }
        return true;
    }

    public string CachePP
    {
        get
        {
            // Read and decrypted with the Tech key once. A failed decryption caches an empty
            // string, which the getter does not retry because it is no longer null.
            if (File.Exists(Consts.PathForCacheKey) && cachePP == null)
            {
                cachePP = TryDecryptS(File.ReadAllText(Consts.PathForCacheKey), defaultReturn: "");
            }
            return cachePP ?? "";
        }
        set
        {
            cachePP = value;
        }
    }

    public string GetOrCreateCachePP()
    {
        // Retries the file, then creates a 32-character random passphrase and writes it encrypted
        // with the Tech key; EncryptS throws CryptException when no such key exists.
        if (string.IsNullOrEmpty(CachePP))
        {
            if (File.Exists(Consts.PathForCacheKey))
            {
                CachePP = TryDecryptS(File.ReadAllText(Consts.PathForCacheKey), defaultReturn: "");
            }
            
            if (string.IsNullOrEmpty(CachePP))
            {
                CachePP = PasswordGenerator.SuggestRandomPassword(32);
                File.WriteAllText(Consts.PathForCacheKey, EncryptS(CachePP));
            }
        }

        return CachePP;
    }

    /// <summary>
    /// AES-encrypts cached JSON with a key supplied by the caller, such as the one from
    /// GetOrCreateCachePP.
    /// </summary>
    public static string EncryptCacheJson(string key, string json)
    {
        return CryptoEngineAES256.Encrypt(json, key);
    }

    public static (bool success, string json) DecryptCacheJson(string key, string enc)
    {
        // The tuple reports whether decryption succeeded alongside the JSON.
        return CryptoEngineAES256.TryDecrypt(enc, key);
    }
}
