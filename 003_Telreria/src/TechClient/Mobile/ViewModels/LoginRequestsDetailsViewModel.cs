using Microsoft.Maui.Controls;

namespace Telreria.TechClient.Mobile.ViewModels
{
    using Telreria.Unencrypted;

    using static Consts;

    /// <summary>
    /// Detail page for one login request, sending an approved or denied reply to the central host.
    /// </summary>
    public class LoginRequestsDetailsViewModel : AccountDetailsViewModel<LoginRequestRow>
    {
        public Command Approve { get; }
        public Command Deny { get; }
        // annoying casting for setting domain - also only slightly different than other account info requests
        bool showDomainDetails = false;
        public bool ShowDomainDetails { get => showDomainDetails; set => SetProperty(ref showDomainDetails, value); }

        public LoginRequestsDetailsViewModel()
        {
            Approve = new Command(OnApprove);
            Deny = new Command(OnDeny);
        }
        protected override async void LoadItem(bool postUsage = false)
        {
            // Requests are looked up by Domain.DomainId, so two requests with the same domain
            // resolve to the first one.
            var item = App.AppViewModel.ItemsLoginRequests.FirstOrDefault(x => x.Domain.DomainId == Id);
            if (item != null)
            {
                Account = item;
                // Domain details are shown only when the request targets a different domain than
                // its source.
                ShowDomainDetails = item.Domain.DomainId != item.ToDomain.DomainId;
            }
            else { await Shell.Current.GoToAsync("///LoginRequests"); }
        }
        async void OnApprove()
        {
            if (Account == null)
                return;
            // check if item is in list; without the asked-for managed account there are no credentials to send
            if (Account.ToManaged == null || App.AppViewModel.ItemsLoginRequests.FindIndex(x => x.Domain.DomainId == Account.Domain.DomainId) == -1)
                return;
            // Credentials are encrypted with the requester's public key so only the requester can
            // read them.
            var rsa = new RSA() { PublicKey = Account.RequestPublicKey };
            var request = Account.Original;
            // write over request and encrypt with request's public key
            request.EncryptedUserName = rsa.EncryptS(Account.ToManaged.UserName);
            request.EncryptedPassword = rsa.EncryptS(Account.ToManaged.Password);
            request.Status = AccountInfoRequestStatus.approved;
            App.AppViewModel.CentralHost!.login.PutRequestReply(App.AppViewModel.Keys.RSAWrapper, request);
            // post to database
            // go back to request list
            await Shell.Current.GoToAsync("///LoginRequests");
        }
        async void OnDeny()
        {
            if (Account == null)
                return;
            // check if item is in list
            if (App.AppViewModel.ItemsLoginRequests.FindIndex(x => x.Domain.DomainId == Account.Domain.DomainId) == -1)
                return;
            var request = Account.Original;
            // write over request
            request.EncryptedUserName = "nope";
            request.EncryptedPassword = "nope";
            request.Status = AccountInfoRequestStatus.denied;
            App.AppViewModel.CentralHost!.login.PutRequestReply(App.AppViewModel.Keys.RSAWrapper, request);
            // post to database
            // go back to request list
            await Shell.Current.GoToAsync("///LoginRequests");
        }
    }
}
