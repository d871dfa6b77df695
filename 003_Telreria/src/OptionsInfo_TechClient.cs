/*
 * Defines the client options that can be validated, each paired with a check function, and the
 * helpers that validate a value by option name. Infos is the source list. Lookup indexes it by
 * name once, at type initialization, and Validate and ValidateAllowEmpty read only Lookup. Names
 * and Defaults hold string constants for option names and some default values. HostOptionName
 * builds a prefixed key, turning "ForceMFA" into "CentralHost.ForceMFA".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telreria
{
    public static class OptionsInfo_TechClient
    {
        public const string CentralHostPrefix = "CentralHost";

        public static string HostOptionName(string name) => $"{CentralHostPrefix}.{name}";
        public const int IdleLockMinutesMax = 9999;

        /// <summary>
        /// Validate receives the raw option value as text and returns whether it is acceptable for
        /// that option.
        /// </summary>
        public record struct Info(string Name, Func<string, bool> Validate);

        /// <summary>
        /// Each Name must be distinct, because Lookup is built with ToDictionary and a duplicate
        /// would throw during type initialization. Entries added to this list at run time are not
        /// seen by Lookup.
        /// </summary>
        public static readonly List<Info> Infos =
        [
            new(Names.UserPasswordTab, Validation.IsStringYesOrNo),
            new(Names.VaultPasswordTab, Validation.IsStringYesOrNo),
            new(Names.ShowLoginRequestTab, Validation.IsStringYesOrNo),
            new(Names.ShowMobileTab, Validation.IsStringYesOrNo),
            new(Names.AllowExportKeys, Validation.IsStringYesOrNo),
            new(Names.AllowOneTimeShare, Validation.IsStringYesOrNo),
            new(Names.ForceMFA, Validation.IsStringSuggestForceAllow),
            new(Names.IdleLockMinutes, Validation.IsStringValidIdleLockMinutes),
            new(Names.AllowAccountCaching, Validation.IsStringYesOrNo),
            new(Names.ShowManagedTab, Validation.IsStringYesOrNo),
            new(Names.ShowElevateRequestTab, Validation.IsStringYesOrNo),
            new(Names.AllowPasswordExport, Validation.IsStringYesOrNo),
        ];

        public static readonly Dictionary<string, Info> Lookup = Infos.ToDictionary(info => info.Name);


        /// <summary>
        /// An unknown option name gives false, whatever the value.
        /// </summary>
        public static bool Validate(string name, string value)
        {
            return Lookup.TryGetValue(name, out var info)
                   && info.Validate(value);
        }
        
        /// <summary>
        /// An empty value passes for any name, even one missing from Lookup. A null value is not
        /// treated as empty and goes to the option's check.
        /// </summary>
        public static bool ValidateAllowEmpty(string name, string value)
        {
            return value == ""
                   || Validate(name, value);
        }

        public static class Names
        {
            public const string UserPasswordTab = nameof(UserPasswordTab);
            public const string VaultPasswordTab = nameof(VaultPasswordTab);
            public const string ShowLoginRequestTab = nameof(ShowLoginRequestTab);
            public const string ShowMobileTab = nameof(ShowMobileTab);
            public const string AllowExportKeys = nameof(AllowExportKeys);
            public const string AllowOneTimeShare = nameof(AllowOneTimeShare);
            public const string ForceMFA = nameof(ForceMFA);
            public const string IdleLockMinutes = nameof(IdleLockMinutes);
            public const string AllowAccountCaching = nameof(AllowAccountCaching);
            public const string InvoiceEmail = nameof(InvoiceEmail);
            public const string Banner = nameof(Banner);
            public const string Icon = nameof(Icon);
            public const string MinutesToEnableJIT = nameof(MinutesToEnableJIT);
            public const string ShowManagedTab = nameof(ShowManagedTab);
            public const string ShowElevateRequestTab = nameof(ShowElevateRequestTab);
            public const string AllowPasswordExport = nameof(AllowPasswordExport);
            /// <summary>
            /// All is not the list of validated options. It includes InvoiceEmail, Banner, Icon and
            /// MinutesToEnableJIT, which have no Infos entry, so Validate rejects them. It also
            /// omits ShowManagedTab, ShowElevateRequestTab and AllowPasswordExport.
            /// </summary>
            public static readonly List<string> All =
            [
                UserPasswordTab,
                VaultPasswordTab,
                ShowLoginRequestTab,
                ShowMobileTab,
                AllowExportKeys,
                AllowOneTimeShare, 
                ForceMFA,
                IdleLockMinutes,
                AllowAccountCaching,
                InvoiceEmail,
                Banner,
                Icon,
                MinutesToEnableJIT
            ];
        }

        public static class Defaults
        {
            public const string UserPasswordTab = "Yes";
            public const string VaultPasswordTab = "Yes";
            public const string LoginRequestsTab = "Yes";
            public const string ShowMobileTab = "Yes";
            public const string AllowExportKeys = "Yes";
            public const string AllowOneTimeShare = "Yes";
            public const string AllowAccountCaching = "Yes";
            public const string ForceMFA = "Allow";
            public const string IdleLockMinutes = "TechDefined";
        }
    }
}
