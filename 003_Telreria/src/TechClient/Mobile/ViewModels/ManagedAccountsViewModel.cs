/*
 * Builds the managed accounts list: while online it fetches the account leafs and the account info
 * list from the central host, sorts accounts newest first and writes both to cache files. On any
 * exception it falls back to those cache files and sets InfoIsCached. AllItems is the shared
 * ItemsManaged list that the details view modifies, and CheckRefreshItems copies entries flagged
 * IsChanged into the displayed Items.
 */
using static Telreria.RESTData;
using Telreria.Unencrypted;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Threading.Tasks;

namespace Telreria.TechClient.Mobile.ViewModels;
public class ManagedAccountsViewModel : AccountsViewModel<UnencryptedManagedAccount>
{
    public override string PagePath => Consts.MobilePages.Managed;
    public override List<UnencryptedManagedAccount> AllItems { get => App.AppViewModel.ItemsManaged; set => App.AppViewModel.ItemsManaged = value; }

    public override async Task<List<UnencryptedManagedAccount>> LoadItems()
    {
        List<AccountInfo> accounts = new();
        try
        {
            App.AppViewModel.CentralHost.CheckConnection(true);
            App.AppViewModel.AccountLeafs = App.AppViewModel.CentralHost.tech.GetLeafsAccounts(App.AppViewModel.Keys.RSAWrapper);
            SaveCacheList(Consts.PathForManagedLeafCacheFile, App.AppViewModel.AccountLeafs);
            var acclist = (await App.AppViewModel.CentralHost.tech.GetAccountInfoListAsync(App.AppViewModel.Keys.RSAWrapper));
            // Newest CreatedDateTime comes first, and the cache is saved in that order.
            accounts = acclist.OrderByDescending(a => a.CreatedDateTime).ToList();
            SaveCacheList(Consts.PathForManagedPasswordCacheFile, accounts);
            InfoIsCached = false;
            LastUpdate = DateTime.Now;

        }
        catch (Exception) // This should be network issues or timeout
        {
            // If the failure occurs after the list was fetched, for example while writing the
            // cache, the fetched accounts are kept and the cache is not read. If the password
            // cache file is missing, an empty list is returned.
            if (accounts.Count == 0 && File.Exists(Consts.PathForManagedPasswordCacheFile))
            {
                App.AppViewModel.AccountLeafs = LoadCacheList<AccountLeaf>(Consts.PathForManagedLeafCacheFile);
                accounts = LoadCacheList<AccountInfo>(Consts.PathForManagedPasswordCacheFile);
                InfoIsCached = true;
            }
        }
        return [.. UnencryptedManagedAccount.FromRestData(accounts)];
    }

    protected override async void OnItemSelected(UnencryptedManagedAccount item)
    {
        // Prevents a second details page from being pushed when one is already on screen.
        if (Shell.Current.CurrentPage is not Views.ManagedAccountDetailsPage)
            await Shell.Current.GoToAsync($"ManagedDetails?Id={item.DomainId}");
    }

    public override void CheckRefreshItems()
    {
        AllItems.ForEach(allItem =>
        {
            // The flag is cleared before the lookup, so each change is applied once; flagged
            // entries that are not in Items are skipped but still lose their flag.
            if (allItem.IsChanged) {
                allItem.IsChanged = false;
                var item = Items.FirstOrDefault(item => item.DomainId == allItem.DomainId);
                if (item != null) Items.SetItem(item, allItem);
            }  
        });
        OnPropertyChanged("Items");
    }
}
