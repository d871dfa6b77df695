/*
 * Holds the app's shared constants and small helpers: version numbers and the composed version
 * string, storage paths built under the MAUI app-data and cache folders, timeouts and limits, and
 * nested groups of string codes for account, agent, status and release values. Most members are
 * static fields or properties that callers read directly. The path fields are computed once, at
 * type initialization, by combining TelreriaSoftwarePath with fixed names. Helpers convert byte
 * counts to and from short size strings, read yes/true style flags, and map account and agent type
 * codes to short codes, image names and display descriptions.
 */
namespace Telreria;

public class Consts
{
    public static int BaseMajorVersion
    {
        get
        {
            return 6;
        }
    }

    public static int BaseMinorVersion
    {
        get
        {
            return 343;
        }
    }

    public static string BaseVersionString
    {
        // Pads the minor number to three digits, so 6 and 343 give "6.343" and a minor of 5 would
        // give "6.005".
        get { return BaseMajorVersion.ToString() + "." + BaseMinorVersion.ToString("000"); }
    }

    public static Guid SelfHostGuid
    {
        get
        {
            // Generates a new random GUID on every read, so two reads return different values;
            // keep the result if one stable id is needed.
            return Guid.NewGuid();
        }
    }
    
    /// <summary>
    /// Appended to Version only when SelfHosted is true.
    /// </summary>
    public static string? SelfHostedName = "Production";

    public static string CentralHostAddress = "https://ch001.centralhost.example/";

    public static string? ManagementConsoleAddress = "https://mc002.console.example/";
    
    public static bool DebugBuild
    {
        get
        {
            return false;
        }
    }
    /// <summary>
    /// A compile-time constant, unlike CentralHostAddress, which is a mutable static field and can
    /// be reassigned at run time.
    /// </summary>
    public const string FallBackCentralHostAddress = "https://ch001.centralhost.example/";

    public static DateTime SelfHostExpire = DateTime.MaxValue;

    public static readonly bool SelfHosted = false;

    private static string VersionPlatform = Platform??"";
    
    /// <summary>
    /// Mutable flag with a false default; nothing in this class sets it.
    /// </summary>
    public static bool CommandLineSetCentralHost = false;
    
    public static string Version
    {
        get
        {
            // With the values here (SelfHosted and DebugBuild both false, Platform "mobile") this
            // yields "6.343mobile"; the self-hosted name and the DEBUG suffix would be appended
            // with no separator.
            return
                BaseVersionString + Platform +
                (SelfHosted ? SelfHostedName : "") +
                (DebugBuild ? "DEBUG" : "");
        }
    }

    public readonly static int DefaultPageSize = 25;

    /// <summary>
    /// A fixed GUID, parsed once at type initialization.
    /// </summary>
    public static Guid DemoClientGuid = Guid.Parse("11111111-1111-1111-1111-111111111111");
    
    // 160 bits = 20 bytes

    public static int OTPByteLengthDefault = 20;
    public static int OTPByteLengthMin = 20;

    /// <summary>
    /// Uses binary units: each threshold is a power of 1024 (2^40, 2^30, 2^20, 2^10). The
    /// comparisons are strict, so exactly 1024 falls through to "1024b", while 1536 gives "1.5 Kb".
    /// The output uses the current culture's decimal separator.
    /// </summary>
    public static string FormatDriveSizeTGMKByte(double  v)
    {
        if (v > 1099511627776) // Tera
        {
            return (v / 1099511627776).ToString("0.0") + " Tb";
        }
        if (v > 1073741824) //Giga
        {
            return (v / 1073741824).ToString("0.0") + " Gb";
        }
        if (v > 1048576) //Mega
        {
            return (v / 1048576).ToString("0.0") + " Mb";
        }
        if (v > 1024)  // Kilo
        {
            return (v / 1024).ToString("0.0") + " Kb";
        }
        // Values at or below 1024 are truncated toward zero, not rounded, and get no space before
        // the unit, so 512.9 gives "512b".
        return ((int)v).ToString() + "b";
    }

