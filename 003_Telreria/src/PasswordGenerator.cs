/*
 * Generates passwords in two styles: random characters drawn from configurable sets, and readable
 * passphrases built from a numbered word list. Both draw from a random source backed by the system
 * cryptographic generator. Settings come from constructor arguments or a PasswordCriteria object,
 * and CreatePassword picks the style from Style. The word list is a static dictionary shared by
 * all instances and filled once, trying in turn a hash-checked cache file, the GetWordList
 * delegate (whose result is written back to that file), and a built-in list. If the list still
 * holds 6000 words or fewer, the readable path falls back to random characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Telreria
{


    public class PasswordGenerator
    {
        public const int DefaultLength = 16;

        public const int DefaultWordCount = 5;
        private int Length = DefaultLength;
        private int WordCount = DefaultWordCount;
        private bool UseSimilarCharacters = false;
        private bool UseLowerCase = true;
        private bool UseUpperCase = true;
        private bool UseSymbols = true;
        private bool UseNumbers = true;
        private bool UseDashes = true;
        private string Style = "";
        public static readonly string ProgramRoot = Telreria.Consts.TelreriaSoftwarePath;
        /// <summary>
        /// Keys run from 1 to N without gaps, in first-seen order, which CreateReadablePassword
        /// relies on when it draws a key. Because the dictionary is shared by all instances, the
        /// settings of the first instance that loads it decide the contents for the whole process.
        /// </summary>
        public static Dictionary<int, string> WordList = new Dictionary<int, string>();
        public string WordListDefault = Path.Combine(ProgramRoot, "WordList.txt");
        public bool CacheWordListInFile = true;
        private Random rnd = new SecureRandom();

        /// <summary>
        /// Both delegates return an empty string until the caller assigns them. The cache file is
        /// used only when its hash equals GetWordListHash(), and GetWordList supplies a fresh list.
        /// </summary>
        public Func<string> GetWordListHash = () => { return ""; };
        public Func<string> GetWordList = () => { return ""; };

        // Random source backed by the system's cryptographic generator
        private sealed class SecureRandom : Random
        {
            public override int Next() => RandomNumberGenerator.GetInt32(int.MaxValue);
            /// <summary>
            /// Out-of-range arguments return a bound instead of throwing as Random does: Next(0)
            /// gives 0 and Next(5, 5) gives 5.
            /// </summary>
            public override int Next(int maxValue) => maxValue <= 0 ? 0 : RandomNumberGenerator.GetInt32(maxValue);
            public override int Next(int minValue, int maxValue) => minValue >= maxValue ? minValue : RandomNumberGenerator.GetInt32(minValue, maxValue);
            public override void NextBytes(byte[] buffer) => RandomNumberGenerator.Fill(buffer);
            /// <summary>
            /// Values lie in [0, 1) because GetInt32 never returns its upper bound.
            /// </summary>
            protected override double Sample() => RandomNumberGenerator.GetInt32(int.MaxValue) / (double)int.MaxValue;
        }

        public PasswordGenerator(int length = DefaultLength, bool useSimilarCharacters = false, bool useDashes = true, int wordCount = DefaultWordCount, string style = "")
        {
            Length = length;
            UseSimilarCharacters = useSimilarCharacters;
            UseDashes = useDashes;
            Style = style;
            WordCount = wordCount;
        }
        /// <summary>
        /// A null criteria leaves every field at its initializer value.
        /// </summary>
        public PasswordGenerator(RESTData.PasswordCriteria passwordCriteria)
        {
            if (passwordCriteria != null)
            {
                this.Length = passwordCriteria.Length;
                this.UseSimilarCharacters = passwordCriteria.IncludeSimilarCharacters;
                this.UseLowerCase = passwordCriteria.IncludeLowerCase;
                this.UseUpperCase = passwordCriteria.IncludeUpperCase;
                this.UseNumbers = passwordCriteria.IncludeNumbers;
                this.UseSymbols = passwordCriteria.IncludeSymbols;
                this.UseDashes = passwordCriteria.IncludeDashes;
                this.Style = passwordCriteria.Style;
                this.WordCount = passwordCriteria.WordCount;
            }
        }
        private const string LowerCases = "abcdefghijklmnopqrstuvwxyz";
        private const string UpperCases = "ABCDEFGHJKLMNOPQRSTUVWXYZ";
        private const string Numbers = "1234567890";
        private const string Symbols = @"!@#$%&*()~|-_.,?<>";
        /// <summary>
        /// Each set has at least 10 characters, so the result is shorter than 5 only when all four
        /// flags are off, and then all sets are used. For example, with only UseNumbers on and
        /// similar characters excluded, the set is "23456789".
        /// </summary>
        public string AllPossibleCharacters
        {
            get
            {
                var result = "";
                if (UseLowerCase)
                    result += LowerCases;
                if (UseUpperCase)
                    result += UpperCases;
                if (UseNumbers)
                    result += Numbers;
                if (UseSymbols)
                    result += Symbols;
                if (result.Length < 5)
                    result = LowerCases + UpperCases + Numbers + Symbols;
                if (!UseSimilarCharacters)
                    result = RemoveSimilarCharacters(result);
                return result;
            }
        }
        /// <summary>
        /// Symbols contains none of these five characters, so it comes back unchanged.
        /// </summary>
        public string RemoveSimilarCharacters(string text)
        {
            text = text.Replace("I", "");
            text = text.Replace("l", "");
            text = text.Replace("1", "");
            text = text.Replace("O", "");
            text = text.Replace("0", "");
            return text;
        }
        public static string SuggestRandomPassword(int length = DefaultLength)
        {
            var gen = new PasswordGenerator(length, useDashes: false);
            return gen.CreateRandomPassword();
        }
        public static string SuggestReadablePassword(int length = DefaultLength)
        {
            var gen = new PasswordGenerator(length, useDashes: false);
            return gen.CreateReadablePassword();
        }

        /// <summary>
        /// A length of 0 or less uses the configured Length. Style is compared case-insensitively,
        /// and anything but "word", including null, gives a random password.
        /// </summary>
        public string CreatePassword(int length = 0)
        {
            if (length <= 0)
                length = Length;
            if (Style?.ToLower() == "word")
                return CreateReadablePassword(length);
            if (Style?.ToLower() == "random")
                return CreateRandomPassword(length);
            return CreateRandomPassword(length);
        }
        public string CreateRandomPassword()
        {
            return CreateRandomPassword(Length, AllPossibleCharacters, UseDashes, rnd);
        }
        public string CreateRandomPassword(int length)
        {
            return CreateRandomPassword(length, AllPossibleCharacters, UseDashes, rnd);
        }
        /// <summary>
        /// Only a null valid falls back to AllPossibleCharacters.
        /// </summary>
        public string CreateRandomPassword(int length, string valid = "")
        {
            return CreateRandomPassword(length, valid ?? AllPossibleCharacters, UseDashes, rnd);
        }
        /// <summary>
        /// Builds the password one character at a time, clamping the length to 8..256 and rejecting
        /// any character equal to the previous one. With useDashes, the result is cut into groups
        /// of four joined by '-', so 16 characters become 19, as in "abcd-efgh-jkmn-pqrs".
        /// </summary>
        public string CreateRandomPassword( /// https://stackoverflow.com/questions/54991774/c-sharp-readable-password-generator-in-net
            int requested_length,
            string valid, bool useDashes = true,
            Random rand = null)
        {
            if (requested_length <= 0)
                requested_length = Length;
            var sb = new StringBuilder();
            if (rand == null)
                rand = new SecureRandom();
            char lastc = ' ';
            int length = requested_length;
            if (length < 8)
                length = 8;
            if (length > 256)
                length = 256;
            int tries = 0;
            while (length > 0)
            {
                // Every draw counts, including rejected repeats and skipped symbols, so more than
                // 1000 draws for one password throws.
                if (tries++ > 1000) // shouldnt happen
                    throw new Exception("Error in password generation");

                char c = valid[rand.Next(valid.Length)];
                // For a request between 8 and 256, this keeps the first character from being a
                // symbol.
                if (requested_length == length && Symbols.Contains(c))
                    continue; // first character is a symbol, get another one, just to be nice
                if (lastc != c)
                {
                    sb.Append(c);
                    lastc = c;
                    --length;
                }
            }
            if (useDashes)
            {
                var sb2 = new StringBuilder();
                while (sb.Length > 0)
                {
                    var extractLength = sb.Length > 3 ? 4 : sb.Length;
                    sb2.Append(sb.ToString().Substring(0, extractLength));
                    sb.Remove(0, extractLength);
                    if (sb.Length > 0)
                        sb2.Append("-");
                }
                sb = sb2;
            }
            return sb.ToString();
        }
        /// <summary>
        /// Splits on CR and LF, skips empty lines and repeated words, and numbers the words from 1
        /// in the order they first appear. A last word with no newline after it is not added. words
        /// is filled only when more than 6000 distinct words were found, so a short list leaves it
        /// empty and lets the caller try the next source.
        /// </summary>
        void ConvertStringToDictionary(string str, Dictionary<int, string> words)
        {
            // convert the local string into a dictionary 

            var tempWords = new Dictionary<string, int>();
            var iWord = 0;
            var currentWord = "";

            foreach (var c in str)
            {
                if (c == '\r' || c == '\n')
                {
                    if (currentWord.Length > 0)
                        if (!tempWords.ContainsKey(currentWord))
                            tempWords.Add(currentWord, ++iWord);
                    currentWord = "";
                }
                else
                {
                    currentWord += c;
                }
            }
            if (tempWords.Count > (6 * 1000)) // a memory safe keeping, just in case network response is bad and maintain newline default list
            {
                foreach (var kvp in tempWords)
                    words.Add(kvp.Value, kvp.Key); // store in the order the words appeared in the list
            }
        }
        public string CreateReadablePassword(int requested_length = 0, Random rand = null)
        {
            if (requested_length <= 0)
                requested_length = Length;

            // cache local Wordlist by letfting password generation wait until its all there
            if (CacheWordListInFile && WordList.Count == 0 && File.Exists(WordListDefault))
            {
                var sr = new StreamReader(WordListDefault);
                var contents = sr.ReadToEnd();
                sr.Close();
                var foundHash = Telreria.WordList.Hash(contents);
                var expectedHash = GetWordListHash();
                if (foundHash == expectedHash)
                    ConvertStringToDictionary(contents, WordList);
            }

            // if new list is required, get it:
            if (WordList.Count == 0)
            {
                // Reached when no verified cache was loaded. A non-empty list replaces the cache
                // file before it is parsed, and a later load uses that file only if its hash
                // matches.
                var str = GetWordList();
                if (CacheWordListInFile && str.Length > 0)
                {
                    if (File.Exists(WordListDefault))
                        File.Delete(WordListDefault);
                    var sw = new StreamWriter(WordListDefault, false);
                    sw.Write(str);
                    sw.Flush();
                    sw.Close();
                }
                ConvertStringToDictionary(str, WordList);
            }

            // fallback - use built in little list
            if (WordList.Count == 0)
            {
                // Used only when both the cache and the GetWordList delegate produced no usable
                // list.
                ConvertStringToDictionary(Telreria.WordList.FiveDice, WordList);
            }

            // if we have words, then use them as the core for password
            if (WordList.Count > 6000)
            {
                if (rand == null)
                    rand = new SecureRandom();
                var sb = new StringBuilder();
                var length = requested_length;
                if (length < 8)
                    length = 8;
                if (length > 256)
                    length = 256;
                int tries = 0;
                // Loops until the text reaches the clamped length, counting each word's trailing
                // dash, and at least WordCount words have been added. With WordCount 5 and length
                // 16, five words are added even if two of them already pass 16 characters.
                while (sb.Length < length || tries < WordCount)
                {
                    if (tries++ > 1000) // shouldnt happen
                        throw new Exception("Error in password generation");

                    // Keys start at 1, so the exclusive upper bound is Count + 1 to include the
                    // last word.
                    var roll = rand.Next(1, WordList.Count + 1);
                    var word = WordList[roll].Trim();
                    // A second draw of 0 or 1 capitalizes the first letter about half the time.
                    roll = rand.Next(0, 2);
                    if(roll==0)
                        word = word.Substring(0, 1).ToUpper() + word.Substring(1);
                    sb.Append(word);
                    sb.Append("-");
                }
                // add symbols and numbers for special sauce
                var symbols = RemoveSimilarCharacters(Symbols);
                // Two symbols and then two digits from "23456789" follow the last word's dash,
                // giving a shape like "Stone-river-...-Cloud-#%47".
                for (int i = 0; i < 2; i++)
                {
                    var sym = rand.Next(0, symbols.Length);
                    sb.Append(symbols[sym]);
                }
                var numbers = RemoveSimilarCharacters(Numbers);
                for (int i = 0; i < 2; i++)
                {
                    var sym = rand.Next(0, numbers.Length);
                    sb.Append(numbers[sym]);
                }
                var txt = sb.ToString();
                if (txt.EndsWith("-"))
                    txt = txt.Substring(0, txt.Length - 1);
                return txt;
            } 
            else
            {
                // With 6000 words or fewer, a password from the configured character sets is
                // returned instead.
                return CreateRandomPassword(requested_length);
            }
        }

    } // end class
}
