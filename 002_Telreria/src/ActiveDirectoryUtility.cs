/*
 * Cleans and checks text meant for directory account names. One helper strips whitespace, and
 * another strips whitespace and reserved punctuation and caps the length. A third cuts a name down
 * to a short account name, and a fourth checks a name against an allowed character set. Each is a
 * static function with no shared state, so callers can chain them in any order.
 */
using System;

namespace Telreria
{
    public static class ActiveDirectoryUtility
    {
        /// <summary>
        /// Removes only newline, carriage return, space and tab, so other whitespace such as a
        /// non-breaking space stays in the result.
        /// </summary>
        public static string RemoveAllWhiteSpace(this String dirty)
        {
            return dirty.Replace("\n", "")
                        .Replace("\r", "")
                        .Replace(" ", "")
                        .Replace("\t", "");
        }
        public static string SanitizeForActiveDirectoryName(this String dirty)
        {
            string clean = dirty.RemoveAllWhiteSpace();
            // The 100-character cap applies before punctuation is removed, so the result can be
            // shorter: 100 characters holding ten commas come back as 90.
            if (clean.Length > 100)
                clean = clean.Substring(0, 100);

            clean = clean.Replace("\"", "");
            clean = clean.Replace("\\", "");
            clean = clean.Replace("/", "");
            clean = clean.Replace("[", "");
            clean = clean.Replace("]", "");
            clean = clean.Replace(":", "");
            clean = clean.Replace(";", "");
            clean = clean.Replace("|", "");
            clean = clean.Replace("=", "");
            clean = clean.Replace("=", "");
            clean = clean.Replace(",", "");
            clean = clean.Replace("+", "");
            clean = clean.Replace("*", "");
            clean = clean.Replace("?", "");
            clean = clean.Replace("<", "");
            clean = clean.Replace(">", "");
            clean = clean.Replace("@", "");

            return clean;
        }
        public static string MakeSAMAccountName(string accountName)
        {
            // Cuts to the first 20 characters and then drops trailing dots, so "abc..." becomes
            // "abc" and a name made only of dots becomes empty.
            string SAMAccountName = accountName.Length > 20 ? accountName.Substring(0, 20) : accountName;
            while (SAMAccountName.EndsWith("."))
                SAMAccountName = SAMAccountName.Substring(0, SAMAccountName.Length - 1);
            return SAMAccountName;
        }
        public static bool IsValidActiveDirectoryName(string username)
        {
            // An empty string passes, and Char.IsLetter and Char.IsDigit also accept non-ASCII
            // letters and digits.
            foreach (char c in username)
            {

                bool ok = false;

                // Numbers
                if (Char.IsDigit(c))
                    ok = true;

                // Letters
                if (Char.IsLetter(c))
                    ok = true;

                // Special allowed chars
                if (c == '.')
                    ok = true;

                if (c == '_') // underscore
                    ok = true;

                if (!ok)
                    return false;
            }

            return true;
        }





    }
}
