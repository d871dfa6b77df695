/*
 * Holds the application-wide constants as static members of one class: file-system paths under the
 * user profile folder, timing and size limits, version text, host and self-hosting settings, and
 * nested classes of string codes for accounts, agents, statuses and releases. Beside them sit a
 * few helpers: byte-size formatting and parsing that share the same unit suffixes, yes/true string
 * tests, and lookups that turn account and agent type codes into short codes, image names and
 * display text. Most members are const or readonly, but the host address, the self-hosting
 * settings and several day and byte-length limits are plain static fields that other code can
 * overwrite at run time.
 */
namespace Telreria;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Used only through static members; the nested classes group related codes so that callers write
/// names such as Consts.AccountType.Domain.
/// </summary>
public class Consts
{
    // Constants for the entire application!
    public readonly static string Platform = "windows";
    public const string TelreriaSoftwareFolderName = "TelreriaSoftware";
    public readonly static string MainWindowTitle = "TechIDManager";
    public readonly static string TIDCPathPrepension = "TechIdentityClient";
    /// <summary>
    /// This is a property, so it reads the user profile folder again on every access. The readonly
    /// path fields below call it once, during type initialization, and keep that first result for
    /// the life of the process.
    /// </summary>
    public static string TelreriaSoftwarePath {
        get {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), TelreriaSoftwareFolderName);
        }
    }
    /// <summary>
    /// Static field initializers run in the order they are written, so each path here may build
    /// only on fields declared above it or on properties. Moving a field above the one it combines
    /// with would pass null to Path.Combine and throw during type initialization.
    /// </summary>
    public readonly static string PathForOptionsFile = Path.Combine(TelreriaSoftwarePath, "options.json");
    public readonly static string AESPath = Path.Combine(TelreriaSoftwarePath, TIDCPathPrepension + ".aes");
    public readonly static string EntraIDClientGuidPath = Path.Combine(TelreriaSoftwarePath, "TechIDAgent.EntraID");
    public readonly static string EntraIDClientGuidTxt = Path.Combine(EntraIDClientGuidPath, "clientguid.txt");
    public readonly static string PathForUserdata = Path.Combine(TelreriaSoftwarePath, "TechClient");
    /// <summary>
    /// The cache folder is the same string as the user data folder, so every cache file below lands
    /// directly inside PathForUserdata.
    /// </summary>
    public readonly static string PathForCache = PathForUserdata;
    public readonly static string PathForCacheKey = Path.Combine(PathForCache, "Cache.cache");
    public readonly static string PathForManagedLeafCacheFile = Path.Combine(PathForCache, "LeafsManaged.cache");
    public readonly static string PathForVaultLeafCacheFile = Path.Combine(PathForCache, "LeafsVault.cache");
    public readonly static string PathForManagedPasswordCacheFile = Path.Combine(PathForCache, "AccountInfoList.cache");
    public readonly static string PathForTechPasswordCacheFile = Path.Combine(PathForCache, "TechPasswordList.cache");
    public readonly static string PathForVaultPasswordCacheFile = Path.Combine(PathForCache, "VaultAccounts.cache");
    public readonly static string PathForVaultCacheFile = Path.Combine(PathForCache, "Vaults.cache");
    public readonly static string PathForLogs = Path.Combine(TelreriaSoftwarePath, "Log");
    public readonly static string PathForTheme = Path.Combine(TelreriaSoftwarePath, "Theme");
    public readonly static string PathForWindowListLog = Path.Combine(TelreriaSoftwarePath, "windowlist.txt");
    /// <summary>
    /// Unlike the readonly fields around it, this expression-bodied property resolves the local
    /// application data folder on each access.
    /// </summary>
    public static string MeldaBexPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeldaBex");
    public const double MainWindow_MinHeight = 500;
    /// <summary>
    /// These three key files share AESPath's prefix and differ only in suffix. All of them sit in
    /// the root software folder, not in the user data folder.
    /// </summary>
    public readonly static string LegacyPrivatePath = Path.Combine(TelreriaSoftwarePath, TIDCPathPrepension + ".PrivateKey.pp");
    public readonly static string LegacyKeyRingPath = Path.Combine(TelreriaSoftwarePath, TIDCPathPrepension + ".KeyRing.pp");
    public readonly static string ArchivePPRingPath = Path.Combine(TelreriaSoftwarePath, TIDCPathPrepension + ".DESKeys.pp");
    public readonly static int TOTP_Limit = 2;
    public readonly static int RefreshMinutes = 45;
    public readonly static int AuthorizationThrottle = 10;
    /// <summary>
    /// ClipboardClearSeconds and ClipboardClearTimeout state the same span, once in seconds and
    /// once in milliseconds (30 × 1000 = 30000). Changing one without the other makes them
    /// disagree.
    /// </summary>
    public readonly static int ClipboardClearSeconds = 30;
    public readonly static int ClipboardClearTimeout = 30000;
    public readonly static int MessageClearTimeout = 30000;
    public readonly static string NothingToShow = "Nothing to show";
    /// <summary>
    /// Environment.NewLine breaks this warning into two lines using the platform's line ending.
    /// </summary>
    public readonly static string NonDefaultLanguageWithoutMappingUsedWarning = "Non-US keyboard." + Environment.NewLine + "KeyBoard Mapping Required.";
    /// <summary>
    /// Not readonly, so this day limit can be changed at run time, unlike the readonly limits above
    /// it.
    /// </summary>
    public static int TechPasswordMaxDays = 90;
    public readonly static string WindowsSearchActiveString = "Search Windows active";
    /// <summary>
    /// Appended to Version, with no separator, whenever SelfHosted is true.
    /// </summary>
    public static string SelfHostedName = "Telreria Software, Inc.";
    /// <summary>
    /// A mutable field that starts with the same text as FallBackCentralHostAddress. Reassigning it
    /// also changes CentralHostAddress, which reads and writes this same field.
    /// </summary>
    public static string TechIDHostAddress = "https://ch001.example/";
    /// <summary>
    /// The central host under the name the shared REST code reads; always the same value as TechIDHostAddress.
    /// </summary>
    public static string CentralHostAddress { get => TechIDHostAddress; set => TechIDHostAddress = value; }
    public static string TechIDPortalAddress = "https://mc002.example/";
    /// <summary>
    /// The self-hosting limits start at the largest values DateTime and int can hold. SelfHostGuid
    /// starts as Guid.Empty until it is assigned.
    /// </summary>
    public static DateTime SelfHostExpire = DateTime.MaxValue;
    public static bool SelfHosted = false;
    public static int SelfHostedMaxTechs = int.MaxValue;
    public static Guid SelfHostGuid;
    /// <summary>
    /// Both of these are const and fixed at compile time. CentralHostPublicDefaultAddress is only
    /// another name for the fallback value and, unlike TechIDHostAddress, cannot be reassigned.
    /// </summary>
    public const string FallBackCentralHostAddress = "https://ch001.example/";
    public const string CentralHostPublicDefaultAddress = FallBackCentralHostAddress;
    public static int EntraIDClientSecretRequestDays = 90;
    public static int EntraIDClientSecretRenewalDays = 30;
    /// <summary>
    /// Zero-padded year, month, day, a 24-hour hour, minutes and seconds, with no fraction of a
    /// second or time zone.
    /// </summary>
    public readonly static string FixedDateTimeFormat = "yyyy-MM-dd HH:mm:ss";
    public const int PassphraseMinimumLength = 8;
    public static bool CommandLineSetTechIDHost = false;
    /// <summary>
    /// Parsed once during type initialization; an invalid literal here would make Guid.Parse throw
    /// the first time the class is used.
    /// </summary>
    public static Guid DemoClientGuid = Guid.Parse("11111111-1111-1111-1111-111111111111");
    public static int OTPByteLengthDefault = 20;
    public static int OTPByteLengthMin = 20;
    /// <summary>
    /// The version number is split into a major and a minor part that BaseVersionString joins.
    /// </summary>
    public static int BaseMajorVersion {
        get {
            return 7;
        }
    }
    public static int BaseMinorVersion {
        get {
            return 45;
        }
    }
    /// <summary>
    /// The minor number is padded to three digits with the "000" format, so major 7 and minor 45
    /// give "7.045", and a minor of 5 would give "7.005".
    /// </summary>
    public static string BaseVersionString {
        get {
            return BaseMajorVersion.ToString() + "." + BaseMinorVersion.ToString("000");
        }
    }
    public static bool DebugBuild {
        get {
            return false;
        }
    }
    /// <summary>
    /// The parts are concatenated with no separators. With SelfHosted and DebugBuild both false the
    /// result is "7.045" + "windows" = "7.045windows"; when SelfHosted is true, the self-hosted
    /// name follows the platform directly.
    /// </summary>
    public static string Version {
        get {
            return BaseVersionString + Platform + (SelfHosted ? SelfHostedName : "") + (DebugBuild ? "DEBUG" : "");
        }
    }
    public readonly static int DefaultPageSize = 25;
    public readonly static int PageSizeUnlimited = 0;
    public static DateTime DateTimeSQLMinValue = new DateTime(1900, 1, 1);

    /// <summary>
    /// Picks the largest power of 1024 that the value strictly exceeds and prints one decimal place
    /// in the current culture. For example, 1536 is above 1024 but not above 1024², so it becomes
    /// 1536 / 1024, shown as "1.5 Kb". Because every test is strictly greater, exactly 1024 stays
    /// in bytes as "1024b". Any value up to 1024 is truncated to an int and printed with no space
    /// before "b".
    /// </summary>
    public static string FormatDriveSizeTGMKByte(double v)
    {
        if (v > 1024.0 * 1024.0 * 1024.0 * 1024.0) {
            return ((v / (1024.0 * 1024.0 * 1024.0 * 1024.0)).ToString("0.0")) + " Tb";
        }
        else if (v > 1024.0 * 1024.0 * 1024.0) {
            return ((v / (1024.0 * 1024.0 * 1024.0)).ToString("0.0")) + " Gb";
        }
        else if (v > 1024.0 * 1024.0) {
            return ((v / (1024.0 * 1024.0)).ToString("0.0")) + " Mb";
        }
        else if (v > 1024.0) {
            return ((v / 1024.0).ToString("0.0")) + " Kb";
        }
        else {
            return ((int)v).ToString() + "b";
        }
    }

    /// <summary>
    /// Reverses the formatter for the forms that contain a space. "1.5 Kb" splits into "1.5" and
    /// "Kb", and the lowercased unit selects ×1024, giving 1536. The input must split into exactly
    /// two parts on single spaces, otherwise the result is 0, so the formatter's byte form "512b"
    /// yields 0 here. An unrecognised unit returns the number unscaled, and a null argument throws
    /// at Split.
    /// </summary>
    public static double GetDriveSizeTGMKByte(string size_str)
    {
        double size = 0.0;
        string[] sizeArray = size_str.Split(new char[]{' '});
        if (sizeArray.Length == 2) {
            // The return value of TryParse is ignored. On failure TryParse sets size to 0, so the
            // unit multipliers below leave it at 0.
            double.TryParse(sizeArray[0], out size);
            if (sizeArray[1].ToLower() == "kb") {
                size *= 1024.0;
            }
            if (sizeArray[1].ToLower() == "mb") {
                size *= 1024.0 * 1024.0;
            }
            if (sizeArray[1].ToLower() == "gb") {
                size *= 1024.0 * 1024.0 * 1024.0;
            }
            if (sizeArray[1].ToLower() == "tb") {
                size *= 1024.0 * 1024.0 * 1024.0 * 1024.0;
            }
        }
        return size;
    }
    
    /// <summary>
    /// Null or empty input returns the caller's blank value, which defaults to false. "1" must
    /// match exactly, while "yes", "y" and "true" ignore case, so "Y" and "TRUE" count as true.
    /// Anything else is false, including " yes" with surrounding spaces and "0".
    /// </summary>
    public static bool IsStringYesOneTrue(string str, bool blank = false)
    {
        if (string.IsNullOrEmpty(str)) {
            return blank;
        }
        if (str == "1") {
            return true;
        }
        if (string.Compare(str, "yes", true) == 0) {
            return true;
        }
        if (string.Compare(str, "y", true) == 0) {
            return true;
        }
        if (string.Compare(str, "true", true) == 0) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// ToLower runs first, so a null value throws. "YES" and "" return true, while a blank such as
    /// " " returns false.
    /// </summary>
    public static bool IsStringYesOrEmpty(string value)
    {
        return value.ToLower() == "yes" || value == "";
    }

    /// <summary>
    /// Case-insensitive because both tests compare the lowercased text. A null value throws before
    /// any comparison is made.
    /// </summary>
    public static bool IsStringSuggestOrForce(string value)
    {
        return value.ToLower() == "suggest" || value.ToLower() == "force";
    }

    public static class Defaults
    {
        /// <summary>
        /// 300 seconds is five minutes.
        /// </summary>
        public const int ElevateSnoozeSeconds = 300;
    }

    public static class ButtonText
    {
        public static readonly string SendBoth = "SEND BOTH";
        public static readonly string CancelBoth = "CANCEL BOTH";
        public readonly static string SendUserName = "USERNAME";
        public readonly static string SendPassword = "PASSWORD";
        public readonly static string SendOTP = "OTP";
        public readonly static string CancelUserName = "CANCEL";
        public readonly static string CancelPassword = "CANCEL";
        public readonly static string CancelOTP = "CANCEL";
    }


    /// <summary>
    /// The OTP codes keep mixed case ("copyOTP", "copyOTPsecret"), unlike the all-lowercase codes
    /// around them. Any case-sensitive comparison must match that casing exactly.
    /// </summary>
    public static class UsageType
    {
        public readonly static string CopyUser = "copyuser";
        public readonly static string SendUser = "senduser";
        public readonly static string ViewUser = "viewuser";
        public readonly static string CopyPass = "copypass";
        public readonly static string SendPass = "sendpass";
        public readonly static string ViewPass = "viewpass";
        public readonly static string CopyBoth = "copyboth";
        public readonly static string SendBoth = "sendboth";
        public readonly static string ViewBoth = "viewboth";
        public readonly static string ViewNote = "viewnote";
        public readonly static string CopyOTP = "copyOTP";
        public readonly static string SendOTP = "sendOTP";
        public readonly static string ViewOTP = "viewOTP";
        public readonly static string CopyOTPSecret = "copyOTPsecret";
        public readonly static string View = "view";
        public readonly static string ViewTry = "tryview";
        public readonly static string History = "history";

        public readonly static string CommandLine = "commandline";
        public readonly static string BrowserFill = "browserfill";

        /// <summary>
        /// The Tech and TechArchive constants hold "User" and "UserArchive", not their member
        /// names. Code that compares against stored text must use these constants rather than
        /// spelling out the member name.
        /// </summary>
        public static class AccountTypes
        {
            public const string Managed = "Managed";
            public const string Tech = "User";
            public const string Vault = "Vault";
            public const string ManagedArchive = "ManagedArchive";
            public const string TechArchive = "UserArchive";
            public const string VaultArchive = "VaultArchive";
        }
    }

    public static class Branding
    {
        /// <summary>
        /// These are mutable static fields, built once from TelreriaSoftwarePath. The two ...NoExt
        /// paths carry no file extension, while the defaults are resource paths that include one.
        /// </summary>
        public static string BrandingPath = Path.Combine(Consts.TelreriaSoftwarePath, "Branding");

        public static string BannerPathNoExt = Path.Combine(BrandingPath, "logo-rect");

        public static string IconPathNoExt = Path.Combine(BrandingPath, "icon-square");

        public static string CompanyNameDefault = "Telreria Software";
        public static string IconDefault = "/Resources/techidmanager_logo.png";
        public static string BannerDefault = "/Resources/transparent1x1.png";
    }

    public static class FirebaseConfigOptionKeys
    {
        public static readonly string ProjectId = "Firebase.ProjectId";
        public static readonly string SenderId = "Firebase.SenderId";
        public static readonly string StorageBucket = "Firebase.StorageBucket";
        public static readonly string AndroidAppId = "Firebase.AndroidAppId";
        public static readonly string AndroidApiKey = "Firebase.AndroidApiKey";
        public static readonly string IosAppId = "Firebase.IosAppId";
        public static readonly string IosApiKey = "Firebase.IosApiKey";
    }

    /// <summary>
    /// The member names match their string values exactly, including lowercase.
    /// </summary>
    public class Websockets
    {
        public class Type
        {
            public static readonly string register = "register";
            public static readonly string registered = "registered";
            public static readonly string refresh = "refresh";
        }

        public class Target
        {
            public static readonly string elevaterequest = "elevaterequest";
            public static readonly string loginrequest = "loginrequest";
            public static readonly string managedaccount = "managedaccount";
        }
    }

    public class AccountType
    {
        /// <summary>
        /// The entries use const members declared further down. That works because consts are
        /// compile-time values; readonly static fields declared later would still be null here. The
        /// empty-string key maps to empty text, so a lookup of "" succeeds. The ForSelect copy
        /// below omits that blank entry, and neither dictionary contains the plain Shared constant.
        /// </summary>
        public static readonly Dictionary<string, string> AccountTypeDescriptions = new Dictionary<string, string>()
        {
            { LocalMachine, "PAM LocalMachine" },
            { Domain, "PAM Domain" },
            { AzureAD, "PAM EntraID" },
            { Mac, "PAM Mac" },
            { SharedLocalMachine, "Shared LocalMachine" },
            { SharedDomain, "Shared Domain" },
            { SharedAzureAD, "Shared EntraID" },
            { SharedMac, "Shared Mac" },
            { "", "" }
     };

        public static readonly Dictionary<string, string> AccountTypeDescriptionsForSelect = new Dictionary<string, string>()
            {
                { LocalMachine, "PAM LocalMachine" },
                { Domain, "PAM Domain" },
                { AzureAD, "PAM EntraID" },
                { Mac, "PAM Mac" },
                { SharedLocalMachine, "Shared LocalMachine" },
                { SharedDomain, "Shared Domain" },
                { SharedAzureAD, "Shared EntraID" },
                { SharedMac, "Shared Mac" }
            };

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
        /// The first letter follows the platform and the suffix follows sharing: Domain gives "D-U"
        /// and SharedDomain gives "D-S". Mac, SharedMac, Shared and any unknown value have no case
        /// here and come back unchanged.
        /// </summary>
        public static string AccountTypeToCode(string accountType)
        {
            switch(accountType) {
                case AzureAD: return "A-U";
                case Domain: return "D-U";
                case LocalMachine: return "L-U";
                case SharedAzureAD: return "A-S";
                case SharedDomain: return "D-S";
                case SharedLocalMachine: return "L-S";
                default: return accountType;
            }
        }

        /// <summary>
        /// Shared and non-shared variants return the same image name, so the result depends only on
        /// the platform. The extension is appended exactly as passed, and any other type returns
        /// def.
        /// </summary>
        public static string AccountTypeImage(string accountType, string extension = ".png", string def = "")
        {
            switch(accountType) {
                case AzureAD: return "type_azuread" + extension;
                case Domain: return "type_domain" + extension;
                case LocalMachine: return "type_localmachine" + extension;
                case Mac: return "type_mac" + extension;
                case SharedAzureAD: return "type_azuread" + extension;
                case SharedDomain: return "type_domain" + extension;
                case SharedLocalMachine: return "type_localmachine" + extension;
                case SharedMac: return "type_mac" + extension;
                default: return def;
            }
        }

        /// <summary>
        /// Chooses by sharing rather than by platform: the four plain types give "type_unique" and
        /// the four Shared types give "type_shared". Each is followed by extension exactly as
        /// passed, with no dot inserted, and unknown types return def.
        /// </summary>
        public static string AccountSharedImage(string accountType, string extension = "png", string def = "")
        {
            switch(accountType) {
                case AzureAD: return "type_unique" + extension;
                case Domain: return "type_unique" + extension;
                case LocalMachine: return "type_unique" + extension;
                case Mac: return "type_unique" + extension;
                case SharedAzureAD: return "type_shared" + extension;
                case SharedDomain: return "type_shared" + extension;
                case SharedLocalMachine: return "type_shared" + extension;
                case SharedMac: return "type_shared" + extension;
                default: return def;
            }
        }

        /// <summary>
        /// Unknown types return "". A null type throws ArgumentNullException from ContainsKey.
        /// </summary>
        public static string AccountTypeToDescription(string accountType)
        {
            if (AccountTypeDescriptions.ContainsKey(accountType)) {;
                return AccountTypeDescriptions[accountType];
            }
            return "";
        }
    }

    public class AgentType
    {
        public readonly static string JIT = "JIT";
        /// <summary>
        /// Private, so outside code cannot name this code, yet a stored "Static" is still treated
        /// as managed: IsManaged accepts it and its description is "Managed".
        /// </summary>
        private readonly static string Static = "Static";
        public readonly static string Managed = "Managed";

        /// <summary>
        /// Static, Managed and the empty string all describe as "Managed". The ForSelect dictionary
        /// offers only JIT and Managed.
        /// </summary>
        public static readonly Dictionary<string, string> AgentTypeDescriptions = new Dictionary<string, string>()
            {
                { JIT, "Just-In-Time" },
                { Static, Managed },
                { Managed, Managed },
                { "", Managed }
            };

        public static readonly Dictionary<string, string> AgentTypeDescriptionsForSelect = new Dictionary<string, string>()
            {
                { JIT, "Just-In-Time" },
                { Managed, Managed }
            };

        public static bool IsManaged(string agentType)
        {
            return agentType == Managed || agentType == Static;
        }

        public static bool IsJustInTime(string agentType)
        {
            return agentType == JIT;
        }

        /// <summary>
        /// Unknown agent types come back unchanged, whereas AccountType.AccountTypeToDescription
        /// returns "" for them. A null agent type throws from ContainsKey.
        /// </summary>
        public static string AgentTypeToDescription(string agentType)
        {
            if (AgentTypeDescriptions.ContainsKey(agentType)) {;
                return AgentTypeDescriptions[agentType];
            }
            return agentType;
        }
    }

    public class AccountStatus
    {
        public readonly static string enable = "enable";
        public readonly static string disable = "disable";
        public readonly static string jit_disable = "jit.disable";
        public readonly static string jit_enable = "jit.enable";
        public readonly static string jit_in_use = "jit.in.use";
        public readonly static string jit_enabling = "jit.enabling";
        public readonly static string jit_disabling = "jit.disabling";
    }

    public class AccountInfoRequestStatus
    {
        public readonly static string pending = "pending";
        public readonly static string approved = "approved";
        public readonly static string denied = "denied";
    }

    public class ElevateRequestStatus
    {
        public readonly static string initial = "initial";
        public readonly static string pending = "pending";
        public readonly static string approved = "approved";
        public readonly static string denied = "denied";
        public readonly static string expired = "expired";
        
        /// <summary>
        /// Accepts initial, pending, approved and denied. Expired is a declared status but returns
        /// false here.
        /// </summary>
        public static bool IsValid(string status) {
            return status == initial || status == pending || status == approved || status == denied;
        }
    }

    public class DevicePlatform
    {
        public readonly static string android = "android";
        public readonly static string ios = "ios";
    }

    public class TechStatus
    {
        public readonly static string newTech = "new";
        public readonly static string active = "active";
        public readonly static string keychange = "keychange";
        public readonly static string pending = "pending";
        public readonly static string disable = "disable";
        public readonly static string delete = "delete";
        public readonly static string allowmfareset = "allowmfareset";
        public readonly static string clearmfareset = "clearmfareset";
        public readonly static string allowpasswordexport = "allowpasswordexport";
        public readonly static string clearallowpasswordexport = "clearallowpasswordexport";
    }

    public class OptionSetFrom
    {
        public readonly static string agent = "agent";
        public readonly static string portal = "portal";
        public readonly static string never = "never";
    }

    public class VaultAccess
    {
        public readonly static string hidden = "hidden";
        public readonly static string visible = "visible";
        public readonly static string shared = "shared";
        public readonly static Dictionary<string, string> Values = new Dictionary<string, string>() {
            { hidden, "Hidden" },
            { visible, "Visible" },
            { shared, "Shared" }
        };
        /// <summary>
        /// Scans the pairs and matches keys case-sensitively, so "Hidden" is not valid. A null
        /// value simply returns false.
        /// </summary>
        public static bool IsValid(string value) {
            return Values.Any(pair => pair.Key == value);
        }
        /// <summary>
        /// "shared" becomes "Shared". Any code not in Values returns the code text "visible"
        /// instead of a friendly label, and a null code throws from ContainsKey.
        /// </summary>
        public static string ToFriendly(string code) {
            if (!Values.ContainsKey(code)) {
                return visible;
            }
            return Values[code];
        }
    }
    
    public class ReleaseStability
    {
        public readonly static string General = "general";
        public readonly static string Beta = "beta";
        public readonly static string Test = "test";
        
        /// <summary>
        /// All of the Valid methods below use exact, case-sensitive matches against their listed
        /// codes. Anything else, including null or text with different casing, returns false.
        /// </summary>
        public static bool Valid(string stability) {
            return stability == General || stability == Beta || stability == Test;
        }
    }

    public class ReleaseProduct
    {
        public readonly static string TechClient = "techidclient";
        public readonly static string Agent = "techidagent";
        public readonly static string CentralHost = "techidhost";
        public readonly static string ManagementConsole = "techidportal";
        
        public static bool Valid(string product) {
            return product == TechClient || product == Agent || product == CentralHost || product == ManagementConsole;
        }
    }

    public class ReleasePlatform
    {
        public readonly static string Windows = "windows";
        public readonly static string macOS = "macos";
        public readonly static string iOS = "ios";
        public readonly static string Android = "android";
        public readonly static string EntraID = "entraid";
        
        public static bool Valid(string platform) {
            return platform == Windows || platform == macOS || platform == iOS || platform == Android || platform == EntraID;
        }
    }

    public class ClientStatusPushMethod
    {
        public readonly static string Email = "email";
        public readonly static string Post = "post";
        public readonly static string Put = "put";
        public readonly static string Syslog = "syslog";
        
        public static bool Valid(string method) {
            return method == Email || method == Post || method == Put || method == Syslog;
        }
    }

    public class LocalDataStoreLocation
    {
        public readonly static string Updater = "Updater";
        public readonly static string Elevate = "Elevate";
        public readonly static string Login = "Login";
        public readonly static string SharedUser = "SharedUser";
        /// <summary>
        /// This constant's text, "DomainService", differs from its member name.
        /// </summary>
        public readonly static string Instance = "DomainService";
        public readonly static string Branding = "Branding";
    }

    /// <summary>
    /// Explicit numbers fix each member's integer value, so reordering or inserting members does
    /// not change values that are already in use as integers.
    /// </summary>
    public enum GetWhat
    {
        Both = 0,
        BothNoDomain = 1,
        BothUPN = 2,
        BothSAM = 3,
        UserName = 4,
        UserNameNoDomain = 5,
        UserNameUPN = 6,
        UserNameSAM = 7,
        UserNameNormalized = 8,
        Password = 9,
        OTP = 10,
        ShareURL = 11,
    }

    /// <summary>
    /// X8 pads to eight uppercase hex digits, so 255 gives "0x000000FF". A negative value shows its
    /// two's-complement bits, so -1 gives "0xFFFFFFFF".
    /// </summary>
    public static string ToHex(int value) {
        return $"0x{value:X8}";
    }
}
