/*
 * Shows one vault password found by VaultPasswordId in the shared ItemsVault list, and navigates
 * back to the Vault page when none matches.
 */
using static Telreria.RESTData;
using Telreria.Unencrypted;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using System;

namespace Telreria.TechClient.Mobile.ViewModels;
public class VaultAccountDetailsViewModel : AccountDetailsViewModel<UnencryptedVaultAccount>
{
    /// <summary>
    /// The second factor is shown only for a shared account that has one; a null account gives
    /// false.
    /// </summary>
    public bool IsSFVisible => (Account?.IsShared ?? false) && HasSecondFactor;
    
    protected async override void LoadItem(bool postUsage = false)
    {
        var item = App.AppViewModel.ItemsVault.FirstOrDefault(item => item.VaultPasswordId == Id);
        if (item != null)
        {
            Account = item;
            HasSecondFactor = !string.IsNullOrEmpty(Account?.SecondFactor);
            // IsSFVisible is computed from Account and HasSecondFactor, so its change must be
            // raised by hand after both are set.
            OnPropertyChanged(nameof(IsSFVisible));
            if (postUsage == true) Account?.PostUsage("view mobile");
            RunTimer(true);
        }
        else
        {
            await Shell.Current.GoToAsync("///Vault");
        }
    }
}
