/*
 * Loads the shell layout, binds it to the shared App.AppViewModel, and registers route names for
 * the setup and detail pages so navigation can reach them by string, for example "TechDetails"
 * opens TechAccountDetailsPage.
 */
using Telreria.TechClient.Mobile.Views;

namespace Telreria.TechClient.Mobile
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
            BindingContext = App.AppViewModel;

            Routing.RegisterRoute("Setup", typeof(SetupPage));
            Routing.RegisterRoute("ManagedDetails", typeof(ManagedAccountDetailsPage));
            Routing.RegisterRoute("TechDetails", typeof(TechAccountDetailsPage));
            Routing.RegisterRoute("VaultDetails", typeof(VaultAccountDetailsPage));
            Routing.RegisterRoute("LoginRequestsDetails", typeof(LoginRequestsDetailsPage));
            Routing.RegisterRoute("StringDetails", typeof(StringDetailsPage));
        }
    }
}
