/*
 * Converts between bytes and Base32 text, which carries five bits per character in groups of 8
 * characters padded with '='. ToBytes and ToString each walk their input once and carry leftover
 * bits from one iteration to the next. Both share the alphabet through CharToValue and
 * ValueToChar, and ValidateBase32 just attempts a decode.
 */
using System;

namespace Telreria
{
    public class Base32
    {
        /// <summary>
        /// TOTP needs base 32, uncompressed keys that are 20 bytes long
        /// </summary>

        public static byte[] ToBytes(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                throw new ArgumentNullException("Null Input");
            }
            int remainder;
            // Length is checked before padding is stripped, so unpadded text must itself be a
            // multiple of 8; a 20-byte key encodes to exactly 32 characters and needs no padding.
            Math.DivRem(input.Length, 8, out remainder);
            if (remainder != 0)
            {
                throw new ArgumentOutOfRangeException("Input must be a multiple of 8.");
            }

            input = input.TrimEnd('=');        // remove padding

            // Each character carries 5 bits and partial trailing bits are dropped, so "MY" after
            // trimming gives 2*5/8 = 1 byte.
            var byteCount = input.Length * 5 / 8;
            var returnArray = new byte[byteCount];

            byte curByte = 0, bitsRemaining = 8;
            int mask = 0, arrayIndex = 0;

            foreach (char c in input)
            {
                int cValue = CharToValue(c);

                // bitsRemaining counts free bits in curByte. Tracing "MY": M=12 shifted left 3
                // gives 96 and leaves 3 free bits, then Y=24 adds its top 3 bits (24>>2 = 6) to
                // make 102, and its low 2 bits start the next byte.
                if (bitsRemaining > 5)
                {
                    mask = cValue << (bitsRemaining - 5);
                    curByte = (byte)(curByte | mask);
                    bitsRemaining -= 5;
                }
                else
                {
                    mask = cValue >> (5 - bitsRemaining);
                    curByte = (byte)(curByte | mask);
                    returnArray[arrayIndex++] = curByte;
                    curByte = (byte)(cValue << (3 + bitsRemaining));
                    bitsRemaining += 3;
                }
            }

            //if we didn't end with a full byte
            if (arrayIndex != byteCount)
            {
                returnArray[arrayIndex] = curByte;
            }

            return returnArray;
        }

        public static string ToString(byte[] input)
        {
            if (input == null || input.Length == 0)
            {
                throw new ArgumentNullException("input");
            }

            // Every 5 bytes make 8 characters, rounded up, so a single byte yields 2 data
            // characters followed by 6 '='.
            int charCount = (int)Math.Ceiling(input.Length / 5d) * 8;
            char[] returnArray = new char[charCount];

            byte nextChar = 0, bitsRemaining = 5;
            int arrayIndex = 0;

            foreach (byte b in input)
            {
                // bitsRemaining is how many bits the pending character still needs. For byte 102
                // the top 5 bits give 12 ('M'), and the low 3 bits shifted left by 2 leave 24
                // pending, which the tail step writes as 'Y' before padding to "MY======".
                nextChar = (byte)(nextChar | (b >> (8 - bitsRemaining)));
                returnArray[arrayIndex++] = ValueToChar(nextChar);

                if (bitsRemaining < 4)
                {
                    nextChar = (byte)((b >> (3 - bitsRemaining)) & 31);
                    returnArray[arrayIndex++] = ValueToChar(nextChar);
                    bitsRemaining += 5;
                }

                bitsRemaining -= 3;
                nextChar = (byte)((b << bitsRemaining) & 31);
            }

            //if we didn't end with a full char
            if (arrayIndex != charCount)
            {
                returnArray[arrayIndex++] = ValueToChar(nextChar);
                while (arrayIndex != charCount) returnArray[arrayIndex++] = '=';  //padding
            }

            return new string(returnArray);
        }

        /// <summary>
        /// Lowercase decodes like uppercase, and '2'..'7' map to 26..31 ('2' is 50, minus 24 gives
        /// 26). Any other character, including an '=' that is not trailing, throws.
        /// </summary>
        private static int CharToValue(char c)
        {
            var value = (int)c;

            //65-90 == uppercase letters
            if (value < 91 && value > 64)
            {
                return value - 65;
            }
            //50-55 == numbers 2-7
            if (value < 56 && value > 49)
            {
                return value - 24;
            }
            //97-122 == lowercase letters
            if (value < 123 && value > 96)
            {
                return value - 97;
            }

            throw new ArgumentException("Character '" + c + "' is not a Base32 character.", "c");
        }

        private static char ValueToChar(byte b)
        {
            if (b < 26)
            {
                return (char)(b + 65);
            }

            if (b < 32)
            {
                return (char)(b + 24);
            }

            throw new ArgumentException("Byte is not a value Base32 value.", "b");
        }

        /// <summary>
        /// Returns false for blank text, a length not divisible by 8, or a character outside the
        /// alphabet, by catching whatever ToBytes throws.
        /// </summary>
        public static bool ValidateBase32(string value)
        {
            // Use a try-catch because parsing is easier than validation
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                    return false;

                ToBytes(value);
                return true;
            }
            catch (Exception)
            {
                return false; // Invalid base32 format
            }
        }
    }
}
