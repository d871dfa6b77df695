using System.Collections.Generic;

namespace Telreria.TechClient
{
    /// <summary>
    /// Specializes the generic password tree view model to hold unencrypted vault accounts.
    /// </summary>
    public class VaultPasswordsViewModel : PasswordsTreeViewModel<Telreria.Unencrypted.UnencryptedVaultAccount>
    {
        /// <summary>
        /// Both collections start empty rather than null, so callers can fill them directly.
        /// </summary>
        public List<RESTData.Vault> Vaults = new List<RESTData.Vault>();
        public RSObservableDictionary<Telreria.Unencrypted.VaultData> VaultData = new RSObservableDictionary<Telreria.Unencrypted.VaultData>();

        public VaultPasswordsViewModel() { }
    }
}
