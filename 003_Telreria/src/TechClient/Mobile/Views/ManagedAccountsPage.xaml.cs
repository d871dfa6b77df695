/*
 * A MAUI page that hands its appearing and search-text events to the view model in its binding
 * context, and drops input focus as it leaves the screen.
 */
using Microsoft.Maui.Controls;
using Telreria.TechClient.Mobile.ViewModels;
using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.Views
{
    public partial class ManagedAccountsPage : ContentPage
    {
        public ManagedAccountsPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The "as" cast yields null when no such view model is bound, so the call below is
            // skipped rather than throwing.
            var vm = BindingContext as ManagedAccountsViewModel;
            vm?.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // Clears focus from any focused control on the page before it goes away.
            Unfocus();
            base.OnDisappearing();
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            var vm = BindingContext as ManagedAccountsViewModel;
            vm?.SearchBar_TextChanged();
        }
    }
}
