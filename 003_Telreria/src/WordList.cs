/*
 * Hashes text with SHA-256 over its UTF-16 little-endian bytes and returns the 32-byte digest as a
 * 44-character Base64 string.
 */
using System.Security.Cryptography;
using System.Text;

namespace Telreria
{
    public class WordList
    {
        static public string FiveDice = @"";

        static public string Hash(string words)
        {
            using var sha256 = SHA256.Create();
            System.Text.Encoding ByteConverter = new UnicodeEncoding();
            var hash = sha256.ComputeHash(ByteConverter.GetBytes(words));
            return System.Convert.ToBase64String(hash);
        }
    }
}
