/*
 * Static checks for settings strings. Matches against the Values constants ignore case under the
 * invariant culture. The number checks parse the text first and then test bounds that exclude both
 * ends.
 */
namespace Telreria
{
    public class Validation
    {
        public static bool IsStringEqualCaseless(string? value, string possible)
        {
            return value != null && value.Equals(possible, StringComparison.InvariantCultureIgnoreCase);
        }
        public static bool IsStringOneOf(string value, IEnumerable<string> possibles)
        {
            return possibles.Any(p => p.Equals(value, StringComparison.InvariantCultureIgnoreCase));
        }

        public static bool IsStringYesOrNo(string value)
        {
            return value.Equals(Values.Yes, StringComparison.InvariantCultureIgnoreCase) ||
                   value.Equals(Values.No, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool IsStringSuggestForceAllow(string value)
        {
            return IsStringOneOf(value, [Values.ForceMFA.Suggest, Values.ForceMFA.Force, Values.ForceMFA.Allow]);
        }
        public static bool IsIntBetween(int value, int min, int max)
        {
            // Both bounds are exclusive: IsIntBetween(5, 0, 10) is true, while 0 and 10 both give
            // false.
            return min < value && value < max;
        }

        public static bool IsStringNumberBetween(string value, int min, int max)
        {
            if (int.TryParse(value, out var rint))
            {
                return IsIntBetween(rint, min, max);
            }
            return false;
        }
        public static bool IsStringValidIdleLockMinutes(string value)
        {
            // Accepts TechDefined in any letter case, or a whole number from 1 to 9999. "0",
            // "10000" and non-numeric text give false.
            return IsStringEqualCaseless(value, Values.TechDefined) ||
                   IsStringNumberBetween(value, 0, 10000);
        }
    }
}