    /// <summary>
    /// Inverse of FormatDriveSizeTGMKByte for the four scaled units: "1.5 Kb" gives 1.5 * 1024 =
    /// 1536. The unit match ignores case.
    /// </summary>
    public static double GetDriveSizeTGMKByte( string size_str)
    {
       double v = 0;
       // Splits on a single space, so the input must be exactly "number unit"; "1.5  Kb" with two
       // spaces, or "512b" with none, does not give two parts and returns 0.
       string[] parts = size_str.Split(' ');
       if(parts.Length == 2)
       {
            // When parsing fails, TryParse sets v to 0, so a bad number yields 0 whatever the
            // unit; parsing follows the current culture.
            Double.TryParse(parts[0], out v);
            // An unrecognised unit leaves the parsed number unscaled; at most one of these four
            // checks can match.
            if (parts[1].ToLower() == "kb")
            {
                v = v * 1024;
            }
            if (parts[1].ToLower() == "mb")
            {
                v = v * 1048576;
            }
            if (parts[1].ToLower() == "gb")
            {
                v = v * 1073741824;
            }
            if (parts[1].ToLower() == "tb")
            {
                v = v * 1099511627776;
            }
        }
        return v;
    }

    /// <summary>
    /// Null or empty input returns the blank argument, which is false by default. Otherwise only
    /// "1" and case-insensitive "yes", "y" and "true" count as true; anything else, including "0"
    /// or " yes" with a leading space, is false.
    /// </summary>
    public static bool IsStringYesOneTrue(string str, bool blank=false)
    {
        //"yes", "1", "true"
        if(String.IsNullOrEmpty(str)) { return blank; }

        if (str == "1") { return true; }
        if (String.Compare(str, "yes", true) == 0) { return true; }
        if (String.Compare(str, "y", true) == 0) { return true; }
        if (String.Compare(str, "true", true) == 0) { return true; }

        return false;
    }

    /// <summary>
    /// Accepts case-insensitive "yes" or an exact empty string. The value must not be null, because
    /// ToLower is called on it first. Whitespace-only input returns false.
    /// </summary>
    public static bool IsStringYesOrEmpty(string value)
    {
        return value.ToLower() == "yes" || value == "";
    }

    /// <summary>
    /// Case-insensitive match on either word; null input throws at ToLower.
    /// </summary>
    public static bool IsStringSuggestOrForce(string value)
    {
        return value.ToLower() == "suggest" || value.ToLower() == "force";
    }

    public static string TelreriaSoftwarePath
    {
        // Recomputed on each read from the MAUI app-data folder; the path fields below capture it
        // once at type initialization.
        get { return Path.Combine(FileSystem.Current.AppDataDirectory, TelreriaSoftwareFolderName); }
    }
    /// <summary>
    /// Also appended to Version, after the numeric part.
    /// </summary>
    public static readonly string Platform = "mobile";
    public static readonly string MainWindowTitle = "TechIDManager";

    public static readonly string TIDCPathPrepension = "TechIdentityClient";

    /// <summary>
    /// Built from TelreriaSoftwarePath, which depends on TelreriaSoftwareFolderName. That is a
    /// const, so it is already available here even though it is declared at the end of the class.
    /// </summary>
    public static readonly string PathForOptionsFile = Path.Combine(TelreriaSoftwarePath, "options.json");

    public static readonly string AESPath = Path.Combine(TelreriaSoftwarePath, TIDCPathPrepension + ".aes");

    public static readonly string EntraIDClientGuidPath = Path.Combine(TelreriaSoftwarePath, "TechIDAgent.EntraID");

    public static readonly string EntraIDClientGuidTxt = Path.Combine(EntraIDClientGuidPath, "clientguid.txt");

    public static readonly string PathForUserdata = Path.Combine(TelreriaSoftwarePath, "TechClient");

