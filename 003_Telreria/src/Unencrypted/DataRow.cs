using System.Text.RegularExpressions;

namespace Telreria.Unencrypted
{
    public abstract class DataRow : IdRow
    {
        public bool IsHidden { get; set; }
        public bool IsFirstOfUnselectedResults { get; set; }
        public int RowPriority { get; set; }
        public bool IsOld { get; set; }
    }

    public abstract class UnencryptedAccount : DataRow
    {
        private string? _UserName;
        private OTPAuth? otpAuth;
        private List<string>? searchHash;
        private List<string>? searchHashGuids;

        public string EncryptS(string plainText, string Name = "Tech", string Id = "")
        {
            // Uses the shared MainKeys, so every account encrypts with the app-wide key.
            return MainKeys.EncryptS(plainText, Name: Name, Id: Id);
        }
        public string TryDecryptS(string enc_text, string Name = "Tech", string Id = "", string defaultReturn = "Error Decrypting")
        {
            return MainKeys.TryDecryptS(enc_text, Name: Name, Id: Id, defaultReturn: defaultReturn);
        }
        /// <summary>
        /// The host client rows post usage through; set by the program when it creates its host client.
        /// </summary>
        public static Telreria.TechClient.CentralHost CentralHost { get; set; }
        /// <summary>
        /// When a Tech account was updated or this local copy last updated from the api. UTC
        /// </summary>
        public DateTime LastChanged { get; set; }
        /// <summary>
        /// Set on every row before a refresh; rows the refresh does not update stay set and are removed.
        /// </summary>
        public bool IsDirty { get; set; }

        protected virtual string TryDecrypt(string value)
        {
            // Decrypts with an empty Name, unlike EncryptS, whose Name defaults to "Tech".
            return MainKeys.TryDecryptS(value, "");
        }

        protected virtual string TryEncrypt(string value)
        {
            return EncryptS(value);
        }
        /// <summary>
        /// Action delegate intended to alert the user to some condition, like an error Attempting to open a URL in a default browser.
        /// </summary>
        public static Action<string> AlertUser = (msg) => { };
        /// <summary>
        /// The keys every row decrypts and encrypts with; set by the program when it creates its
        /// keys, and again whenever it replaces them.
        /// </summary>
        public static TechClient.KeysAES MainKeys;
        public static TechClient.KeysAES VaultKeys;
        public string EncryptedUserName { get; set; } = "";
        public string EncryptedPassword { get; set; } = "";
        public string EncryptedSecondFactor { get; set; } = "";
        public string EncryptedNote { get; set; } = "";

        public string UserName
        {
            get
            {
                // The decrypted username is cached, and the setter clears the cache. Assigning
                // EncryptedUserName directly leaves the old cached value in place.
                if (_UserName == null)
                {
                    _UserName = TryDecrypt(EncryptedUserName);
                }
                return _UserName ?? "";
            }
            set
            {
                EncryptedUserName = TryEncrypt(value);
                // The cache is cleared instead of set, so the next read shows what actually
                // decrypts.
                _UserName = null;
            }
        }
        /// <summary>
        /// Stores a user name already decrypted elsewhere, without encrypting it again.
        /// </summary>
        public void OverrideSetUserName(string userName)
        {
            _UserName = userName;
        }
        public string Password
        {
            get
            {
                // Password, second factor and note are decrypted on every read and never cached.
                return TryDecrypt(EncryptedPassword);
            }
            set
            {
                EncryptedPassword = TryEncrypt(value);
            }
        }

        public string SecondFactor
        {
            get
            {
                return TryDecrypt(EncryptedSecondFactor);
            }
            set
            {
                EncryptedSecondFactor = TryEncrypt(value);
                // Clearing otpAuth makes OTPAuth parse the new secret on its next read.
                otpAuth = null;
            }
        }
        public string Note
        {
            get
            {
                return TryDecrypt(EncryptedNote);
            }
            set
            {
                EncryptedNote = TryEncrypt(value);
            }
        }

