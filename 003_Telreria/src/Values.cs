/*
 * String constants for settings values that Validation compares against, with nested classes
 * grouping the MFA-enforcement choices and the credential types.
 */
namespace Telreria
{
    public static class Values
    {

        public const string Yes = "Yes";
        public const string No = "No";
        public const string TechDefined = "TechDefined";
        public const string UTC = "UTC";

        public const string Agent = @"Agent";

        public static List<string> GetEnumValues(Type enumType)
        {
            // Enum.GetNames throws for a type that is not an enum, so such a type gets an empty
            // list instead.
            if (!enumType.IsEnum)
            {
                return new List<string>();
            }
            return Enum.GetNames(enumType).ToList();
        }

        public class ForceMFA
        {
            public const string Suggest = "Suggest";
            public const string Force = "Force";
            public const string Allow = "Allow";
        }
        public class CredentialTypes
        {
            public const string User = "User";
            public const string Managed = "Managed";
            public const string Vault = "Vault";
        }
    }
}
