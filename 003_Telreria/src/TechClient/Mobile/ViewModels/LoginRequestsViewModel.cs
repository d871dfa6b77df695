/*
 * Fetches login requests from the central host, newest first, and turns them into rows stored in
 * AppViewModel.ItemsLoginRequests; a selected row opens its details page, keyed by domain id.
 */
using static Telreria.RESTData;

using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.ViewModels;
public class LoginRequestsViewModel : AccountsViewModel<LoginRequestRow>
{
    public override string PagePath => "";
    public override List<LoginRequestRow> AllItems { get => App.AppViewModel.ItemsLoginRequests;
        set => App.AppViewModel.ItemsLoginRequests = value;
    }
    public override async Task<List<LoginRequestRow>> LoadItems()
    {
        List<AccountInfoRequest> requests = [];
        try
        {
            App.AppViewModel.CentralHost!.CheckConnection(true);
            List<AccountInfoRequest> list = await App.AppViewModel.CentralHost!.login.GetRequestListAsync(App.AppViewModel.Keys.RSAWrapper);
            // Sorted by the host's request time, descending, so the newest requests come first.
            requests = [.. list.OrderByDescending(a => a.RequestCentralHostDateTime)];
            InfoIsCached = false;
            LastUpdate = DateTime.Now;
            return [.. LoginRequestRow.FromRestData(requests)];
        }
        catch (Exception )
        {
        }
        // If the connection check or the fetch throws, requests is still empty, so an empty list
        // is returned and InfoIsCached and LastUpdate keep their old values.
        return [.. LoginRequestRow.FromRestData(requests)];
    }
    protected override async void OnItemSelected(LoginRequestRow item)
    {
        // Skips navigation when the details page is already current, so it isn't pushed twice.
        if (Shell.Current.CurrentPage is not Views.LoginRequestsDetailsPage)
        {
            await Shell.Current.GoToAsync($"LoginRequestsDetails?Id={item.Domain.DomainId}");
        }
    }
    internal override async Task OnAppearing()
    {
        await RefreshItems(true);
    }
}