    /// <summary>
    /// Uses the MAUI cache folder rather than the app-data folder, so the cache files below are
    /// kept apart from the options, keys and logs.
    /// </summary>
    public static readonly string PathForCache = Path.Combine(FileSystem.Current.CacheDirectory, "TechClient");

    public static readonly string PathForManagedLeafCacheFile = Path.Combine(PathForCache, "LeafsManaged.cache");

    public static readonly string PathForVaultLeafCacheFile = Path.Combine(PathForCache, "LeafsVault.cache");

    public static readonly string PathForManagedPasswordCacheFile = Path.Combine(PathForCache, "AccountInfoList.cache");

    public static readonly string PathForTechPasswordCacheFile = Path.Combine(PathForCache, "TechPasswordList.cache");

    public static readonly string PathForVaultPasswordCacheFile = Path.Combine(PathForCache, "VaultAccounts.cache");

    public static readonly string PathForVaultCacheFile = Path.Combine(PathForCache, "Vaults.cache");

    public static readonly string PathForLogs = Path.Combine(TelreriaSoftwarePath, "Log");

    public static readonly string PathForTheme = Path.Combine(TelreriaSoftwarePath, "Theme");

    public static readonly string PathForWindowListLog = Path.Combine(TelreriaSoftwarePath, "windowlist.txt");

    public static readonly string LegacyPrivatePath = Path.Combine(TelreriaSoftwarePath, TIDCPathPrepension + ".PrivateKey.pp");

    public static readonly string LegacyKeyRingPath = Path.Combine(TelreriaSoftwarePath, TIDCPathPrepension + ".KeyRing.pp");

    public static readonly string ArchivePPRingPath = Path.Combine(TelreriaSoftwarePath, TIDCPathPrepension + ".DESKeys.pp"); 

    public static readonly int TOTP_Limit = 2;
    public static readonly int RefreshMinutes = 45;

    public static readonly int AuthorizationThrottle = 10;

    public static readonly int ClipboardClearSeconds = 30;
    /// <summary>
    /// Converts seconds to milliseconds: 30 * 1000 = 30000.
    /// </summary>
    public static readonly int ClipboardClearTimeout = ClipboardClearSeconds * 1000;
    /// <summary>
    /// Shares the clipboard value, so changing ClipboardClearSeconds also changes this timeout.
    /// </summary>
    public static readonly int MessageClearTimeout = ClipboardClearTimeout;

    public const int PassphraseMinimumLength = 8;

    public static readonly string NothingToShow = "Nothing to show";

    public static readonly string NonDefaultLanguageWithoutMappingUsedWarning = "Non-US keyboard." +
        Environment.NewLine +
        "KeyBoard Mapping Required.";

    public static int TechPasswordMaxDays = 90;

    /// <summary>
    /// Groups the account type codes; each unshared type has a Shared counterpart with the same
    /// platform suffix.
    /// </summary>
    public class AccountType
    {
        public const string LocalMachine = "LocalMachine";
        public const string Domain = "Domain";
        public const string AzureAD = "AzureAD";
        public const string Mac = "Mac";
        public const string Shared = "Shared";
        public const string SharedLocalMachine = "SharedLocalMachine";
        public const string SharedDomain = "SharedDomain";
        public const string SharedAzureAD = "SharedAzureAD";
        public const string SharedMac = "SharedMac";

        /// <summary>
        /// Has no entry for the plain Shared code; the empty key maps to an empty description, so a
        /// blank type describes as blank.
        /// </summary>
        public static readonly Dictionary<string, string> AccountTypeDescriptions = new Dictionary<string, string>()
        {
            { LocalMachine, "PAM LocalMachine" },
            { Domain, "PAM Domain" },
            { AzureAD, "PAM AzureAD" },
            { Mac, "PAM Mac" },
            { SharedLocalMachine, "Shared LocalMachine" },
            { SharedDomain, "Shared Domain" },
            { SharedAzureAD, "Shared AzureAD" },
            { SharedMac, "Shared Mac" },
            {"", ""},
        };

