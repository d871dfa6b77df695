/*
 * Backs account list pages. RefreshItems reloads AllItems from the subclass's LoadItems when
 * forced, empty or stale, then FilterItems rebuilds the bound Items collection on the UI
 * dispatcher from AllItems narrowed by SearchText. Static helpers read and write an encrypted JSON
 * cache of a list, and both only act when AllowAccountCaching is set.
 */
using Telreria.Unencrypted;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace Telreria.TechClient.Mobile.ViewModels;


public class AccountCollection<AccountTypeClass> : ObservableCollection<AccountTypeClass>
{
    /// <summary>
    /// Replaces oldItem in place and raises a replace notification. If oldItem is not in the
    /// collection, nothing happens.
    /// </summary>
    public void SetItem(AccountTypeClass oldItem, AccountTypeClass newItem) {
        var idx = IndexOf(oldItem);
        if (idx != -1)
            base.SetItem(idx, newItem);
    }
}

public abstract class AccountsViewModel<AccountTypeClass> : ViewModelBase where AccountTypeClass : UnencryptedAccount
{
    public AccountsViewModel() {
        RefreshItemsCommand = new Command(ForceRefreshItems);
        ItemTapped = new Command<AccountTypeClass>(OnItemSelected);
        SearchTextChangedCommand = new Command(FilterItemsDispatched);
    }

    bool isRefreshing;
    public bool IsRefreshing { get => isRefreshing; set => SetProperty(ref isRefreshing, value); }
    public Command RefreshItemsCommand { get; protected set; }

    string searchText = "";
    public Command SearchTextChangedCommand { get; protected set; }
    public string SearchText { get => searchText; set => SetProperty(ref searchText, value); }

    public Command<AccountTypeClass> ItemTapped { get; protected set; }
    public abstract List<AccountTypeClass> AllItems { get; set; }
    public AccountCollection<AccountTypeClass> Items { get; protected set; } = new();

    protected abstract void OnItemSelected(AccountTypeClass item);

    internal override async Task OnAppearing() {
        // The Tech and Vault pages are stored as the page to restore, and every other path is
        // stored as the Managed page.
        if (PagePath == Consts.MobilePages.Tech || PagePath == Consts.MobilePages.Vault)
            App.AppViewModel.LastPage = PagePath; //for restore
        else
            App.AppViewModel.LastPage = Consts.MobilePages.Managed;
        await RefreshItems();
    }

    public abstract string PagePath { get; }

    public async void ForceRefreshItems() {
        await RefreshItems(true);
    }

    /// <summary>
    /// Search text is lower-cased and trimmed before matching. Blank or whitespace-only text
    /// returns AllItems unfiltered.
    /// </summary>
    public IEnumerable<AccountTypeClass> GetFilteredList() {
        if (!string.IsNullOrWhiteSpace(SearchText))
            return AllItems.Where((a) => a.SearchHashMatchesText(SearchText.ToLower().Trim(), true));
        else
            return AllItems;
    }

    /// <summary>
    /// Refilters only when the text becomes blank, which restores the full list. Other searches go
    /// through SearchTextChangedCommand.
    /// </summary>
    public void SearchBar_TextChanged()
    {
        if (string.IsNullOrWhiteSpace(SearchText))
            FilterItemsDispatched();
    }

    protected DateTime LastUpdate = DateTime.MinValue; //memory value
    public virtual void CheckRefreshItems() { }

    public async Task RefreshItems(bool force = false) {
        // While LastUpdate is still DateTime.MinValue, the age test is always true. Otherwise a
        // fresh list is kept and only CheckRefreshItems runs.
        if (force || AllItems.Count == 0 || LastUpdate.AddMinutes(Consts.RefreshMinutes) < DateTime.Now)
        {
            AllItems = await LoadItems(); //updated cache
            FilterItemsDispatched();//plus filters
        }
        else CheckRefreshItems();

        // IsRefreshing is cleared on both paths, so any refresh indicator bound to it stops.
        IsRefreshing = false;
        OnPropertyChanged(nameof(AllItems));
        OnPropertyChanged(nameof(Items));
    }

    public abstract Task<List<AccountTypeClass>> LoadItems();

    public void FilterItemsDispatched()
    {
        // Does nothing when Application.Current is null. Otherwise Items is rebuilt later on the
        // UI thread, so it may still hold old entries when RefreshItems returns.
        Application.Current?.Dispatcher.Dispatch(() => FilterItems());
    }

    public void FilterItems()
    {
        // Clearing and then adding raises one notification per item rather than a single reset.
        Items.Clear();
        foreach (var item in GetFilteredList()) {
            Items.Add(item);
        }
    }

    protected bool infoIsCached = false;
    public bool InfoIsCached { get => infoIsCached; set => SetProperty(ref infoIsCached, value); }

    protected static string LoadTextFile(string path) => File.ReadAllText(path);

    protected static List<T> LoadCacheList<T>(string path) {
        // A missing file, disabled caching or a null deserialization result all give an empty
        // list.
        if (App.AppViewModel.AllowAccountCaching && File.Exists(path))
            return JSON.Deserialize<List<T>>(App.AppViewModel.Keys.TryDecryptS(LoadTextFile(path), "")) ?? new();
        return new();
    }

    protected static void SaveCacheList<T>(string path, List<T> srcList) {
        if (App.AppViewModel.AllowAccountCaching) {
            // An empty list is never written, so an existing cache file keeps its previous
            // contents.
            if (srcList.Count > 0) {
                if (!Directory.Exists(Consts.PathForCache))
                    Directory.CreateDirectory(Consts.PathForCache);
                try //possible to not be able to write
                { File.WriteAllText(path, App.AppViewModel.Keys.EncryptS(JSON.Serialize(srcList), "Tech")); }
                catch (Exception) { }
            }
        }
    }
}
