/*
 * Finds the tech password whose TechPasswordId equals Id in the shared ItemsTech list. It sets the
 * second-factor flag, optionally posts a "view mobile" usage and starts the timer. When no entry
 * matches, it navigates back to the User page.
 */
using static Telreria.RESTData;
using Telreria.Unencrypted;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using System;

namespace Telreria.TechClient.Mobile.ViewModels;
public class TechAccountDetailsViewModel : AccountDetailsViewModel<UnencryptedTechAccount>
{
    protected async override void LoadItem(bool postUsage = false)
    {
        var credential = App.AppViewModel.ItemsTech.FirstOrDefault(item => item.TechPasswordId == Id);
        if (credential != null)
        {
            Account = credential;
            HasSecondFactor = !string.IsNullOrEmpty(Account?.SecondFactor);
            if (postUsage == true) Account?.PostUsage("view mobile");
            RunTimer(true);
        }
        else
        {
            await Shell.Current.GoToAsync("///User");
        }
    }
}