        /// <summary>
        /// Builds a platform letter plus U for unique or S for shared, so "SharedDomain" gives
        /// "D-S". Mac, SharedMac, Shared and any unknown value are returned unchanged, and a null
        /// input returns null.
        /// </summary>
        public static string AccountTypeToCode(string accountType)
        {
            switch (accountType)
            {
                case LocalMachine:
                    {
                        return "L-U";
                    }
                case Domain:
                    {
                        return "D-U";
                    }
                case AzureAD:
                    {
                        return "A-U";
                    }
                case SharedLocalMachine:
                    {
                        return "L-S";
                    }
                case SharedDomain:
                    {
                        return "D-S";
                    }
                case SharedAzureAD:
                    {
                        return "A-S";
                    }
            }
            return accountType;
        }

        /// <summary>
        /// The shared and unshared variants of a platform return the same image; the sharing state
        /// comes from AccountSharedImage instead. Shared and unknown codes get an empty string.
        /// </summary>
        public static string AccountTypeImage(string accountType)
        {
            switch (accountType)
            {
                case LocalMachine:
                    {
                        return "type_localmachine.png";
                    }
                case Domain:
                    {
                       return "type_domain.png";
                    }
                case AzureAD:
                    {
                        return "type_azuread.png";
                    }
                case Mac:
                    {
                        return "type_mac.png";
                    }
                case SharedLocalMachine:
                    {
                        return "type_localmachine.png";
                    }
                case SharedDomain:
                    {
                        return "type_domain.png";
                    }
                case SharedAzureAD:
                    {
                        return "type_azuread.png";
                    }
                case SharedMac:
                    {
                        return "type_mac.png";
                    }
            }
            return "";
        }
        /// <summary>
        /// Returns the unique image for the four unshared types and the shared image for the three
        /// Shared* cases listed; anything else gets an empty string.
        /// </summary>
        public static string AccountSharedImage(string accountType)
        {
            switch (accountType)
            {
                case LocalMachine:
                    {
                        return "type_unique.png";
                    }
                case Domain:
                    {
                        return "type_unique.png";
                    }
                case AzureAD:
                    {
                        return "type_unique.png";
                    }
                case Mac:
                    {
                        return "type_unique.png";
                    }
                case SharedLocalMachine:
                    {
                        return "type_shared.png";
                    }
                case SharedDomain:
                    {
                        return "type_shared.png";
                    }
                case SharedAzureAD:
                    {
                        return "type_shared.png";
                    }
            }
            return "";
        }

        /// <summary>
        /// An unknown code returns an empty string; a null code throws, because Dictionary keys
        /// cannot be null.
        /// </summary>
        public static string AccountTypeToDescription(string accountType)
        {
            if (Consts.AccountType.AccountTypeDescriptions.ContainsKey(accountType))
            {
                return Consts.AccountType.AccountTypeDescriptions[accountType];
            }
            return "";
        }
    }

    public class AgentType
    {
        public static readonly string JIT = "JIT";
        /// <summary>
        /// Has no access modifier, so it is private to AgentType; callers reach it only through
        /// IsManaged and the descriptions table.
        /// </summary>
        static readonly string Static = "Static";
        public static readonly string Managed = "Managed";

        /// <summary>
        /// An empty agent type is described as Managed.
        /// </summary>
        public static readonly Dictionary<string, string> AgentTypeDescriptions = new Dictionary<string, string>()
        {
            { JIT, "Just-In-Time" },
            { Static, "Managed" },
            { Managed, "Managed" },
            { "", "Managed" },
        };

        /// <summary>
        /// Both Managed and the private Static code count as managed. The comparison is ordinal and
        /// case-sensitive, so "managed" returns false.
        /// </summary>
        public static bool IsManaged(string agentType)
        {
            return (agentType == Managed || agentType == Static);
        }
        public static bool IsJustInTime(string agentType)
        {
            return (agentType == JIT);
        }

