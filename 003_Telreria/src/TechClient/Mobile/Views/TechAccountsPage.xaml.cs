using Microsoft.Maui.Controls;
using Telreria.TechClient.Mobile.ViewModels;

namespace Telreria.TechClient.Mobile.Views
{
    public partial class TechAccountsPage : ContentPage
    {
        public TechAccountsPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // BindingContext is created in XAML; the null check covers a replaced context.
            var vm = BindingContext as TechAccountsViewModel;
            vm?.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            Unfocus();
            base.OnDisappearing();
        }

        /// <summary>
        /// Fires on every keystroke, while the XAML SearchCommand fires only on submit.
        /// </summary>
        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            var vm = BindingContext as TechAccountsViewModel;
            vm?.SearchBar_TextChanged();
        }
    }
}
