/*
 * Builds the tech password list: while online it fetches the list from the central host, sorts it
 * newest first and writes it to a cache file. On any exception it falls back to that file and
 * marks the data as cached. AllItems is the shared ItemsTech list, and selecting an item opens its
 * details page by TechPasswordId.
 */
using static Telreria.RESTData;
using Telreria.Unencrypted;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Telreria.TechClient.Mobile.ViewModels;
public class TechAccountsViewModel : AccountsViewModel<UnencryptedTechAccount>
{
    public override string PagePath => Consts.MobilePages.Tech;
    public override List<UnencryptedTechAccount> AllItems { get => App.AppViewModel.ItemsTech; set => App.AppViewModel.ItemsTech = value; }

    public override async Task<List<UnencryptedTechAccount>> LoadItems()
    {
        List<TechPassword> accounts = new();
        try
        {
            App.AppViewModel.CentralHost.CheckConnection(true);
            var acclist = (await App.AppViewModel.CentralHost.tech.GetTechPasswordListAsync(App.AppViewModel.Keys.RSAWrapper));
            accounts = acclist.OrderByDescending(a => a.CreatedDateTime).ToList();
            SaveCacheList(Consts.PathForTechPasswordCacheFile, accounts);
            InfoIsCached = false;
            LastUpdate = DateTime.Now;
        }
        catch (Exception) // This should be network issues or timeout
        {
            // A failure that occurs after the fetch keeps the fetched list; with no cache file
            // present, an empty list is returned.
            if (accounts.Count == 0 && File.Exists(Consts.PathForTechPasswordCacheFile))
            {
                accounts = LoadCacheList<TechPassword>(Consts.PathForTechPasswordCacheFile);
                InfoIsCached = true;
            }
        }
        return [.. UnencryptedTechAccount.FromRestData(accounts)];
    }

    protected override async void OnItemSelected(UnencryptedTechAccount item)
    {
        // Prevents stacking a second details page on top of an open one.
        if (Shell.Current.CurrentPage is not Views.TechAccountDetailsPage)
            await Shell.Current.GoToAsync($"TechDetails?Id={item.TechPasswordId}");
    }
}
