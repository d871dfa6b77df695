/*
 * Builds the vault password list: while online it fetches vault leafs, vault data and vault
 * passwords in that order, writing each to its own cache file right after it arrives. Passwords
 * are sorted newest first. On any exception it reloads all three from the cache files and sets
 * InfoIsCached. Selecting an item opens its details page by VaultPasswordId.
 */
using static Telreria.RESTData;
using Telreria;
using Telreria.Unencrypted;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Telreria.TechClient.Mobile.ViewModels;
public class VaultAccountsViewModel : AccountsViewModel<UnencryptedVaultAccount>
{
    public override string PagePath => Consts.MobilePages.Vault;
    public override List<UnencryptedVaultAccount> AllItems { get => App.AppViewModel.ItemsVault; set => App.AppViewModel.ItemsVault = value; }

    public override async Task<List<UnencryptedVaultAccount>> LoadItems()
    {
        List<VaultPassword> credentials = new();
        try
        {
            App.AppViewModel.CentralHost.CheckConnection(true);
            // AccountLeafs is the same property the managed list sets, so whichever list loaded
            // last determines its contents.
            App.AppViewModel.AccountLeafs = (App.AppViewModel.CentralHost.tech.GetLeafsVaults(App.AppViewModel.Keys.RSAWrapper));
            SaveCacheList(Consts.PathForVaultLeafCacheFile, App.AppViewModel.AccountLeafs);
            App.AppViewModel.VaultsData = await App.AppViewModel.CentralHost.RefreshVaultsAsync(App.AppViewModel.Keys.RSAWrapper);
            SaveCacheList(Consts.PathForVaultCacheFile, App.AppViewModel.VaultsData);
            var vaultPasswords = await App.AppViewModel.CentralHost.GetVaultPasswordListAsync(App.AppViewModel.Keys.RSAWrapper);
            credentials = vaultPasswords.OrderByDescending(w => w.CreatedDateTime).ToList();
            // Because each cache is written as soon as its data arrives, a failure partway through
            // leaves the earlier caches refreshed and the later ones unchanged.
            SaveCacheList(Consts.PathForVaultPasswordCacheFile, credentials);
            InfoIsCached = false;
            LastUpdate = DateTime.Now;
        }
        catch (Exception) // This should be network issues or timeout
        {
            // The fallback is keyed on the password cache file alone; the leaf and vault caches
            // are loaded alongside it.
            if (credentials.Count == 0 && File.Exists(Consts.PathForVaultPasswordCacheFile))
            {
                App.AppViewModel.AccountLeafs = LoadCacheList<AccountLeaf>(Consts.PathForVaultLeafCacheFile);
                App.AppViewModel.VaultsData = LoadCacheList<VaultData>(Consts.PathForVaultCacheFile);
                credentials = LoadCacheList<VaultPassword>(Consts.PathForVaultPasswordCacheFile);
                InfoIsCached = true;
            }
        }
        return [.. UnencryptedVaultAccount.FromRestData(credentials)];
    }

    protected override async void OnItemSelected(UnencryptedVaultAccount item)
    {
        if (Shell.Current.CurrentPage is not Views.VaultAccountDetailsPage)
            await Shell.Current.GoToAsync($"VaultDetails?Id={item.VaultPasswordId}");
    }
}
