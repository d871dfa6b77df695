/*
 * Keeps a technician's passphrase-protected profile and RSA key ring on disk, each value in its
 * own file under Consts.TelreriaSoftwarePath, encrypted with CryptoEngineTripleDES keyed by PP.
 * Save and Load write and read the profile fields plus a JSON key ring, which AddKey, GetKeys,
 * EncryptS and DecryptS use newest-first. The CompanyName file doubles as the passphrase check:
 * its decrypted text is PP alone, or PP followed by an optional {removal code} and a TOTP secret,
 * which VerifyPP checks against the entered code. Import, Import_old and the ExportUserData
 * methods turn older exports or files into UserData, and ArchiveDESPPs moves the .pp files aside.
 */
using System;
using System.Security.Cryptography;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using OtpNet;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telreria.TechClient
{
    public class KeysPPDES
    {
        /// <summary>
        /// Passphrase used as the key for every value SaveValue writes and LoadValue reads;
        /// VerifyPP compares it with the decrypted CompanyName file.
        /// </summary>
        public string PP { get; set; } = "";
        /// <summary>
        /// Code typed by the user; VerifyPP checks it either against the removal code, ignoring
        /// case, or as a time-based one-time code.
        /// </summary>
        public string TOTP = "";
        /// <summary>
        /// Set by VerifyPP when the removal code was accepted instead of a TOTP code;
        /// ExportUserData then leaves the TOTP secret out of its result.
        /// </summary>
        public bool TOTPReset = false;
        public string ClientGuid = "";
        public string TechName = "";
        public string FirstName = "";
        public string LastName = "";
        public string Email = "";
        public string Phone = "";
        public KeysPPDES()
        {
        }

        /// <summary>
        /// Each read decrypts the CompanyName file again through GetTOTPSecret; empty when the
        /// stored text has no suffix after PP.
        /// </summary>
        public string TOTPSecret
        {
            get
            {
                string RemovalCode;
                return GetTOTPSecret(out RemovalCode);
            }
        }
        /// <summary>
        /// Same file read as TOTPSecret, keeping only the text between the braces, or empty when
        /// there are none.
        /// </summary>
        public string TOTPRemovalCode
        {
            get
            {
                string RemovalCode;
                GetTOTPSecret(out RemovalCode);
                return RemovalCode;
            }
        }
        /// <summary>
        /// Taken from the first key-ring entry whose name is "Tech" or whose Id is empty; GetKey
        /// uses First, so with no match this throws InvalidOperationException.
        /// </summary>
        public string PrivateKey
        {
            get
            {
                return this.GetKey("Tech", "").PrivateKey;
            }
        }
        public string PublicKey
        {
            get
            {
                return this.GetKey("Tech", "").PublicKey;
            }
        }

        /// <summary>
        /// Null until LoadKeyFile, Import or CopyKeyStore fills it. After LoadKeyFile and Import it
        /// is ordered newest AcquiredDateTime first, and AddKey keeps that order by inserting at
        /// index 0.
        /// </summary>
        public List<TelreriaRSAKey>? KeyStore;
        /// <summary>
        /// Loads the ring on first use and ignores a key whose PrivateKey is empty. An entry with
        /// the same name, Id and private key is not added again, so adding one key twice stores it
        /// once. New keys go to the front, so GetKey returns them ahead of older ones.
        /// </summary>
        public void AddKey(RSA key, string Name, string Id, bool SaveToDisk = true)
        {
            if (this.KeyStore == null) { LoadKeyFile(); };
            if (key.PrivateKey == "") { return; }
            if (this.KeyStore == null) { return; };
            foreach (TelreriaRSAKey ck in this.KeyStore)
            {
                if (ck.Name == Name && ck.Id == Id && ck.Key.PrivateKey == key.PrivateKey) { return; }
            }
            this.KeyStore.Insert(0, new TelreriaRSAKey(key, Name, Id, DateTime.Now));
            // With SaveToDisk false the new entry stays in memory until Save or another AddKey
            // writes the ring.
            if (SaveToDisk) { SaveKeyFile(); };
        }

        /// <summary>
        /// Tries each matching key in newest-first order and returns the first result that does not
        /// throw, so text encrypted under an older key still decrypts after a newer one is added.
        /// If every key fails, or none match, a generic Exception is thrown.
        /// </summary>
        public string DecryptS(string enc_text, string Name = "Tech", string Id = "")
        {
            foreach (RSA k in this.GetKeys(Name, Id))
            {
                try
                {
                    return k.DecryptS(enc_text, true);
                }
                catch (Exception x) { }
            }
            throw (new Exception("Error Decrypting"));
        }

        /// <summary>
        /// Uses the first matching key that encrypts without throwing, normally the newest; a
        /// failure moves on to the next key, and a generic Exception is thrown when none succeed.
        /// </summary>
        public string EncryptS(string plainText, string Name = "Tech", string Id = "")
        {
            foreach (RSA k in GetKeys(Name, Id))
            {
                try
                {
                    return k.EncryptS(plainText);
                }
                catch (Exception x) { }
            }
            throw (new Exception("Error Encrypting"));
        }

        /// <summary>
        /// A key matches when its Name equals Name or its Id equals Id, so the default Id of ""
        /// also selects every entry stored with an empty Id. The result keeps KeyStore's order and
        /// is empty when nothing matches.
        /// </summary>
        public List<RSA> GetKeys(string Name, string Id)
        {
            if (this.KeyStore == null) { LoadKeyFile(); };
            List<RSA> ret = new List<RSA>(this.KeyStore?.Count ?? 0);
            foreach (TelreriaRSAKey ck in this.KeyStore ?? new List<TelreriaRSAKey>())
            {
                if (ck.Name == Name || ck.Id == Id)
                {
                    ret.Add(ck.Key);
                }
            }
            return ret;
        }
        /// <summary>
        /// First throws InvalidOperationException on an empty list, so callers get an exception
        /// rather than null when no key matches.
        /// </summary>
        public RSA GetKey(string Name, string Id)
        {
            return this.GetKeys(Name, Id).First();
        }

        /// <summary>
        /// Writes the whole ring as JSON to the KeyRing file, encrypted with the current PP.
        /// </summary>
        private void SaveKeyFile()
        {
            this.SaveValue(JSON.Serialize(this.KeyStore), "KeyRing");
        }
        /// <summary>
        /// Replaces KeyStore from disk; LoadValue gives an empty string for a missing file, and a
        /// null result becomes an empty list. Entries with an empty Private value are dropped and
        /// the rest sorted by AcquiredDateTime descending, so index 0 is the newest.
        /// </summary>
        public void LoadKeyFile()
        {
            this.KeyStore = JSON.Deserialize<List<TelreriaRSAKey>>(LoadValue("KeyRing"));
            if (this.KeyStore == null) { this.KeyStore = new List<TelreriaRSAKey>(); }
            this.KeyStore.RemoveAll((x) => x.Private == ""); //get rid of legacy entries.
            this.KeyStore.Sort((x, y) => -x.AcquiredDateTime.CompareTo(y.AcquiredDateTime));
        }

        /// <summary>
        /// Appends the other ring's entries as they are, without removing duplicates or sorting
        /// again.
        /// </summary>
        public void CopyKeyStore(KeysPPDES keys)
        {
            if (KeyStore == null)
            {
                this.KeyStore = new List<TelreriaRSAKey>();
            }
            if (keys != null && keys.KeyStore != null)
            {
                this.KeyStore.AddRange(keys.KeyStore);
            }
        }

        #region temporary properties and valitators
        /// <summary>
        /// Checks a passphrase on a throwaway instance, so the caller's fields are not changed.
        /// </summary>
        public static bool TempAuthPassOnly(string tmpPP)
        {
            KeysPPDES temp_k = new KeysPPDES();
            temp_k.PP = tmpPP;
            return temp_k.VerifyPPOnly();

        }
        /// <summary>
        /// Accepts PP when the decrypted CompanyName text equals it or begins with it, so a TOTP
        /// suffix is ignored here. Any exception while loading gives false.
        /// </summary>
        public bool VerifyPPOnly()
        {
            try
            {
                string k_cn = this.LoadValue("CompanyName", false);
                if (k_cn == this.PP || k_cn.StartsWith(this.PP))
                {
                    return true;
                }
            }
            catch (Exception x)
            {
            }
            return false;
        }
        /// <summary>
        /// Like TempAuthPassOnly, but also requires the TOTP or removal code when the stored
        /// passphrase carries one.
        /// </summary>
        public static bool TempAuth(string tmpPP, string tmpTOTP)
        {
            KeysPPDES temp_k = new KeysPPDES();
            temp_k.PP = tmpPP;
            temp_k.TOTP = tmpTOTP;
            return temp_k.VerifyPP();

        }
        /// <summary>
        /// An exact match of the decrypted CompanyName with PP passes with no second factor. When
        /// the text only begins with PP, the suffix holds TOTP data: a non-empty removal code equal
        /// to TOTP, ignoring case, passes and sets TOTPReset; otherwise TOTP must verify against
        /// the secret. Anything else, or any exception, returns false.
        /// </summary>
        public bool VerifyPP()
        {
            bool Authed = false;
            try
            {
                string k_cn = this.LoadValue("CompanyName", false);
                if (k_cn == this.PP)
                {
                    Authed = true;
                }
                else if (k_cn.StartsWith(this.PP))
                {
                    string RemovalCode;
                    string totpSecret = this.GetTOTPSecret(out RemovalCode);
                    if (RemovalCode != "" && this.TOTP.ToLower() == RemovalCode.ToLower())
                    {
                        this.TOTPReset = true;
                        Authed = true;

                    }
                    else
                    {
                        // The secret is read as base32 text; codes use 30-second steps and SHA-1.
                        var totp = new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes(totpSecret), 30, OtpNet.OtpHashMode.Sha1);
                        long outTimeStepMatched;
                        var window = new VerificationWindow(Consts.TOTP_Limit, Consts.TOTP_Limit); // configures verification to accept codes from two TOTP_Limit time-steps in past and future
                        // The matched time step is not used afterwards; only the boolean result
                        // decides.
                        Authed = totp.VerifyTotp(this.TOTP, out outTimeStepMatched, window);
                    }
                }
            }
            catch (Exception x)
            {
                Authed = false;
            }
            return Authed;
        }
        /// <summary>
        /// True when the CompanyName file, decrypted with test_pp, carries a suffix after the
        /// passphrase.
        /// </summary>
        public static bool PPHasTOTP(string test_pp) { return (GetTOTPSecret(out _, test_pp) != ""); }
        public bool TOTPRequired
        {
            get
            {
                string RemovalCode;
                if (this.GetTOTPSecret(out RemovalCode) != "") { return true; }
                return false;
            }
        }
        public string GetTOTPSecret(out string RemovalCode)
        {
            return GetTOTPSecret(out RemovalCode, this.PP);
        }

        /// <summary>
        /// Splits the decrypted CompanyName text laid out as SavePP writes it: passphrase, optional
        /// {removal code}, then secret. Example with test_pp "abc": stored "abc{R1}QWER" gives
        /// RemovalCode "R1" and secret "QWER"; stored "abcQWER" gives secret "QWER" and no removal
        /// code; stored "abc" alone gives both empty.
        /// </summary>
        public static string GetTOTPSecret(out string RemovalCode, string test_pp)
        {
            string TOTPSecret = "";
            RemovalCode = "";
            string k_cn = LoadValue("CompanyName", test_pp, false);
            if (k_cn != test_pp && k_cn.StartsWith(test_pp))
            {
                TOTPSecret = k_cn.Substring(test_pp.Length);
                if (TOTPSecret.StartsWith("{"))
                {
                    int index = TOTPSecret.IndexOf("}");
                    // With an opening brace but no closing one, the whole suffix, brace included,
                    // is returned as the secret and RemovalCode stays empty.
                    if (index < 0) { return TOTPSecret; };
                    // Takes the text between the braces; "{}" yields an empty removal code, which
                    // VerifyPP does not accept.
                    RemovalCode = TOTPSecret.Substring(1, index - 1);
                    TOTPSecret = TOTPSecret.Substring(index + 1);
                }
            }
            return TOTPSecret;
        }


        #endregion

        #region Save, Load, Verify keys

        /// <summary>
        /// True if either the single PrivateKey file or the KeyRing file exists; the other
        /// per-field files are not checked.
        /// </summary>
        public static bool KeysExist()
        {
            string ppath = Path.Combine(Consts.TelreriaSoftwarePath, Consts.TIDCPathPrepension + ".PrivateKey.pp");
            string kpath = Path.Combine(Consts.TelreriaSoftwarePath, Consts.TIDCPathPrepension + ".KeyRing.pp");
            return (File.Exists(ppath) || File.Exists(kpath));
        }

        /// <summary>
        /// The passphrase must first pass an encrypt-decrypt round trip. The CompanyName file then
        /// holds PP, then {RemovalCode} only when one is given, then the TOTP secret, all encrypted
        /// with PP itself; an empty totpsecret leaves a passphrase-only login.
        /// </summary>
        public bool SavePP(bool ShowMessages, string totpsecret, string RemovalCode = "")
        {
            if (!this.VerifyPPIsUsable(ShowMessages))
            {
                return false;
            }
            this.SaveValue(this.PP + (RemovalCode != null && RemovalCode != "" ? ("{" + RemovalCode + "}") : "") + totpsecret, "CompanyName");
            return true;
        }
        /// <summary>
        /// Writes nothing unless Verify passes, which also rewrites ClientGuid into its normal form
        /// before it is stored.
        /// </summary>
        public bool Save(bool ShowMessages)
        {
            if (!this.Verify(ShowMessages))
            {
                return false;
            }
            // The separate key files are renamed to .old; the keys remain available through the
            // key ring saved at the end.
            this.DeleteSaveValue("PublicKey");
            this.DeleteSaveValue("PrivateKey");
            this.SaveValue(this.ClientGuid, "ClientGuid");
            this.SaveValue(this.TechName, "TechName");
            this.SaveValue(this.FirstName, "FirstName");
            this.SaveValue(this.LastName, "LastName");
            this.SaveValue(this.Email, "Email");
            this.SaveValue(this.Phone, "Phone");
            this.SaveKeyFile();
            return true;
        }

        public string LoadValue(string Name, bool ShowMessages = false)
        {
            return KeysPPDES.LoadValue(Name, this.PP, ShowMessages);
        }
        /// <summary>
        /// Returns an empty string rather than throwing when the directory or file is missing;
        /// ShowMessages only decides whether the user is alerted. The file name is
        /// Consts.TIDCPathPrepension, a dot, Name and ".pp", and its text is decrypted with
        /// test_pp.
        /// </summary>
        public static string LoadValue(string Name, string test_pp, bool ShowMessages = false)
        {
            string path = Path.Combine(Consts.TelreriaSoftwarePath, Consts.TIDCPathPrepension + "." + Name + ".pp");
            if (Directory.Exists(Consts.TelreriaSoftwarePath) != true)
            {
                if (ShowMessages)
                {
                    KeysAES.AlertUser("Directory missing : " + Consts.TelreriaSoftwarePath);
                }
                return "";
            }
            if (File.Exists(path) != true)
            {
                if (ShowMessages)
                {
                    KeysAES.AlertUser(Name + " file missing : " + path);
                }
                return "";
            }
            string fileOutput = File.ReadAllText(path);
            return CryptoEngineTripleDES.Decrypt(fileOutput, test_pp);
        }

        /// <summary>
        /// Renames rather than deletes: the file becomes its name plus ".old", replacing any
        /// earlier .old copy, and nothing happens when the file is absent.
        /// </summary>
        public void DeleteSaveValue(string Name)
        {
            string path = Path.Combine(Consts.TelreriaSoftwarePath, Consts.TIDCPathPrepension + "." + Name + ".pp");
            if (Directory.Exists(Consts.TelreriaSoftwarePath) != true)
            {
                Directory.CreateDirectory(Consts.TelreriaSoftwarePath);
            }
            if (File.Exists(path))
            {
                string path_old = path + ".old";
                if (File.Exists(path_old)) { File.Delete(path_old); }
                File.Move(path, path_old);
            }
        }
        /// <summary>
        /// Overwrites the whole file with Value encrypted under the current PP, creating the
        /// directory first if it is missing.
        /// </summary>
        public void SaveValue(string Value, string Name)
        {
            string path = Path.Combine(Consts.TelreriaSoftwarePath, Consts.TIDCPathPrepension + "." + Name + ".pp");
            if (Directory.Exists(Consts.TelreriaSoftwarePath) != true)
            {
                Directory.CreateDirectory(Consts.TelreriaSoftwarePath);
            }
            StreamWriter sw = new StreamWriter(path, false);
            sw.Write(CryptoEngineTripleDES.Encrypt(Value, this.PP));
            sw.Flush();
            sw.Close();
        }

        /// <summary>
        /// Checks that the first "Tech" key pair is present and that text encrypted with it
        /// decrypts back, then that the profile fields are filled in. Email and Phone are not
        /// checked.
        /// </summary>
        public bool Verify(bool ShowMessages)
        {
            // Reading PrivateKey and PublicKey throws when the ring has no matching key, so Verify
            // then throws instead of returning false.
            RSA rsa = new RSA();
            rsa.PrivateKey = this.PrivateKey;
            rsa.PublicKey = this.PublicKey;
            if (rsa.PrivateKey == "" || rsa.PublicKey == "")
            {
                if (ShowMessages)
                {
                    KeysAES.AlertUser("Private/public key pair not loaded or they are blank.");
                }
                return (false);
            }
            string orignal = "This is a key test";
            string encrypt = rsa.EncryptS(orignal);
            string plain = rsa.DecryptS(encrypt, false);
            if (plain != orignal)
            {
                if (ShowMessages)
                {
                    KeysAES.AlertUser("Private/public key pair do not match. Generating new keys should fix this.");
                }
                return (false);
            }
            // Strips every non-hex character, so braced or hyphenated input becomes bare hex
            // digits; Guid.TryParse then accepts exactly 32 of them.
            this.ClientGuid = Regex.Replace(ClientGuid, "[^A-Fa-f0-9]", String.Empty);
            Guid guid;
            if (!Guid.TryParse(this.ClientGuid, out guid))
            {
                if (ShowMessages)
                {
                    KeysAES.AlertUser("ClientGuid is not valid. Please put in a valid ClientGuid.");
                }
                return (false);
            }
            // Stores it back in the hyphenated 8-4-4-4-12 form, which Save then writes.
            this.ClientGuid = new Guid(this.ClientGuid).ToString();

            if (this.TechName == "")
            {
                if (ShowMessages)
                {
                    KeysAES.AlertUser("TechName can not be blank. Please put in a valid TechName.");
                }
                return (false);
            }
            if (this.LastName == "")
            {
                if (ShowMessages)
                {
                    KeysAES.AlertUser("LastName can not be blank. Please put in a valid LastName.");
                }
                return (false);
            }
            if (this.FirstName == "")
            {
                if (ShowMessages)
                {
                    KeysAES.AlertUser("FirstName can not be blank. Please put in a valid FirstName.");
                }
                return (false);
            }
            // An empty PP skips the round-trip check.
            if (this.PP != "")
            {
                if (!this.VerifyPPIsUsable(ShowMessages))
                {
                    return false;
                }
            }

            return (true);
        }

        /// <summary>
        /// Encrypts and decrypts a fixed string with PP; a mismatch and an exception both count as
        /// unusable.
        /// </summary>
        public bool VerifyPPIsUsable(bool ShowMessages)
        {
            try
            {
                string test_s = "this is a test string";
                string test_enc = CryptoEngineTripleDES.Encrypt(test_s, this.PP);
                string test_s2 = CryptoEngineTripleDES.Decrypt(test_enc, this.PP);
                if (test_s != test_s2)
                {
                    if (ShowMessages)
                    {
                        KeysAES.AlertUser("PassPhrase failure.");
                    }
                    return false;
                }
            }
            catch (System.Exception e)
            {
                if (ShowMessages)
                {
                    KeysAES.AlertUser("PassPhrase failure." + e.Message);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// The key ring is loaded first so that keys from the separate PrivateKey and PublicKey
        /// files can be merged into it under "Tech" and saved. If those files are missing, the
        /// empty private key makes AddKey do nothing, and any error in that step is ignored. With
        /// doVerify false the method returns true without checking the loaded data.
        /// </summary>
        public bool Load(bool ShowMessages = false, bool doVerify = true)
        {
            this.LoadKeyFile();

            try
            {
                string mPrivateKey = this.LoadValue("PrivateKey", ShowMessages);
                string mPublicKey = this.LoadValue("PublicKey", ShowMessages);
                this.AddKey(new RSA() { PrivateKey = mPrivateKey, PublicKey = mPublicKey }, "Tech", "", true);
            }
            catch (Exception x)
            {
                //do nothing
            }
            this.ClientGuid = this.LoadValue("ClientGuid", ShowMessages);
            this.TechName = this.LoadValue("TechName", ShowMessages);
            this.FirstName = this.LoadValue("FirstName", ShowMessages);
            this.LastName = this.LoadValue("LastName", ShowMessages);
            this.Email = this.LoadValue("Email", ShowMessages);
            this.Phone = this.LoadValue("Phone", ShowMessages);
            if (!doVerify) { return true; } else { return (this.Verify(ShowMessages)); }

        }
        #endregion


        /// <summary>
        /// Decrypts an export with password; if that throws, the failure is logged and enc_s is
        /// read as plain text. The text is alternating name and value lines.
        /// </summary>
        public bool Import(string enc_s, string password)
        {
            string dec = String.Empty;
            try { dec = CryptoEngineTripleDES.Decrypt(enc_s, password); }
            catch (Exception x) { RESTClient.LoggingFunction?.Invoke("3DES Decrypt failed: " + x.Message, BasicLogger.LogLevels.Unspecified); dec = enc_s; }
            string[] pairs = dec.Split(new string[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
            string prv_key = "";
            string pub_key = "";
            string name = String.Empty;
            string field = String.Empty;
            // Each pass takes a name and the line after it, so an odd final line is ignored:
            // ["TechName","Ann","Email"] sets TechName and stops. An unknown name still takes its
            // value line.
            for (int i = 0; i < pairs.Length - 1; i++)
            {
                name = pairs[i];
                field = pairs[++i];
                switch (name)
                {
                    case "ClientGuid":
                        this.ClientGuid = field;
                        break;
                    case "TechName":
                        this.TechName = field;
                        break;
                    case "FirstName":
                        this.FirstName = field;
                        break;
                    case "LastName":
                        this.LastName = field;
                        break;
                    case "Phone":
                        this.Phone = field;
                        break;
                    case "Email":
                        this.Email = field;
                        break;
                    case "PrivateKey":
                        prv_key = field;
                        break;
                    case "PublicKey":
                        pub_key = field;
                        break;
                    // A KeyStore line replaces the whole ring rather than merging, with the same
                    // cleanup and newest-first sort as LoadKeyFile.
                    case "KeyStore":
                        this.KeyStore = JSON.Deserialize<List<TelreriaRSAKey>>(field);
                        if (this.KeyStore == null) { this.KeyStore = new List<TelreriaRSAKey>(); }
                        this.KeyStore.RemoveAll((x) => x.Private == ""); //get rid of legacy entries.
                        this.KeyStore.Sort((x, y) => -x.AcquiredDateTime.CompareTo(y.AcquiredDateTime));
                        break;
                }
            }
            // The private key is added last, so it goes in front of any imported KeyStore entries;
            // AddKey also saves the ring under this instance's PP.
            if (prv_key != null && prv_key != String.Empty)
            {
                this.AddKey(new RSA { PrivateKey = prv_key, PublicKey = pub_key }, "Tech", "");
                return true;
            }
            else
            {
                // An export without a PrivateKey line is rejected, even if other fields were read.
                throw new LegacyCodeException("Failed to import private key from 3DES or unencrypted export file.");
            }
        }

        ///******************LEGACY KEYS BELOW**************************
        ///**
        ///*  DO NOT CALL THE FOLLOWING IN NORMAL CIRCUMSTANCES 
        ////*
        ///*/
        public bool Import_old(string path)
        {
            // Reads an unencrypted file line by line: a recognised name takes the next line as its
            // value, and any other line is skipped by itself, unlike Import, which always takes
            // lines in pairs. Returns true when any recognised name was found, even without a
            // private key, since AddKey then ignores the empty key.
            StreamReader? sr = null;
            try
            {
                string prv_key = "";
                string pub_key = "";

                bool HasKeys = false;
                sr = new System.IO.StreamReader(path);
                if (sr != null)
                {
                    while (!sr.EndOfStream)
                    {
                        string? name = sr.ReadLine();
                        if (name == "ClientGuid")
                        {
                            this.ClientGuid = sr.ReadLine();
                            HasKeys = true;
                        }
                        else if (name == "TechName")
                        {
                            this.TechName = sr.ReadLine();
                            HasKeys = true;
                        }
                        else if (name == "FirstName")
                        {
                            this.FirstName = sr.ReadLine();
                            HasKeys = true;
                        }
                        else if (name == "LastName")
                        {
                            this.LastName = sr.ReadLine();
                            HasKeys = true;
                        }
                        else if (name == "PrivateKey")
                        {
                            prv_key = sr.ReadLine();
                            HasKeys = true;
                        }
                        else if (name == "PublicKey")
                        {
                            pub_key = sr.ReadLine();
                            HasKeys = true;
                        }
                        else if (name == "KeyStore")
                        {
                            string? kstring = sr.ReadLine();
                            if (kstring != null)
                            {
                                this.KeyStore = JSON.Deserialize<List<TelreriaRSAKey>>(kstring);
                            }
                            if (this.KeyStore == null) { this.KeyStore = new List<TelreriaRSAKey>(); }
                            this.KeyStore.RemoveAll((x) => x.Private == ""); //get rid of legacy entries.
                            this.KeyStore.Sort((x, y) => -x.AcquiredDateTime.CompareTo(y.AcquiredDateTime));
                            HasKeys = true;
                        }

                    }
                }
                else
                {
                    return false;
                }
                if (HasKeys == true)
                {
                    this.AddKey(new RSA { PrivateKey = prv_key, PublicKey = pub_key }, "Tech", "");
                    return (true);
                }
            }
            finally { if (sr != null) { sr.Close(); } }
            return (false);
        }
        /// <summary>
        /// Its presence shows that a passphrase record written by SavePP exists on disk.
        /// </summary>
        public static bool CheckForTripleDESVersion()
        {
            string companyNameFilePath = Path.Combine(Consts.TelreriaSoftwarePath, Consts.TIDCPathPrepension + "." + "CompanyName" + ".pp");
            return File.Exists(companyNameFilePath);
        }
        public static bool LegacyKeysExist()
        {
            return (File.Exists(Consts.LegacyPrivatePath) || File.Exists(Consts.LegacyKeyRingPath));
        }

        /// <summary>
        /// pp serves both as this instance's PP and as the import password, so the save inside
        /// Import writes the key ring under pp. Import throws when the data has no private key.
        /// </summary>
        public static UserData ImportThenExportUserData(string pp, string data_enc)
        {
            KeysPPDES legacyKeys = new KeysPPDES { PP = pp };
            legacyKeys.Import(data_enc, pp);
            return KeysPPDES.ExportUserData(legacyKeys);
        }
        /// <summary>
        /// Copies the profile fields and key ring into UserData. The TOTP secret and removal code
        /// are included only when the CompanyName file carries them and no removal-code login set
        /// TOTPReset on this instance; GetTOTPSecret reads the file again with oldKeys.PP.
        /// </summary>
        public static UserData ExportUserData(KeysPPDES oldKeys)
        {
            var output = new UserData(oldKeys.KeyStore) { ClientGuid = oldKeys.ClientGuid, TechName = oldKeys.TechName, FirstName = oldKeys.FirstName, LastName = oldKeys.LastName, Email = oldKeys.Email, Phone = oldKeys.Phone };
            if (oldKeys.TOTPRequired && !oldKeys.TOTPReset)
            {
                string Removal;
                output.TOTPSecret = oldKeys.GetTOTPSecret(out Removal) ?? "";
                output.TOTPRemovalCode = Removal ?? "";
            }
            return output;
        }
        /// <summary>
        /// Loads without verification, so profiles that would fail Verify are still exported.
        /// </summary>
        public static UserData ExportUserData(string pp)
        {
            KeysPPDES legacyKeys = new KeysPPDES { PP = pp };
            legacyKeys.Load(false, false);
            return ExportUserData(legacyKeys);
        }
        /// <summary>
        /// Moves every .pp file from the software folder into the archive folder, creating that
        /// folder first if needed; File.Move throws if a file of the same name is already in the
        /// archive, leaving the remaining files where they were.
        /// </summary>
        public static void ArchiveDESPPs()
        {
            if (!Directory.Exists(Consts.ArchivePPRingPath))
            {
                Directory.CreateDirectory(Consts.ArchivePPRingPath);
            }
            foreach (string file in Directory.GetFiles(Consts.TelreriaSoftwarePath, "*.pp"))
            {
                File.Move(file, Path.Combine(Consts.ArchivePPRingPath, Path.GetFileName(file)));
            }
        }
    }
}
