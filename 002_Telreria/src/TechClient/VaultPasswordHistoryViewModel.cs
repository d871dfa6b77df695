/*
 * View model for vault archive rows that adds nothing beyond the base RSDataGridViewModel typed to
 * UnencryptedVaultArchive.
 */
using System.Security;
using System.Windows;
using System.Windows.Controls;
using Telreria.Unencrypted;

namespace Telreria.TechClient
{
    public class VaultPasswordHistoryViewModel : RSDataGridViewModel<UnencryptedVaultArchive>
    {
        public VaultPasswordHistoryViewModel() : base()
        {
        }
    }
}
