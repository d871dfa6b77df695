/*
 * Forwards page appearing and disappearing events to the binding context whenever it is the
 * matching account details view model, so that model can react to the page becoming visible or
 * hidden.
 */
using Microsoft.Maui.Controls;

namespace Telreria.TechClient.Mobile.Views
{
    public class AccountsDetailsPage<AccountDetailsViewModelClass, AccountTypeClass> : ContentPage
               where AccountDetailsViewModelClass : ViewModels.AccountDetailsViewModel<AccountTypeClass>
               where AccountTypeClass : Telreria.Unencrypted.UnencryptedAccount
    {
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A null or differently typed binding context fails this match and is skipped
            // silently.
            if (BindingContext is AccountDetailsViewModelClass vm)
                vm.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // Runs before the view model is told the page is disappearing.
            Unfocus();   // this forces the focused element to release focus

            base.OnDisappearing();

            if (BindingContext is AccountDetailsViewModelClass vm)
                vm.OnDisappearing();
        }
    }
}
