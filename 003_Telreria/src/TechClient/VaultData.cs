/*
 * Wraps a vault with derived display and sharing values, and tests whether a tech's keys can
 * decrypt an encrypted private key.
 */
using static Telreria.RESTData;

namespace Telreria.TechClient
{
    public class VaultData
    {
        public bool IsKeyDecryptable = false;
        public Vault Vault { get; set; }
        public string EncryptedPrivateKey => Vault.EncryptedPrivateKey;
        public bool IsShared => !string.IsNullOrEmpty(Vault.EncryptedPrivateKey);
        /// <summary>
        /// Only a null Description shows the fallback text; an empty one shows empty parentheses.
        /// </summary>
        public string SelectionDescripton => $"{Vault.Name} ({Vault.Description ?? $"Description Empty"})";

        public static bool TestDecryptable(KeysAES techKeys, string EncryptedPrivateKey)
        {
            if (string.IsNullOrEmpty(EncryptedPrivateKey))
                return false;

            try
            {
                // The decrypted result is discarded; any exception means not decryptable, as does
                // an empty key without trying.
                techKeys.DecryptS(EncryptedPrivateKey, "Tech", "");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
