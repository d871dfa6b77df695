/*
 * Holds the string constants shared by settings, elevation requests and list paging, grouped into
 * nested static classes, plus helpers that turn raw input into canonical values. The policy
 * classes expose All lists that Validation matches against. Sort parses query strings for sorting
 * and page navigation and clamps paging values into allowed ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telreria
{
    public static class Values
    {
        public const string Yes = "Yes";
        public const string No = "No";
        
        public const string Approve = "Approve";
        public const string Deny = "Deny";
        
        public const string TechDefined = "TechDefined";
        public const string UTC = "UTC";
        public const string Agent = "Agent";

        /// <summary>
        /// Returns the member names of an enum type and an empty list for any other type.
        /// </summary>
        public static List<string> GetEnumValues(Type enumType)
        {
            if (!enumType.IsEnum) { return new (); }
            return Enum.GetNames(enumType).ToList();
        }

        public static class ElevateStatus
        {
            public const string Approved = "Approved";
            public const string Denied = "Denied";
            public const string Unknown = "Unknown";
            /// <summary>
            /// Only a single true flag gives a definite status; both true or both false give
            /// Unknown.
            /// </summary>
            public static string ApprovedStatus(bool approved, bool denied)
            {
                if (approved && !denied) return ElevateStatus.Approved;
                if (denied && !approved) return ElevateStatus.Denied;
                return ElevateStatus.Unknown;
            }
        }

        public static class PassPhrasePolicy
        {
            public const string OnOpen = "OnOpen";
            public const string OnUnlock = "OnUnlock";
            public const string Always = "Always";

            public static readonly List<string> All = [OnOpen, OnUnlock, Always];
            /// <summary>
            /// Maps any casing onto the list spelling, for example "onopen" to "OnOpen", and
            /// returns an empty string for values not in All.
            /// </summary>
            public static string Canonical(string value) => All.FirstOrDefault(level => level.Equals(value, StringComparison.InvariantCultureIgnoreCase)) ?? "";
        }

        public static class MFAPolicy
        {

            public const string Weekly = "Weekly";
            public const string Daily = "Daily";
            public const string OnOpen = "OnOpen";
            public const string OnUnlock = "OnUnlock";
            public const string Always = "Always";

            public static readonly List<string> All = [Weekly, Daily, OnOpen, OnUnlock, Always];
            /// <summary>
            /// Same rule as PassPhrasePolicy.Canonical, over the five MFA levels.
            /// </summary>
            public static string Canonical(string value) => All.FirstOrDefault(level => level.Equals(value, StringComparison.InvariantCultureIgnoreCase)) ?? "";
        }

        public static class Turn
        {
            public const string Next = "next";
            public const string Previous = "prev";

            // is the string a valid turn
            public static bool Valid(string turn)
            {
                // The comparison is case-sensitive, so "Next" is not a valid turn.
                return (turn == "next" || turn == "prev");
            }


        }
        
        public static class Sort
        {
            public const string Ascending = "asc";
            public const string Descending = "desc";
            public const string Unsorted = "";

            /// <summary>
            /// Reads sort and order from a query string and falls back to oldsort and orderDefault
            /// when they are absent. A changed sort column resets order to ascending. NavOrder is
            /// the opposite direction, meant for the next toggle: "sort=name&amp;order=desc" with
            /// oldsort "name" gives (name, desc, asc), while oldsort "date" gives (name, asc,
            /// desc).
            /// </summary>
            public static (string SortParam, string Order, string NavOrder) ValuesFromNav(string nav, string oldsort = "", string orderDefault = "asc")
            {
                var query = System.Web.HttpUtility.ParseQueryString(nav);
                string sort = query?.Get("sort") ?? oldsort;
                var order = query?.Get("order") ?? orderDefault;

                if (oldsort != sort)
                {
                    order = Ascending;
                }
                var navOrder = order == Ascending ? Descending : Ascending;

                return (sort, order, navOrder);
            }

            public static (string turn, int offset) ValuesFromPage(string page)
            {
                var query = System.Web.HttpUtility.ParseQueryString(page);
                // A missing or non-numeric offset leaves offset at 0, because TryParse writes 0 on
                // failure.
                int.TryParse(query?.Get("offset") ?? "0", out int offset);

                return (turn: query?.Get("turn")??"", offset);
            }

            public static int ClampLimit(int limit, bool allowLimitZero = false)
            {
                // Limits are held to 1 through 100, or 0 through 100 when zero is allowed; for
                // example, 0 becomes 1 and 250 becomes 100.
                return Math.Clamp(limit, allowLimitZero ? 0 : 1, 100);
            }

            public static int ClampOffset(int offset)
            {
                if (offset < 0) { return 0; }
                return offset;
            }

            /// <summary>
            /// Defaults are filled in before lowercasing, so sortDefault and orderDefault are
            /// lowercased too; null or empty sort and order both count as missing.
            /// </summary>
            public static (int limit, int offset, string sort, string order) ClampSort(int limit, int offset, string sort, string order, string sortDefault,  string orderDefault = "asc", bool allowLimitZero = false)
            {
                limit = ClampLimit(limit, allowLimitZero);
                offset = ClampOffset(offset);
                if (string.IsNullOrEmpty(sort)) { sort = sortDefault; }
                if (string.IsNullOrEmpty(order)) { order = orderDefault; };

                sort = sort.ToLower();
                order = order.ToLower();

                return (limit, offset, sort, order);
            }
        }

        public static class CredentialTypes
        {
            public const string User = "User";
            public const string Managed = "Managed";
            public const string Vault = "Vault";
            public const string Generic = "Generic";
        }

        public static class ElevateResponseBy
        {
            public const string Automatic = "Automatic";
            public const string Manual = "Manual";
            public const string Technician = "Technician";
            public const string Manager = "Manager";
        }

        public static class ForceMFA
        {
            public const string Suggest = "Suggest";
            public const string Force = "Force";
            public const string Allow = "Allow";
        }
    }
}
