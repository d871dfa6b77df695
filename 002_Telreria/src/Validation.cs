/*
 * Static checks that decide whether setting values arriving as strings are acceptable: caseless
 * matches against fixed words or against the policy lists in Values, and integer ranges parsed
 * from text. Results are reported as bools, and the policy checks also accept the word
 * TechDefined.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telreria
{
    public class Validation
    {
        /// <summary>
        /// A null value gives false instead of throwing, so callers can pass unchecked input.
        /// </summary>
        public static bool IsStringEqualCaseless (string value, string possible)
        {
            return value != null && value.Equals(possible, StringComparison.InvariantCultureIgnoreCase);
        }
        
        /// <summary>
        /// Each candidate is compared caselessly; a null value matches nothing, but the list itself
        /// and its entries must be non-null.
        /// </summary>
        public static bool IsStringOneOf(string value, IEnumerable<string> possibles)
        {
            return possibles.Any(p => p.Equals(value, StringComparison.InvariantCultureIgnoreCase));
        }         
        
        /// <summary>
        /// Unlike IsStringEqualCaseless, this calls Equals on value directly, so value must not be
        /// null.
        /// </summary>
        public static bool IsStringYesOrNo (string value)
        {
            return (value.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || value.Equals("No", StringComparison.InvariantCultureIgnoreCase));
        }   
        
        public static bool IsStringSuggestForceAllow (string value)
        {
            var possible = new List<string>() {"Suggest", "Force", "Allow"};
            return IsStringOneOf(value, possible);
        }               
                
        /// <summary>
        /// Both bounds are exclusive: with min 0 and max 10000, the values 0 and 10000 fail and 1
        /// through 9999 pass.
        /// </summary>
        public static bool IsIntBetween (int value, int min, int max)
        {
            return min < value && value < max;
        }

        public static bool IsStringNumberBetween(string value, int min, int max)
        {
            // Text that is not a whole number in Int32 range, such as "abc" or "1.5", is rejected
            // here before the range check.
            if (!Int32.TryParse(value, out var numberValue))
            {
                return false;
            }
            return IsIntBetween(numberValue, min, max);
        }
        
        public static bool IsStringValidIdleLockMinutes (string value)
        {
            // TechDefined - delete setting 
            if (IsStringEqualCaseless(value, "TechDefined"))
            {
                return true;
            }
            // otherwise, should be number between 0 and 10000
            return IsStringNumberBetween(value, 0, 10000);
        }
       
        public static bool IsStringValidPassPhrasePolicy(string value)
        {
            // TechDefined - delete setting 
            if (IsStringEqualCaseless(value, "TechDefined"))
            {
                return true;
            }

            // otherwise it is one of the list of Values.PassPhrasePolicy.All
            return IsStringOneOf(value, Values.PassPhrasePolicy.All);
        }

        public static bool IsStringValidMFAPolicy(string value)
        {
            // TechDefined - delete setting 
            if (IsStringEqualCaseless(value, "TechDefined"))
            {
                return true;
            }

            // otherwise it is one of the list of Values.MFAPolicy.All
            return IsStringOneOf(value, Values.MFAPolicy.All);
        }
       
     } //? class Validation   
}