        /// <summary>
        /// Unlike AccountTypeToDescription, an unknown code is returned as-is rather than as an
        /// empty string; null throws in ContainsKey.
        /// </summary>
        public static string AgentTypeToDescription(string agentType)
        {
            if (Consts.AgentType.AgentTypeDescriptions.ContainsKey(agentType))
            {
                return Consts.AgentType.AgentTypeDescriptions[agentType];
            }
            return agentType;
        }
    }

    public class AccountStatus
    {
        /// <summary>
        /// Status codes are plain strings; the JIT states use dotted lower-case names such as
        /// "jit.in.use".
        /// </summary>
        public static readonly string enable = "enable";
        public static readonly string disable = "disable";
        public static readonly string jit_disable = "jit.disable";
        public static readonly string jit_enable = "jit.enable";
        public static readonly string jit_in_use = "jit.in.use";
        public static readonly string jit_enabling = "jit.enabling";
        public static readonly string jit_disabling = "jit.disabling";
    }

    public class AccountInfoRequestStatus
    {
        public static readonly string pending = "pending";
        public static readonly string approved = "approved";
        public static readonly string denied = "denied";
    }

    public class ElevateRequestStatus
    {
        public static readonly string initial = "initial";
        public static readonly string pending = "pending";
        public static readonly string approved = "approved";
        public static readonly string denied = "denied";

        /// <summary>
        /// Exact, case-sensitive match against the four codes, so "Pending" or null returns false.
        /// </summary>
        public static bool IsValid(string status)
        {
            return (status == initial || status == pending || status == approved || status == denied);
        }
    }

    public class TechStatus
    {
        /// <summary>
        /// Lifecycle states come first, then action codes that come in allow/clear pairs.
        /// </summary>
        public static readonly string newTech = "new";
        public static readonly string active = "active";
        public static readonly string keychange = "keychange";
        public static readonly string pending = "pending";
        public static readonly string disable = "disable";
        public static readonly string delete = "delete";

        public static readonly string allowmfareset = "allowmfareset";
        public static readonly string clearmfareset = "clearmfareset";
        public static readonly string allowpasswordexport = "allowpasswordexport";
        public static readonly string clearallowpasswordexport = "clearallowpasswordexport";
    }
    public class OptionSetFrom
    {
        public static readonly string agent = "agent";
        public static readonly string portal = "portal";
        public static readonly string never = "never";
    }

    /// <summary>
    /// Maps stored access codes to display labels.
    /// </summary>
    public class VaultAccess
    {
        public static readonly string visible = "visible";
        public static readonly string hidden = "hidden";

        public static readonly Dictionary<string, string> Values = new Dictionary<string, string>()
        {
            { visible, "Visible" },
            { hidden, "Hidden" },
        };

        public static bool IsValid(string value)
        {
            // Scans the keys one by one with case-sensitive equality. For non-null input the
            // result matches Values.ContainsKey, while null returns false instead of throwing.
            return (Values.Any(pair => pair.Key == value));
        }

        /// <summary>
        /// A known code returns its label, so "hidden" gives "Hidden". Any unknown code falls back
        /// to the lower-case code "visible", not the label "Visible". Null throws in ContainsKey.
        /// </summary>
        public static string ToFriendly(string code)
        {
            if(!Values.ContainsKey(code))
            {
                return VaultAccess.visible;
            }
            return VaultAccess.Values[code];
        }
    }

    public class ReleaseStability
    {
        public static readonly string General = "general";
        public static readonly string Beta = "beta";
        public static readonly string Test = "test";
        /// <summary>
        /// Exact, case-sensitive match, so "Beta" returns false.
        /// </summary>
        public static bool Valid(string stability)
        {
            return (stability == General || stability == Beta || stability == Test);
        }
    }