        public static bool IsURIValid(string uri)
        {
            try
            {
                // Requires a host with at least one dot and a top-level part of 2 or more
                // characters. The scheme and port are optional. "localhost" fails and
                // "example.com" passes.
                if (new Regex(@"^([A-Za-z0-9-]{3,}:(\/\/)?)?([A-Za-z0-9-]+\.)+([A-Za-z0-9]{2,})(:[0-9]{1,5})?(\/\S*)?$").IsMatch(uri))
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        public OTPAuth? OTPAuth
        {
            get
            {
                if (otpAuth == null && !string.IsNullOrEmpty(EncryptedSecondFactor))
                {
                    var twofac = TryDecrypt(EncryptedSecondFactor);
                    // A failed decrypt returns the fixed "Error Decrypting" text, which must not
                    // be parsed as a secret.
                    if (twofac != null && twofac != "Error Decrypting")
                    {
                        // A secret that cannot be parsed leaves otpAuth null, so the decrypt and
                        // parse are tried again on every later read.
                        var otpauth = Telreria.OTPAuth.TryCreateAuth(twofac!);
                        if (otpauth != null)
                        {
                            otpAuth = otpauth;
                        }
                    }
                }
                return otpAuth;
            }
        }

        public string OTPCode
        {
            get
            {
                // Returns "" when there is no valid one-time secret.
                return OTPAuth?.ComputeCode() ?? "";
            }
        }


        public int OTPRemainingSeconds
        {
            get
            {
                return OTPAuth?.RemainingSeconds ?? 0;
            }
        }

        /// <summary>
        /// A locally generated set of words based on this credential.
        /// </summary>
        public List<string> SearchHash
        {
            get
            {
                if (searchHash == null)
                {
                    UpdateSearchHash();
                }
                // Guards against an override of UpdateSearchHash that leaves searchHash null, so
                // the getter never returns null.
                if (searchHash == null)
                {
                    searchHash = new List<string>();
                }
                return searchHash;
            }
            set
            {
                searchHash = value;
            }
        }
        /// <summary>
        /// A locally generated set of GUIDs based on this credential.
        /// </summary>
        public List<string> SearchHashGuids
        {
            get
            {
                if (searchHashGuids == null)
                {
                    UpdateSearchHashGuids();
                }

                if (searchHashGuids == null)
                {
                    searchHashGuids = new List<string>();
                }
                return searchHashGuids;
            }
            set
            {
                searchHashGuids = value;
            }
        }

        public static int GuidLength = Guid.Empty.ToString().Length;

        /// <summary>
        /// A search by checking if the any of the search hash match the search text.
        /// </summary>
        /// <param name="searchText"></param>
        /// <param name="includeUserName">include the username in the text find</param>
        /// <returns>true if this credential represents the search</returns>
        public bool SearchHashMatchesText(List<string> searchText, bool includeUserName = false)
        {
            if (searchText.Count == 0)
            {
                // An empty term list matches every account.
                return true;
            }
            return searchText.Any(sp => (includeUserName && UserName.Contains(sp, StringComparison.CurrentCultureIgnoreCase)) ||
                                        SearchHash.Any(hp => hp.Contains(sp, StringComparison.CurrentCultureIgnoreCase)));
        }
        /// <summary>
        /// If the search text matches the hashes from the credential.
        /// Will return TRUE even with no matches if the search text is empty.
        /// </summary>
        /// <param name="searchText">the text to search for</param>
        /// <param name="includeUserName">if the user name should be included in the search</param>
        /// <returns>True if this credential matches the search.</returns>
        public bool SearchHashMatchesText(string searchText, bool includeUserName = false)
        {
            if (string.IsNullOrWhiteSpace(searchText))
            {
                return true;
            }

            // Full GUID text is matched exactly against SearchHashGuids. If there is no match it
            // falls through to the word search.
            if (searchText.Length == GuidLength && Guid.TryParse(searchText, out _) && SearchHashGuids.Any(x => x == searchText))
            {
                return true;
            }
            // Text is lowercased and split on single spaces. Repeated spaces produce empty terms,
            // and every string contains the empty string, so such a search matches any account.
            return SearchHashMatchesText(searchText.ToLower().Trim().Split(' ').ToList(), includeUserName);
        }
        /// <summary>
        /// Instead of search for what the user typed in the hash, search for the hash in what the user typed.
        /// </summary>
        /// <param name="searchText"></param>
        /// <param name="includeUserName"></param>
        /// <returns></returns>
        public bool SearchTextMatchesHash(List<string> searchText, bool includeUserName = false)
        {
            // The containment runs the other way here: a term matches when it contains a hash word
            // or the username.
            return searchText.Count == 0 || searchText.Any(sp => (includeUserName && sp.Contains(UserName, StringComparison.CurrentCultureIgnoreCase) ||
                                        SearchHash.Any(hp => sp.Contains(hp, StringComparison.CurrentCultureIgnoreCase))));
        }

        /// <inheritdoc cref="SearchTextMatchesHash(List{string}, bool)"/>
        public bool SearchTextMatchesHash(string searchText, bool includeUserName = false)
        {
            return string.IsNullOrWhiteSpace(searchText) || SearchTextMatchesHash(searchText.ToLower().Trim().Split(' ').ToList(), includeUserName);
        }


        /// <summary>
        /// Rebuild the list of search words for this account.
        /// </summary>
        public abstract void UpdateSearchHash();
        /// <summary>
        /// Rebuild the list of search GUIDs for this account.
        /// </summary>
        public abstract void UpdateSearchHashGuids();

        public abstract bool PostUsage(string usageType);

        /// <summary>
        /// Get the username and password
        /// </summary>
        /// <param name="getWhat"></param>
        /// <returns>an array of username, then password</returns>
        public abstract string[] GetCredential(Consts.GetWhat getWhat);

        /// <summary>
        /// The account type usage is posted under: "Managed", "User", "Vault", or one of those
        /// with "Archive" appended.
        /// </summary>
        public virtual string AccountTypeString() { return ""; }

        public virtual string CSVHeader => "UserName,Password,SecondFactor,Note";
        public virtual List<string> GetCSVUnescaped()
        {
            return [UserName, Password, SecondFactor, Note];
        }

        /// <summary>
        /// The header line of the first account, then one line per account, each field quoted
        /// when it holds a comma, a quote or a line break. No accounts give "".
        /// </summary>
        public static string ListToCSV<T>(IEnumerable<T> accounts) where T : UnencryptedAccount
        {
            var csv = new System.Text.StringBuilder();
            foreach (var account in accounts)
            {
                if (csv.Length == 0)
                {
                    csv.Append(account.CSVHeader).Append("\r\n");
                }
                csv.Append(string.Join(",", account.GetCSVUnescaped().Select(EscapeCSV))).Append("\r\n");
            }
            return csv.ToString();
        }

        private static string EscapeCSV(string field)
        {
            field ??= "";
            return field.IndexOfAny([',', '"', '\r', '\n']) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
