/*
 * Rebuilds the local ring of vault keys from the host's vault list. RefreshVaults and
 * RefreshVaultsAsync fetch every vault with a signed request and mark each one with whether the
 * tech keys can decrypt its private key. They then clear the key ring and re-add a key for each
 * shared vault whose private key decrypts. The synchronous path works on the key objects passed
 * in, while the async path uses the static UnencryptedAccount.MainKeys and VaultKeys. The
 * credential list calls follow the same pattern of setting TechPublicKey and rethrowing the last
 * recorded exception.
 */
using Telreria;
using Telreria.Unencrypted;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Telreria.TechClient
{
    public partial class CentralHost : RESTClient
    {
        public void RefreshVaultKeysFromData(List<VaultData> vaultsData, KeysAES techKeys, KeysAES vaultKeys)
        {
            // The ring is cleared first, so afterwards it holds only keys loaded in this pass.
            // Vaults that are not shared, have no Vault object or fail to decrypt leave no entry;
            // with shared vaults 4 and 7 where only 7 fails, the ring ends up holding just
            // "Vault4".
            vaultKeys.ClearKeyRing();
            foreach (var vd in vaultsData)
            {
                if (vd.IsShared)
                {
                    if (vd.Vault != null)
                    {
                        try
                        {
                            // A null encrypted key is replaced with an empty string before
                            // decryption. The public key is then derived from the decrypted
                            // private key, since only the private key comes from the host.
                            RSA r = new RSA() { PrivateKey = techKeys.DecryptS(vd.Vault.EncryptedPrivateKey ?? "", "Tech", "") };
                            r.PublicKey = r.PublicKeyFromPrivateKey();
                            vaultKeys.AddKey(r, $"Vault{vd.Vault.VaultId}", $"{vd.Vault.VaultId}");
                        }
                        catch (Exception ex)
                        {
                            // A decryption failure is logged at Debug level and the loop moves on,
                            // so one bad vault does not stop the remaining keys from loading.
                            LoggingFunction?.Invoke($"Failed to decrypt and load vault key: '{ex.Message}'.", BasicLogger.LogLevels.Debug);
                            continue;
                        }
                    }
                    else
                    {
                        LoggingFunction?.Invoke($"Error: Vault shared but null? '{JSON.Serialize(vd)}'", BasicLogger.LogLevels.Error);
                    }
                }
            }
        }

        public List<VaultData> RefreshVaults(KeysAES techKeys, KeysAES vaultKeys)
        {
            TechPublicKey = techKeys.PublicKey;
            ClearLastException();
            // If this fetch fails, ThrowIfLastException throws before RefreshVaultKeysFromData
            // runs, so the existing key ring is left untouched.
            var vaults = vault.GetVaultListAll(techKeys.RSAWrapper);
            ThrowIfLastException();

            // Create the "all vault list with can decrypt status" list
            var vdl = vaults.Select(v => new VaultData() { Vault = v, IsKeyDecryptable = VaultData.TestDecryptable(techKeys, v.EncryptedPrivateKey) }).ToList();
            // Update the locally stored keys
            RefreshVaultKeysFromData(vdl, techKeys, vaultKeys);
            // The returned list keeps every vault from the host, including those whose keys could
            // not be decrypted; the IsKeyDecryptable flag tells them apart.
            return vdl;
        }

        public async Task<List<VaultData>> RefreshVaultsAsync(SimpleRSAWrapper keys)
        {
            ClearLastException();
            var vaults = await vault.GetVaultListAllAsync(keys);
            ThrowIfLastException();

            // The keys parameter is used only to sign the request, while decryptability is tested
            // against the shared UnencryptedAccount.MainKeys.
            var vdl = vaults.Select(v => new VaultData() { Vault = v, IsKeyDecryptable = VaultData.TestDecryptable(UnencryptedAccount.MainKeys, v.EncryptedPrivateKey) }).ToList();

            // This mirrors RefreshVaultKeysFromData but loads into the shared
            // UnencryptedAccount.VaultKeys ring, which is cleared first so that it reflects only
            // this fetch.
            UnencryptedAccount.VaultKeys.ClearKeyRing();
            foreach (var vd in vdl)
            {
                if (vd.IsShared)
                {
                    try
                    {
                        RSA r = new RSA() { PrivateKey = UnencryptedAccount.MainKeys.DecryptS(vd.Vault.EncryptedPrivateKey, "Tech", "") };
                        r.PublicKey = r.PublicKeyFromPrivateKey();
                        UnencryptedAccount.VaultKeys.AddKey(r, $"Vault{vd.Vault.VaultId}", $"{vd.Vault.VaultId}");
                    }
                    catch (Exception ex)
                    {
                        // Failed vaults are logged at Debug level and skipped, just as in the
                        // synchronous path.
                        LoggingFunction?.Invoke($"Failed to decrypt and load vault key: '{ex.Message}'.", BasicLogger.LogLevels.Debug);
                    }
                }
            }
            return vdl;
        }

        public List<RESTData.VaultPassword> GetVaultPasswordList(KeysAES techKeys, KeysAES vaultKeys)
        {
            TechPublicKey = techKeys.PublicKey;
            ClearLastException();
            // The request is signed with the RSA wrapper held by techKeys, matching the public key
            // set just above.
            var credentials = vault.GetAllClientCredentials(techKeys.RSAWrapper);
            ThrowIfLastException();
            return credentials;
        }

        public async Task<List<RESTData.VaultPassword>> GetVaultPasswordListAsync(SimpleRSAWrapper keys)
        {
            // The public key sent with the request comes from the shared MainKeys, while the
            // signature is made with the keys argument.
            TechPublicKey = UnencryptedAccount.MainKeys.PublicKey;
            ClearLastException();
            var credentials = await vault.GetAllClientCredentialsAsync(keys);
            ThrowIfLastException();
            return credentials;
        }

        public byte[] GetBrandingImage(string path)
        {
            // The caller's path is appended to "tech/image/" unchanged, and the raw bytes returned
            // by GetBytes are passed straight back.
            return GetBytes("tech/image/" + path, true);
        }
    }
}