    public class ReleaseProduct
    {
        public static readonly string TechClient = "techidclient";
        public static readonly string Agent = "techidagent";
        public static readonly string CentralHost = "techidhost";
        public static readonly string ManagementConsole = "techidportal";
        /// <summary>
        /// Uses the same exact matching as ReleaseStability.Valid, over the four product codes.
        /// </summary>
        public static bool Valid(string product)
        {
            return (product == TechClient || product == Agent || product == CentralHost || product == ManagementConsole);
        }
    }
    public class ReleasePlatform
    {
        public static readonly string Windows = "windows";
        public static readonly string macOS = "macos";
        public static readonly string Azure = "azure";
        public static readonly string iOS = "ios";
        public static readonly string Android = "android";
        public static readonly string EntraID = "entraid";
        /// <summary>
        /// Matches the six platform codes exactly and case-sensitively, so "macOS" fails while
        /// "macos" passes.
        /// </summary>
        public static bool Valid(string platform)
        {
            return (platform == Windows || platform == macOS || platform == Azure || platform == iOS || platform == Android || platform == EntraID);
        }
    }

    public static class ButtonText
    {
        public static readonly string SendBoth = "SEND BOTH";
        public static readonly string CancelBoth = "CANCEL BOTH";

        public static readonly string SendUserName = "USERNAME";
        public static readonly string SendPassword = "PASSWORD";
        public static readonly string SendOTP = "OTP";

        public static readonly string CancelUserName = "CANCEL";
        public static readonly string CancelPassword = "CANCEL";
        public static readonly string CancelOTP = "CANCEL";
    }

    /// <summary>
    /// Members take implicit values counting up from 0 (Both) in declaration order, so inserting a
    /// member shifts the numbers of every member after it.
    /// </summary>
    public enum GetWhat
    {
        Both,
        BothNoDomain,
        BothUPN,
        BothSAM,
        UserName,
        UserNameNoDomain,
        UserNameUPN,
        UserNameSAM,
        UserNameNormalized,
        Password,
        OTP,
        ShareURL
    }

    /// <summary>
    /// Usage codes are case-sensitive strings; the OTP codes keep upper-case letters ("copyOTP"),
    /// while the rest are all lower case.
    /// </summary>
    public static class UsageType
    {
        public static readonly string CopyUser = "copyuser";
        public static readonly string SendUser = "senduser";
        public static readonly string ViewUser = "viewuser";

        public static readonly string CopyPass = "copypass";
        public static readonly string SendPass = "sendpass";
        public static readonly string ViewPass = "viewpass";

        public static readonly string CopyBoth = "copyboth";
        public static readonly string SendBoth = "sendboth";
        public static readonly string ViewBoth = "viewboth";

        public static readonly string CopyOTP = "copyOTP";
        public static readonly string SendOTP = "sendOTP";
        public static readonly string ViewOTP = "viewOTP";

        public static readonly string CopyOTPSecret = "copyOTPsecret";

        public static readonly string View = "view";
        public static readonly string ViewTry = "tryview";

        public static readonly string History = "history";

        public static readonly string CommandLine = "commandline";
    }

    public static class Branding
    {
        /// <summary>
        /// Evaluated once, when Branding is first used, from the app-data path.
        /// </summary>
        public static string BrandingPath = Path.Combine(TelreriaSoftwarePath, "Branding");

        /// <summary>
        /// The banner and icon paths both stop before the file extension.
        /// </summary>
        public static string BannerPathNoExt = Path.Combine(BrandingPath, "logo-rect");

        public static string IconPathNoExt = Path.Combine(BrandingPath, "icon-square");

        public static string CompanyName = "Telreria Software";

        public static string IconDefault = "/Resources/techidmanager_logo.png";

        public static string BannerDefault = "/Resources/transparent1x1.png";
    }

    public static class MobilePages
    {
        public static readonly string Managed = "Managed";
        /// <summary>
        /// The Tech page's key is the string "User", not "Tech".
        /// </summary>
        public static readonly string Tech = "User";
        public static readonly string Vault = "Vault";
    }

    /// <summary>
    /// Declared as a const, so its value is fixed at compile time and the static path fields above
    /// can use it regardless of where it is declared.
    /// </summary>
    public const string TelreriaSoftwareFolderName = "TelreriaSoftware";
}
