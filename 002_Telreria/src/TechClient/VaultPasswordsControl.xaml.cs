/*
 * Shows the vault password accounts in a sortable, filterable WPF data grid next to a folder tree,
 * and handles viewing, sending, copying, editing and uploading those credentials. A refresh first
 * cancels any key update still running. It then loads leaves, vaults and passwords from the
 * server, or from the cache files if that fails, and merges them into VM.AccountsDict by
 * VaultPasswordId, removing entries the server no longer returns. After rebuilding the tree it
 * starts UpdateAccounts. That method decrypts each vault key into MainWindow.VaultKeys and then
 * recomputes every account's search hash and user name on background tasks, applying results
 * through Progress callbacks. VM.VaultData and VM.AccountsDict are shared with those tasks, so
 * snapshots and merges take the static UnfilteredAccountInfoLock. Each online refresh also starts
 * a background AutoShare round that answers other techs' vault-key requests.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Telreria.Unencrypted;

namespace Telreria.TechClient;

public partial class VaultPasswordsControl : RSDataGridInterface<UnencryptedVaultAccount>
{
    // Custom RoutedCmd
    public static RoutedCommand Refresh = new("Refresh", typeof(VaultPasswordsControl), new InputGestureCollection() { new KeyGesture(Key.F5) });
    /// <summary>
    /// Prefix for every persisted option key of this tab, giving keys such as "VaultTab_SortColumn"
    /// and "VaultTab_TreeViewWidth".
    /// </summary>
    protected override string OptionPrefix => "VaultTab";
    /// <summary>
    /// Static, so one lock covers every instance of this control; it guards VM.AccountsDict and
    /// VM.VaultData while they are merged or copied into snapshots.
    /// </summary>
    static object UnfilteredAccountInfoLock = new object();
    /// <summary>
    /// 0 means idle and 1 means a round is running; FulfillAutoShareRequests sets it with
    /// Interlocked.Exchange and its background task's finally block resets it to 0.
    /// </summary>
    private int autoShareRunning; // Interlocked guard: at most one AutoShare pass at a time
    /// <summary>
    /// Token source of the UpdateAccounts run now in flight; UpdateAccountsBegin replaces it and
    /// UpdateAccountsEnd cancels it.
    /// </summary>
    private CancellationTokenSource? updateAccountsTokenSource;
    public VaultPasswordsViewModel VM { get; set; }

    public List<UnencryptedVaultAccount> PollingAccounts { get; set; } = [];
    /// <summary>
    /// Row selected at the last selection update, used to tell when the selection moves to a
    /// different row so revealed details can be closed.
    /// </summary>
    UnencryptedVaultAccount? WasSelected = null;


    /// <summary>
    /// VaultPasswordId to reselect after a refresh; -1 means none, and only ids above 0 are
    /// restored.
    /// </summary>
    int SelectedBeforeRefresh = -1;

    public VaultPasswordsControl()
    {
        // The view model is built first so the flags taken from MainWindow (one-time share,
        // export) are set before InitializeComponent creates the named grid columns used just
        // below.
        VM = new() 
        { 
            ShowOneTimeShare = MainWindow.AllowOneTimeShare, 
            ShowPasswordExport = MainWindow.AllowPasswordExportVault 
        };

        InitializeComponent();
        // Name is the default sort column; SaveSortColumn falls back to this entry whenever a
        // clicked column has no matching entry.
        DefaultSortColumn = new AccountInfoColumn<UnencryptedVaultAccount>() { column = DataGridColumnName, name = "Name", comparator = (x, y) => AccountInfoColumn<UnencryptedVaultAccount>.DefaultCompare(x.Name, y.Name) };
        SortedColumn = DefaultSortColumn;
        // The column list must exist before LoadOptionsFromPreviousExit, which receives it to
        // restore stored order and sort; each entry pairs a grid column with its persisted name
        // and a comparator.
        AccountInfoColumns = [
            DefaultSortColumn,
            new AccountInfoColumn<UnencryptedVaultAccount>() { column = DataGridColumnSite, name = "Site", comparator = (x, y) => AccountInfoColumn<UnencryptedVaultAccount>.DefaultCompare(x.Site, y.Site) },
            new AccountInfoColumn<UnencryptedVaultAccount>() { column = DataGridColumnDescription, name = "Description", comparator = (x, y) => AccountInfoColumn<UnencryptedVaultAccount>.DefaultCompare(x.Description, y.Description) },
            new AccountInfoColumn<UnencryptedVaultAccount>() { column = DataGridColumnUserName, name = "UserName", comparator = (x, y) => AccountInfoColumn<UnencryptedVaultAccount>.DefaultCompare(x.UserName, y.UserName) },
            new AccountInfoColumn<UnencryptedVaultAccount>() { column = DataGridColumnLastChanged, name = "LastChanged", comparator = (x, y) => AccountInfoColumn<UnencryptedVaultAccount>.DefaultCompare(x.LastChanged, y.LastChanged) },
        ];
        CommandBindings.Add(new CommandBinding(Refresh, ButtonRefresh_Click));

        // Clears the status label, then restores saved options, then sets button and menu
        // enablement for the (empty) initial selection.
        SetMessage("");
        LoadOptionsFromPreviousExit();
        UpdateSelectedRowDependents();
    }

    /// <summary>
    /// Called after the grid has sorted, so column.SortDirection already holds the new direction; a
    /// null direction is treated as Ascending and written back to the column so the grid arrow
    /// matches the stored state.
    /// </summary>
    private void SaveSortColumn(DataGridColumn column)
    {
        // SortedColumn is only a projection of changes to column.SortDirection that happen to it.sortDirection
        SortedColumn = AccountInfoColumns.DefaultIfEmpty(DefaultSortColumn).FirstOrDefault(c => c.column == column) ?? DefaultSortColumn;
        SortedDirection = column.SortDirection ?? ListSortDirection.Ascending;
        if (column.SortDirection != SortedDirection)
            column.SortDirection = SortedDirection;
        if (SortedColumn == null)
        {
            MainWindow.LogMessage($"SortedColumn invalid: {column} / {SortedColumn}.", BasicLogger.LogLevels.Debug);
            return;
        }

        // I could just force SortedColumn to have this precise column, thus changing model, but this is more generic, and alot less headache
        SortedColumn.column.SortDirection = SortedDirection;
        // Persists the direction as the word "Ascending" or "Descending" and the column by its
        // entry name, e.g. "Site", for the next start.
        MainWindow.Options.SetOption(OptionPrefix + "_SortDirection", (SortedDirection == ListSortDirection.Descending ? "Descending" : "Ascending"), true);
        MainWindow.Options.SetOption(OptionPrefix + "_SortColumn", SortedColumn.name, true);
    }

    public override void SaveSpecialOptions()
    {
        // Only a positive, non-NaN width is stored, so a tree panel that is collapsed or not yet
        // laid out (width 0) never overwrites a good saved width.
        if (!double.IsNaN(TreeViewDock.ActualWidth) && TreeViewDock.ActualWidth > 0)
            MainWindow.Options.SetOption(OptionPrefix + "_TreeViewWidth", TreeViewDock.ActualWidth, false);
    }

    public override void SaveBeforeExit()
    {
        SaveBeforeExit(AccountInfoColumns);
    }

    protected override void LoadSortColumn()
    {
        LoadSortColumn(ref AccountInfoColumns, ref DefaultSortColumn, ref SortedColumn, ref SortedDirection);
    }

    protected override void LoadColumnIndexOption(DataGridColumn column, string name)
    {
        LoadColumnIndexOption(DataGridUsernamesPasswords, column, name);
    }

    protected override void LoadOptionsFromPreviousExit()
    {
        LoadOptionsFromPreviousExit(ref AccountInfoColumns);
    }

    protected override void LoadSpecialOptions()
    {
        double storedTreeViewWidth = MainWindow.Options.GetOptionDouble(OptionPrefix + "_TreeViewWidth");
        // Mirrors SaveSpecialOptions: a missing or zero stored width leaves the view model's
        // default untouched.
        if (!double.IsNaN(storedTreeViewWidth) && storedTreeViewWidth > 0)
            VM.TreeViewWidth = storedTreeViewWidth;
    }

    /// <summary>
    /// Refetches only the vault list, writes it to the cache file and rebuilds VM.VaultData as
    /// fresh VaultData objects; returns those objects, or an empty list after logging if any step
    /// throws.
    /// </summary>
    public List<VaultData> ForceUpdateVaultData()
    {
        try
        {
            MainWindow.TechIDHost.CheckConnection(true);
            VM.Vaults = MainWindow.TechIDHost.GetVaultList(MainWindow.Keys.RSAWrapper);
            SaveCacheListCCP(Consts.PathForVaultCacheFile, VM.Vaults);
            VM.VaultData = new RSObservableDictionary<VaultData>(VM.Vaults.Select(v => new VaultData(v)));
            return [.. VM.VaultData.Values];
        }
        catch (Exception ex)
        {
            MainWindow.LogMessage($"Failed to force Vault Data update: {ex.Message}.", BasicLogger.LogLevels.Unspecified); 
        }
        return [];
    }

    /// <summary>
    /// Fetches leaves, vaults and passwords in that order, caching each list right after it
    /// arrives, and returns the password list with VaultName filled from the vault list.
    /// </summary>
    private List<RESTData.VaultPassword> LoadPasswords()
    {
        MainWindow.LogMessage($"Run: VaultPasswordsControl.LoadPasswords {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
        List<RESTData.VaultPassword> vp = [];
        try
        {
            MainWindow.LogMessage("Vault Passwords Refreshing", BasicLogger.LogLevels.Unspecified);
            MainWindow.TechIDHost.CheckConnection(true);
            MainWindow.AccountLeafsVault = MainWindow.TechIDHost.tech.GetLeafsVaults(MainWindow.Keys.RSAWrapper);
            SaveCacheListCCP(Consts.PathForVaultLeafCacheFile, MainWindow.AccountLeafsVault);
            VM.Vaults = MainWindow.TechIDHost.GetVaultList(MainWindow.Keys.RSAWrapper);
            SaveCacheListCCP(Consts.PathForVaultCacheFile, VM.Vaults);
            // Passwords are decrypted with both the tech keys and the current vault key ring, so
            // the key ring filled by a previous UpdateAccounts affects what comes back here.
            vp = MainWindow.TechIDHost.GetVaultPasswordList(MainWindow.Keys, MainWindow.VaultKeys);
            SaveCacheListCCP(Consts.PathForVaultPasswordCacheFile, vp);
            VM.IsOnline = true;
            VM.InfoIsCached = false;
        }
        catch (Exception ix)
        {
            MainWindow.LogMessage($"Failed loading Vault Passwords: {ix.Message}.", BasicLogger.LogLevels.Unspecified);
            // we could check if a connection is alive and if not cal CheckReLogin(), but the checks in TechIDHost force a re-login anyway
            if (vp.Count == 0)
            {
                MainWindow.AccountLeafsVault = LoadCacheListCCP<RESTData.AccountLeaf>(Consts.PathForVaultLeafCacheFile);
                VM.Vaults = LoadCacheListCCP<RESTData.Vault>(Consts.PathForVaultCacheFile);
                vp = LoadCacheListCCP<RESTData.VaultPassword>(Consts.PathForVaultPasswordCacheFile);
                MainWindow.LogMessage("Run: VaultPasswordsControl.LoadPasswords showing cached info", BasicLogger.LogLevels.Unspecified);
            }
            VM.IsOnline = false;
            VM.InfoIsCached = true;
        }
        // Rebuilt from whichever vault list is current, live or cached, so the name lookup below
        // and later key loading match the passwords just returned.
        VM.VaultData = new RSObservableDictionary<VaultData>(VM.Vaults.Select(v => new VaultData(v)));
        foreach (RESTData.VaultPassword p in vp)
        {
            // A password whose VaultId is not in the vault list keeps whatever VaultName it
            // already had.
            if (VM.VaultData.TryGetValue(p.VaultId, out var data))
                p.VaultName = data.Vault.Name;
        }

        return vp;
    }

    /// <summary>
    /// Refreshes the grid and tree from LoadPasswords while keeping the selection and tree search
    /// text. alwaysRefresh forces the reload even when the control is hidden, and
    /// newAccountToSelect overrides which row is reselected.
    /// </summary>
    public override void RefreshAccountInfo(bool alwaysRefresh = false, int newAccountToSelect = -1)
    {
        if (!MainWindow.CanShowVaultPasswordTab)
            MainWindow.LogMessage("VaultPasswordsControl: not refreshing because tab is hidden by management.", BasicLogger.LogLevels.Debug);
        // The tree search text is cleared while the tree is rebuilt and put back afterwards, but
        // only if it was non-empty.
        string tsContentBeforeRefresh = VM.TreeSearchText;
        VM.TreeSearchText = "";

        // An explicit newAccountToSelect wins; otherwise the current row's id is used. For
        // example, -1 with row 42 selected gives 42, and 118 gives 118 regardless of the
        // selection.
        SelectedBeforeRefresh = newAccountToSelect == -1 ? VM.SelectedAccount?.VaultPasswordId ?? -1 : newAccountToSelect;
        UnencryptedVaultAccount? foundSelected;

        try
        {
            // The early exit still lands on the selection restore and UpdateAccountsBegin below,
            // because those lines sit after the try block.
            if (!alwaysRefresh && !IsVisible)
                goto RestoreAfterRefresh;
            MainWindow.LogMessage($"Refreshing Vault Passwords at {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
            // Cancels the running key and search-hash update before the dictionary is rewritten;
            // UpdateAccountsBegin at the end starts a new one over the merged data.
            UpdateAccountsEnd();
            lock (UnfilteredAccountInfoLock)
            {
                // Mark and sweep: every existing entry is flagged dirty, the loop below updates or
                // adds the entries the server returned, and the sweep then removes every entry
                // still flagged.
                foreach (var p in VM.AccountsDict)
                    p.Value.IsDirty = true;

                foreach (RESTData.VaultPassword p in LoadPasswords())
                {
                    if (VM.AccountsDict.TryGetValue(p.VaultPasswordId, out var f))
                    {
                        // this is necessary because if we change the object it won't notify the GUI
                        // of having changed. We might also just add a hasChanged member to our objects
                        // and use that as a signal.
                        f.UpdateFromRest(p);
                    }
                    else
                    {
                        // An id not yet in the dictionary becomes a new row; existing rows are
                        // updated in place so bound UI keeps the same object.
                        VM.AccountsDict.Add(new UnencryptedVaultAccount(p));
                    }
                }
                // delete old/missing users
                foreach (int k in VM.AccountsDict.Keys)
                {
                    if (VM.AccountsDict[k].IsDirty)
                        VM.AccountsDict.Remove(k);
                }


                // The tree is rebuilt from MainWindow.AccountLeafsVault, which LoadPasswords has
                // just set from the server or the cache.
                VM.ComputeTree(MainWindow.AccountLeafsVault);
            }
            // The status label says whether cached data is shown or caching is disabled, and is
            // cleared when the data is live.
            if (VM.InfoIsCached)
            {
                if (MainWindow.AllowAccountCaching)
                    LabelRemainingSeconds.Text = $"cached account{Environment.NewLine}data shown";
                else
                    LabelRemainingSeconds.Text = "offline cache disabled";
            }
            else
                LabelRemainingSeconds.Text = "";

            // Runs after the merge so the AutoShare round sees the VaultData just rebuilt; it
            // returns at once when the data is offline or cached.
            FulfillAutoShareRequests();
        }
        catch (Exception ex)
        {
            // Errors are logged and shown in a dialog, but the restore steps below still run so
            // the grid is re-sorted and updating restarts.
            MainWindow.LogMessage($"Error in VaultPasswordsControl.RefreshAccountInfo: {ex.Message} {ex.StackTrace}.");
            MessageBox.Show("Error in VaultPasswordsControl.RefreshAccountInfo: " + ex.Message + " " + ex.StackTrace);
        }
    // Reached both after a full refresh and from the early exit for a hidden control.
    RestoreAfterRefresh:
        if (SelectedBeforeRefresh > 0 && VM.AccountsDict.TryGetValue(SelectedBeforeRefresh, out foundSelected))
            VM.SelectedAccount = foundSelected;
        if (!string.IsNullOrEmpty(tsContentBeforeRefresh))
            VM.TreeSearchText = tsContentBeforeRefresh;

        // Re-sorts, refreshes the selection-dependent flags, then starts the background key and
        // search-hash update over the current dictionary.
        SortDataGrid();
        UpdateSelectedRowDependents();
        UpdateAccountsBegin();
    }

    // AutoShare: Shared vaults (all admins) act as key-share request queues. An admin 
    // holds the vault's private key and answers requests for their own techs by encrypting
    // that key to the requester's public key. RestAdmin/PS only:: A plain Tech cannot decrypt
    // the target vault's EncryptedPrivateKey, so TryDecryptS returns null and we skip the vault.
    // The round is idempotent - rows are deleted by the client once a new client is able to 
    // decrypt the vault key
    private void FulfillAutoShareRequests()
    {
        // Requests are answered only from live data; cached vault keys are never sent out.
        if (!VM.IsOnline || VM.InfoIsCached)
            return;
        // Interlocked.Exchange returns the previous value, so a 1 means another round already
        // holds the flag.
        if (Interlocked.Exchange(ref autoShareRunning, 1) == 1)
            return; // a round is already running. Don't stack
        // decryption of each shared vault key is cheap, but the N remote RSA
        // encrypts + POST batch are not. Run the whole round in the background.
        Dictionary<int, string> encryptedVaultKeys;
        // Copies vault id to encrypted private key for shared vaults under the lock, so the
        // background task never touches VM.VaultData.
        lock (UnfilteredAccountInfoLock)
        {
            encryptedVaultKeys = VM.VaultData.Values.Where(vd => vd.IsShared)
                .ToDictionary(vd => vd.Id, vd => vd.EncryptedPrivateKey);
        }

        // The keys are captured here so the whole background round uses the same key object even
        // if MainWindow.Keys is later replaced.
        KeysAES techKeys = MainWindow.Keys;
        _ = Task.Run(() =>
        {
            try
            {
                // The callback turns a vault id into an RSA holding that vault's decrypted private
                // key, or null when the vault is not in the snapshot or its key does not decrypt
                // to a non-empty string; the call returns how many keys were provided.
                int provided = MainWindow.TechIDHost.vault.FulfillAutoShareRequests(
                  techKeys.RSAWrapper,
                  techKeys.RSA,
                  vaultId =>
                  {
                      // we only hold org keys for vaults we can decrypt
                      if (!encryptedVaultKeys.TryGetValue(vaultId, out var encPriv) ||
                          techKeys.TryDecryptS(encPriv, "") is not string priv ||
                          string.IsNullOrEmpty(priv))
                          return null;

                      return new RSA() { PrivateKey = priv };
                  },
                  (message, level) => MainWindow.LogMessage(message, level));
                if (provided > 0)
                    MainWindow.LogMessage($"AutoShare: provided {provided} vault key(s) to other techs.");
            }
            catch (Exception ex)
            {
                MainWindow.LogMessage($"AutoShare: failed: {ex.Message}.", BasicLogger.LogLevels.Warning);
            }
            finally
            {
                // Reset in finally so a failed round does not block every later round.
                System.Threading.Interlocked.Exchange(ref autoShareRunning, 0);
            }
        });
    }

    // Calls out to LoadAndReturnVaultKey that returns (vaultKeyIsLoaded, decryptedKey)
    // and stores the key in the vault data if it isn't loaded yet.
    public bool LoadVaultKey(int vaultID)
    {
        // Returns true at once when the key is already in place; otherwise it passes the decrypted
        // key, which may be null, to SetLoadedPrivateKey and returns its result. An unknown vault
        // id gives false.
        if (VM.VaultData.TryGetValue(vaultID, out var vd))
        {
            (bool loaded, string loadedPrivateKey) = LoadAndReturnVaultKey(vaultID);
            if (loaded)
                return loaded;
            return vd.SetLoadedPrivateKey(loadedPrivateKey, ref MainWindow.VaultKeys);
        }
        return false;
    }

    /// <summary>
    /// Returns (true, key) when the vault already holds a key that the ring contains under
    /// "Vault{id}" and "{id}" (for vault 7: "Vault7" and "7"). Returns (false, decrypted) for a
    /// shared vault whose encrypted key decrypts to a non-empty string, and (false, null)
    /// otherwise. It only reads state, so it can run on a background task.
    /// </summary>
    public (bool, string?) LoadAndReturnVaultKey(int vaultID)
    {
        if (VM.VaultData.TryGetValue(vaultID, out var vd))
        {
            if (!string.IsNullOrEmpty(vd.PrivateKey) && MainWindow.VaultKeys.HasExactKey(vd.PrivateKey, $"Vault{vd.Vault.VaultId}", $"{vd.Vault.VaultId}"))
            {
                // the path where we already have it, and don't need to overwrite
                return (true, vd.PrivateKey);
            }

            // Only shared vaults carry an encrypted private key this client tries to decrypt;
            // other vaults fall through to (false, null).
            if (vd.IsShared)
            {
                if (MainWindow.Keys.TryDecryptS(vd.Vault.EncryptedPrivateKey, "") is string decrypted)
                {
                    if (!string.IsNullOrEmpty(decrypted))
                        return (false, decrypted);
                    MainWindow.LogMessage($"Failed to decrypt vault key for ${vd.Vault.VaultId}/{vd.Vault.Name}.", BasicLogger.LogLevels.Debug);
                }
            }
        }
        return (false, null);
    }

    protected void UpdateAccountsBegin()
    {
        // The running update checks the cancellation token and stops as soon as it notices.
        updateAccountsTokenSource?.Dispose();
        // The lambda reads the token from this field when the dispatched call runs.
        updateAccountsTokenSource = new CancellationTokenSource();
        CallDispatched(Dispatcher, () => UpdateAccounts(updateAccountsTokenSource.Token));
    }

    protected void UpdateAccountsEnd()
    {
        // Only signals; the running UpdateAccounts notices at its next per-item check, so one
        // vault or account may still be processed after this call.
        updateAccountsTokenSource?.Cancel();
    }

    /// <summary>
    /// Runs in two background passes: it loads each vault key into the ring, then recomputes search
    /// hashes and user names, which depend on those keys. Each pass works on a snapshot taken under
    /// the lock, and results are applied through Progress callbacks.
    /// </summary>
    protected async void UpdateAccounts(CancellationToken? updateAccountsCancellationToken)
    {
        // First we loop through all vaults and load their keys

        Progress<(VaultData, string?)> UpdateVaultProgress = new((newData) =>
        {
            // Progress posts this callback to the synchronization context that was current when
            // the Progress was created, so key ring writes happen there rather than on the worker
            // task.
            _ = newData.Item1.SetLoadedPrivateKey(newData.Item2, ref MainWindow.VaultKeys);
        });

        // The ring is emptied before the pass, so it holds only keys that this run loads.
        MainWindow.VaultKeys.ClearKeyRing();

        // We lock access to the VaultData here, and release it after we have a in memory copy of the values
        List<VaultData> accountsSnapshot;
        lock (UnfilteredAccountInfoLock)
        {
            accountsSnapshot = [.. VM.VaultData.Values];
        }

        await Task.Run(() =>
        {
            foreach (VaultData vd in accountsSnapshot)
            {
                // Cancelling here only leaves the vault pass; the account pass that follows checks
                // the same token first and returns without its final report.
                if (updateAccountsCancellationToken is not null && updateAccountsCancellationToken.Value.IsCancellationRequested)
                    break;

                (bool isLoaded, string? pKey) = LoadAndReturnVaultKey(vd.Id);
                // Keys already loaded are not reported again; every other result, including a null
                // key, is handed to SetLoadedPrivateKey.
                if (!isLoaded)
                    ((IProgress<(VaultData, string?)>)UpdateVaultProgress).Report((vd, pKey));
            }
        });


        // Now that we have all the vault keys loaded, we can loop through the accounts
        Progress<(UnencryptedVaultAccount?, List<string>?, string?)> UpdateAccountProgress = new((newData) =>
        {
            // The null account is the end-of-run sentinel; the grid's items are refreshed once
            // rather than after every account.
            if (newData.Item1 is null)
            {
                // When the account is null, we're done with our update, so we can refresh the collectionview
                CallDispatched(Dispatcher, new Action(() =>
                {
                    DataGridUsernamesPasswords.Items.Refresh();
                }));
                return;
            }
            // The shared state is rechecked before the search hash and user name are stored, since
            // both depend on the keys loaded in the first pass.
            newData.Item1.CheckIfVaultPasswordIsShared();
            newData.Item1.SearchHash = newData.Item2;
            newData.Item1.OverrideSetUserName(newData.Item3);
        });

        List<UnencryptedVaultAccount> vaultAccountsSnapshot;
        lock (UnfilteredAccountInfoLock)
        {
            vaultAccountsSnapshot = [.. VM.AccountsDict.Values];
        }

        await Task.Run(() =>
        {
            // This pass walks a snapshot of VM.AccountsDict.Values taken under the lock, like the
            // vault pass above.
            foreach (var ui in vaultAccountsSnapshot)
            {
                // Returning here skips the final null report, so a cancelled run does not refresh
                // the grid; the run that replaced it does.
                if (updateAccountsCancellationToken is not null && updateAccountsCancellationToken.Value.IsCancellationRequested)
                    return;

                (var searchHash, var uname) = ui.GetUpdatedSearchHashAndUserName(MainWindow.VaultKeys);
                ((IProgress<(UnencryptedVaultAccount?, List<string>?, string?)>)UpdateAccountProgress).Report((ui, searchHash, uname));
            }
            // null as a signal of being finished.
            ((IProgress<(UnencryptedVaultAccount?, List<string>?, string?)>)UpdateAccountProgress).Report((null, [], null));
        });
    }

    protected override void SortDataGrid()
    {
        // Reapplies the stored sort column and direction, with the Name column passed as the
        // fallback.
        SortDataGrid(DataGridUsernamesPasswords, SortedColumn.column, ref SortedDirection, ref DefaultSortColumn.column);
    }

    protected override void ApplySearchFilters(bool clearWindowTitles = true)
    {
        // Returns when the grid is not yet created, so events raised before InitializeComponent
        // finishes are ignored.
        if (DataGridUsernamesPasswords is null)
            return;

        if (clearWindowTitles)
        {
            // Window-title matching is dropped unless the caller keeps it; the search box
            // placeholder then shows whether it is still active.
            WindowTitles.Clear();
            IsWindowTitleSearchActive = false;
        }

        VM.SearchBoxPlaceholderText = IsWindowTitleSearchActive ? Consts.WindowsSearchActiveString : "";

        // Selection is reset on Refresh()
        int sa = VM.SelectedAccountId ?? -1;
        if (DataGridUsernamesPasswords.ItemsSource is not null)
            CollectionViewSource.GetDefaultView(DataGridUsernamesPasswords.ItemsSource).Refresh();
       
        if (sa > -1 && (!VM.SelectedAccountId.HasValue || VM.SelectedAccountId.Value == -1))
            VM.SelectedAccountId = sa; // reset selection which we blew away by calling Refresh

        UpdateSelectedRowDependents();
    }

    /// <summary>
    /// Filter handler for the grid's collection view: items that are not vault accounts are
    /// rejected, all others go through FilterAccountInfoListBool.
    /// </summary>
    private void FilterCredentialList(object sender, FilterEventArgs e)
    {
        e.Accepted = e.Item is UnencryptedVaultAccount ua && FilterAccountInfoListBool(ua);
    }
    /// <summary>
    /// Checks in order: hidden accounts unless hidden ones are shown, the selected tree branch, the
    /// search box text, then window titles. The first failing check rejects the row.
    /// </summary>
    private bool FilterAccountInfoListBool(UnencryptedVaultAccount uai)
    {
        if (uai.IsHidden && !VM.ShowHiddenAccounts)
            return false;
        var selectedPath = (AccountTree.SelectedItem as AccountNode)?.Path ?? string.Empty;
        if (!AccountIsOnBranch(selectedPath, uai.AccountLeaf))
            return false;

        if (!string.IsNullOrWhiteSpace(VM.SearchText))
        {
            // The search text is lower-cased and trimmed before matching against the search
            // hash and user name, so surrounding spaces and capitals never matter.
            if (!uai.SearchHashMatchesText(VM.SearchText.ToLower().Trim(), includeUserName: true))
                return false;
        }

        // With no window titles every remaining row passes; otherwise the account's search hash
        // must match one of the titles.
        return WindowTitles.Count == 0 || uai.SearchTextMatchesHash(WindowTitles);
    }

    /// <summary>
    /// Leaves escape dots as "\." and these are turned back into "." before comparing. With the
    /// root node or an empty path selected every account passes; otherwise the leaf must start with
    /// the path, e.g. "Servers\.Web" becomes "Servers.Web" and passes for path "Servers". An empty
    /// leaf passes only in the first case.
    /// </summary>
    private bool AccountIsOnBranch(string selectedPath, string leaf = "")
    {
        leaf = leaf.Replace(@"\.", ".");
        return (AccountTree.SelectedItem is RootNode || string.IsNullOrEmpty(selectedPath) ||
            (!string.IsNullOrEmpty(leaf) && leaf.StartsWith(selectedPath)));
    }

    protected override void ClearSearch(bool andApplyFilters = false)
    {
        // The first tree item is the root; its container exists only once the tree has generated
        // it, otherwise the tree selection is left as is.
        if (AccountTree.ItemContainerGenerator.ContainerFromIndex(0) is TreeViewItem root)
            root.IsSelected = true;
        WindowTitles.Clear();
        IsWindowTitleSearchActive = false;
        SearchBox.Text = "";
        if (andApplyFilters)
            ApplySearchFilters();
    }

    public override void SetMessage(string message = "")
    {
        // Dispatched so callers on any thread can set the status label.
        CallDispatched(Dispatcher, () => LabelRemainingSeconds.Text = message);
    }

    protected override void ResetAllButtonLabels()
    {
        // Restores the original send button captions, which SendCredential replaces with cancel
        // captions while a send is pending, and clears the warning label.
        TextBlockSendBoth.Text = Consts.ButtonText.SendBoth;
        TextBlockSendUsername.Text = Consts.ButtonText.SendUserName;
        TextBlockSendPassword.Text = Consts.ButtonText.SendPassword;
        TextBlockSendOTP.Text = Consts.ButtonText.SendOTP;
        LabelSpecialWarning.Text = "";
    }

    private void UpdateSelectedRowDependents()
    {
        // Flags are reset first, so with no selected row every credential action stays disabled.
        VM.UserNameItemsEnabled = false;
        VM.PasswordItemsEnabled = false;
        VM.HasSecondFactor = false;
        VM.HasNote = false;

        if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultAccount ua)
        {
            // Moving to a different row closes the revealed password and note, so details shown
            // for one account are not carried over to the next.
            if (WasSelected != null && WasSelected != ua)
            {
                VM.ShowAccountDetails = false;
                if (VM.ShowAccountNote)
                    VM.ShowAccountNote = false;
            }
            VM.ShowRowDetails = VM.ShowAccountDetails || VM.ShowAccountNote;
            WasSelected = ua;
            // Only shared accounts enable user name and password actions; second factor and note
            // actions also need a non-empty value.
            VM.UserNameItemsEnabled = ua.IsShared;
            VM.PasswordItemsEnabled = ua.IsShared;
            VM.HasSecondFactor = ua.IsShared && !String.IsNullOrEmpty(ua.SecondFactor);
            VM.HasNote  = ua.IsShared && !String.IsNullOrEmpty(ua.Note);
            // Highlights the selected account's leaf in the tree; an empty leaf clears the mark.
            VM.MarkLeaf(ua.AccountLeaf);
        }
        else
        {
            VM.MarkLeaf("");
        }
    }

    private void HidePasswords()
    {
        // Hiding resets the passphrase confirmation as well as the details panel; row details stay
        // visible if the note is open.
        MainWindow.UnConfirmPassPhrase();
        VM.ShowAccountDetails = false;
        VM.ShowRowDetails = VM.ShowAccountDetails || VM.ShowAccountNote;
    }

    private void ShowPassword(UnencryptedVaultAccount ua)
    {
        // Details are shown only after ConfirmPassPhrase returns true. The usage posted is View
        // for shared accounts and ViewTry otherwise.
        if (MainWindow.ConfirmPassPhrase(false))
        {
            VM.ShowAccountDetails = true;
            VM.ShowRowDetails = VM.ShowAccountDetails || VM.ShowAccountNote;
            MainWindow.PostUsage(ua, ua.IsShared ? Consts.UsageType.View : Consts.UsageType.ViewTry);
        }
    }

    private void OpenAccountHistory()
    {
        if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultAccount ua)
            MainWindow.ShowVaultPasswordHistory(ua);
    }

    private void AccountTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        ApplySearchFilters();
    }

    private void ExportPasswords()
    {
        // Exports the grid's Items, which are the rows left after filtering and in sort order, and
        // only when vault export is allowed.
        if (MainWindow.AllowPasswordExportVault)
            ExportPasswords(DataGridUsernamesPasswords.Items.Cast<UnencryptedVaultAccount>(), "TechIDClientVaultPasswordsExport.csv");
    }

    // button events
    private void ButtonRefresh_Click(object sender, RoutedEventArgs re)
    {
        RefreshAccountInfo();
    }

    private void TextBoxSearch_GotFocus(object sender, EventArgs e)
    {
        ApplySearchFilters();
    }

    private void TextBoxSearch_TextChanged(object sender, EventArgs e)
    {
        // Text changes use the dispatched variant, while gaining focus filters immediately.
        ApplySearchFiltersDispatched();
    }

    private void SearchX_Click(object sender, EventArgs e)
    {
        ClearSearch(andApplyFilters: true);
    }

    private void AccountType_Selected(object sender, RoutedEventArgs e)
    {
        ApplySearchFilters();
    }

    private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSelectedRowDependents();
    }

    private void ButtonSearchWindows_Click(object sender, EventArgs e)
    {
        SearchWindows();
    }

    private void MenuItem_HidePasswords_Click(object sender, RoutedEventArgs e)
    {
        HidePasswords();
    }

    private void MenuItem_ShowPasswords_Click(object sender, RoutedEventArgs e)
    {
        if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultAccount ua)
            ShowPassword(ua);
    }

    private void MenuItem_ToggleNote_Click(object sender, RoutedEventArgs e)
    {
        VM.ShowAccountNote = !VM.ShowAccountNote;
        // Usage is posted only when the note is being opened and a row is selected.
        if (VM.ShowAccountNote)
        {
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultAccount ua)
                MainWindow.PostUsage(ua, Consts.UsageType.ViewNote);
        }
        VM.ShowRowDetails = VM.ShowAccountDetails || VM.ShowAccountNote;
    }

    private void MenuItem_ShowAccountHistory_Click(object sender, RoutedEventArgs e)
    {
        OpenAccountHistory();
    }

    private void TelreriaSoftware_MouseDoubleClick(object sender, MouseEventArgs e)
    {
        MainWindow.ToggleDarkMode();
    }

    private void DataGridUsernamesPasswords_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // Deferred because the grid sets the column's new SortDirection after raising Sorting;
        // SaveSortColumn must read the updated value.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            SaveSortColumn(e.Column);
        }));
    }

    private void ButtonSendBoth_Click(object sender, RoutedEventArgs e)
    {
        // Each send button passes its caption block so SendCredential can show the matching cancel
        // caption while the send is pending.
        SendCredential(VM.SelectedAccount, TextBlockSendBoth, LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.Both, Consts.UsageType.SendBoth);
    }

    private void ButtonSendUsername_Click(object sender, RoutedEventArgs e)
    {
        SendCredential(VM.SelectedAccount, TextBlockSendUsername, LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserName, Consts.UsageType.SendUser);
    }

    private void ButtonSendPassword_Click(object sender, RoutedEventArgs e)
    {
        SendCredential(VM.SelectedAccount, TextBlockSendPassword, LabelSpecialWarning, Consts.ButtonText.CancelPassword, Consts.GetWhat.Password, Consts.UsageType.SendPass);
    }

    private void ButtonSendOTP_Click(object sender, RoutedEventArgs e)
    {
        SendCredential(VM.SelectedAccount, TextBlockSendOTP, LabelSpecialWarning, Consts.ButtonText.CancelOTP, Consts.GetWhat.OTP, Consts.UsageType.SendOTP);
    }

    private void ButtonCopyUsername_Click(object sender, RoutedEventArgs e)
    {
        CopyCredential(VM.SelectedAccount, Consts.GetWhat.UserName, Consts.UsageType.CopyUser, "User Name\nCopied");
    }

    private void ButtonCopyPassword_Click(object sender, RoutedEventArgs e)
    {
        // The message shows Consts.ClipboardClearSeconds, the delay after which the clipboard is
        // cleared.
        CopyCredential(VM.SelectedAccount, Consts.GetWhat.Password, Consts.UsageType.CopyPass, $"Password Copied\n(Cleared in {Consts.ClipboardClearSeconds}s)");
    }

    private void ButtonCopyOTP_Click(object sender, RoutedEventArgs e)
    {
        CopyCredential(VM.SelectedAccount, Consts.GetWhat.OTP, Consts.UsageType.CopyOTP, $"OTP Copied");
    }

    private void MenuItem_ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        EditPassword();
    }
    private void MenuItem_EditNote_Click(object sender, RoutedEventArgs e)
    {
        EditPassword(startOnNote: true);
    }

    private void ButtonChangePassword_Click(object sender, RoutedEventArgs re)
    {
        EditPassword();
    }

    private void DataGridUsernamesPasswords_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        EditPassword();
    }

    private void ButtonAddCredential_Click(object sender, RoutedEventArgs e)
    {
        AddCredential();
    }

    private void UploadPassword(UnencryptedVaultAccount uai)
    {
        // A failed save shows a message but still refreshes, so the grid returns to the server's
        // state. A new account (id 0) is reselected by the id the server returns, e.g. res.Id 118
        // selects row 118.
        if (!PostCredential(uai, out var res, out var error))
            MessageBox.Show($"Error while saving password to server. Change will not be saved.");
        RefreshAccountInfo(alwaysRefresh: true, newAccountToSelect: (uai.VaultPasswordId == 0 && res.Id != 0) ? res.Id : -1);
    }

    public bool PostCredential(UnencryptedVaultAccount uai, out RESTData.SimpleReturn res, out string error)
    {
        return PostCredential(uai.ToRESTDataVaultPassword(), uai.VaultId, out res, out error);
    }

    public bool PostCredential(RESTData.VaultPassword restPassword, int vaultId, out RESTData.SimpleReturn res, out string error)
    {
        // The host's last exception is cleared before the call, so HasLastException reflects only
        // this update. The error text comes from the exception message, or the context if that is
        // null, else from res.Message when the server reports failure.
        error = "";
        MainWindow.TechIDHost.ClearLastException();
        res = MainWindow.TechIDHost.vault.UpdateCredential(restPassword, vaultId, MainWindow.Keys.RSAWrapper);
        if (MainWindow.TechIDHost.HasLastException())
        {
            MainWindow.TechIDHost.GetLastException(out var ex, out var occurredAt, out var context);
            MainWindow.LogMessage($"Exception updating vault password at {occurredAt}: {ex?.Message ?? "Exception was null"} / {context}.");
            error = ex?.Message ?? context;
            return false;
        }
        else if (!res.Success)
        {
            MainWindow.LogMessage($"Failed updating vault password: {res.Message}.");
            error = res.Message;
            return false;
        }
        return true;
    }

    public static bool SameCredential(UnencryptedVaultAccount x, UnencryptedVaultAccount y)
    {
        // Compare every field the UI lets the user edit. AccountLeaf comes from the folder/leaf tree,
        // null vs empty are the same "no leaf" in that helper.
        return x.VaultId == y.VaultId
            && CsvImport.Same(x.Name, y.Name)
            && CsvImport.Same(x.Site, y.Site)
            && CsvImport.Same(x.Description, y.Description)
            && string.Equals(x.AccountLeaf ?? "", y.AccountLeaf ?? "", StringComparison.OrdinalIgnoreCase)
            && CsvImport.Same(x.UserName, y.UserName)
            && CsvImport.Same(x.Password, y.Password)
            && CsvImport.Same(x.SecondFactor, y.SecondFactor)
            && CsvImport.Same(x.Note, y.Note);
    }

    public bool IsDuplicate(UnencryptedVaultAccount uai)
    {
        // The vault's AccountsDict is already loaded because PrepareVaultForCompare faulted the vault key.
        return VM.AccountsDict.Values.Any(existing => SameCredential(existing, uai));
    }

    public bool PrepareVaultForCompare(int vaultId)
    {
        // Same steps UpdateAccounts does for a vault: establish the key, then re-check
        // the IsShared flags before we trust the aggregates. Skipping the check on vaults that never opened in the GUI would mark rows shared without decrypting.
        if (!LoadVaultKey(vaultId))
            return false;

        foreach (UnencryptedVaultAccount ua in VM.AccountsDict.Values.Where(ua => ua.VaultId == vaultId))
            ua.CheckIfVaultPasswordIsShared();
        return true;
    }

    // Opens EditVaultPassword for the selected row.  startOnNote is true when triggered by the
    // edit note menu item.
    private void EditPassword(bool startOnNote = false)
    {
        if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultAccount ua)
            EditPassword(ua, startOnNote);
    }

    private void EditPassword(UnencryptedVaultAccount uai, bool startOnNote = false)
    {
        // Non-shared rows cannot be edited. With cached data the dialog opens read-only and its
        // result is discarded, since nothing can be uploaded offline.
        if (!uai.IsShared)
            return;

        EditVaultPassword dlg = new(uai, isEditing: true, isReadOnly: VM.InfoIsCached, startOnNote: startOnNote);

        var result = dlg.ShowDialog();
        if (VM.InfoIsCached) // we don't have any method to ready the original cached data
            return;
        if (result.HasValue && result.Value)
        {
            UploadPassword(dlg.EditedAccount!);
        }
    }

    private void AddCredential()
    {
        // Opens an empty dialog; a confirmed result is uploaded and the new row is reselected
        // after the refresh.
        EditVaultPassword dlg = new();
        var result = dlg.ShowDialog();
        if (result.HasValue && result.Value)
        {
            UploadPassword(dlg.EditedAccount!);
        }
    }

    private void MenuItem_OneTimeShare_Click(object sender, RoutedEventArgs e)
    {
        if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultAccount ua)
        {
            // The one-time share dialog receives the selected row's credential fields and guid,
            // tagged as a "Vault" item, and uses the shared auto-clearing clipboard.
            OneTimeShareControl OneTimeShare = new(MainWindow, clearingClipboard, ua.UserName, ua.Password, ua.SecondFactor, ua.Name, ua.Description, ua.VaultPasswordGuid, "Vault");
            OneTimeShare.ShowDialog();
        }
    }
    private void ButtonExportPasswords_Click(object sender, RoutedEventArgs e)
    {
        ExportPasswords();
    }

    private void GridSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // working around the splitter.horizontalalign = stretch that happens after this crashed
        // the app (no exceptions thrown. inside of the resize function called from OnResize)
        if (!double.IsNaN(VM.TreeViewWidth))
        {
            // The splitter's horizontal drag is added to the stored tree width, which
            // SaveSpecialOptions persists on exit.
            VM.TreeViewWidth += e.HorizontalChange;
        }
    }

    public void ShowItemByGuid(Guid itemGuid)
    {
        // Looks up by guid among all loaded accounts; the grid filter can still hide the row after
        // it is selected.
        var res = VM.AccountsDict.Values.FirstOrDefault(ma => ma.VaultPasswordGuid == itemGuid);
        if (res != null)
        {
            DataGridUsernamesPasswords.SelectedItem = res;
            DataGridUsernamesPasswords.ScrollIntoView(res);
        }
        else
        {
            MainWindow.LogMessage($"Error: Guid not found attempting to open vault password by guid '{itemGuid}'.", BasicLogger.LogLevels.Debug);
        }
    }

    public string GetItemJSONByGuid(Guid itemGuid)
    {
        var res = VM.AccountsDict.Values.FirstOrDefault(ma => ma.VaultPasswordGuid == itemGuid);
        if (res is null)
            return "";
        // Usage is posted as CommandLine before the account is serialized; an unknown guid returns
        // "" and posts nothing.
        MainWindow.PostUsage(res, Consts.UsageType.CommandLine);
        return JSON.Serialize(res);
    }

    public UnencryptedVaultAccount? GetAccountByGuid(Guid itemGuid)
    {
        return VM.AccountsDict.Values.FirstOrDefault(ma => ma.VaultPasswordGuid == itemGuid);
    }

    public override UnencryptedAccount? GetSelectedAccount()
    {
        return DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultAccount;
    }

    public override List<BrowserCandidate> GetMatchesBySite(string pageUrl)
    {
        // Offers only visible, shared accounts whose site matches the page URL, sorted by name
        // ignoring case under the current culture.
        return [.. VM.AccountsDict.Values
            .Where(ua => !ua.IsHidden && ua.IsShared && SiteMatch.Matches(ua.Site, pageUrl))
            .Select(ua => BrowserCandidates.From(ua))
            .OrderBy(candidate => candidate.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    public string GetDisplayNameByGuid(Guid itemGuid)
    {
        var res = VM.AccountsDict.Values.FirstOrDefault(ma => ma.VaultPasswordGuid == itemGuid);
        if (res is null)
            return "";
        // Gives "VaultName / Name", e.g. "Ops / Router", or just the name when the vault name is
        // blank; an unknown guid gives "".
        return string.IsNullOrWhiteSpace(res.VaultName) ? $"{res.Name}" : $"{res.VaultName} / {res.Name}";
    }

    private void MenuItemCopyLink_Click(object sender, RoutedEventArgs e)
    {
        if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultAccount ua)
        {
            string copyableForm = TechClientURI.GenerateTCURI(TechClientURI.URIGuidTypes.Vault, ua.VaultPasswordGuid);
            clearingClipboard.SetClipboardWithAutoclear(copyableForm, 0);
            SetMessageWithClear("TechIDClient Link URL copied to clipboard.");
        }
    }

    private void ButtonCopySite_Click(object sender, RoutedEventArgs e)
    {
        if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultAccount ua)
        {
            // A pending key send is cancelled and button captions reset before the clipboard is
            // overwritten.
            keySender.CancelSend();
            ResetAllButtonTexts();
            clearingClipboard.SetClipboardWithAutoclear(ua.Site);
            SetMessageWithClear("Site Copied");
        }
    }

    private void ButtonCopyDescription_Click(object sender, RoutedEventArgs e)
    {
        if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultAccount ua)
        {
            keySender.CancelSend();
            ResetAllButtonTexts();
            clearingClipboard.SetClipboardWithAutoclear(ua.Description);
            SetMessageWithClear("Description Copied");
        }
    }

    private void TextBox_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Marking the event handled stops the wheel and double-click from reaching the grid.
        e.Handled = true;
    }

    private void TextBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private void TreeSearchBox_TextChanged(object sender, EventArgs e)
    {
        // Dispatched so the tree is filtered after the text change has been applied to the view
        // model.
        CallDispatched(Dispatcher, () => FilterTree());
    }

    private void FilterTree()
    {
        VM.FilterTree();
    }

    private void AccountTree_Expanded(object sender, RoutedEventArgs e)
    {
        // OriginalSource is used because the event bubbles up from nested tree items; the node
        // records whether the user opened or closed it.
        if (e.OriginalSource is TreeViewItem tvi)
            if (tvi.Header is AccountNode node)
                node.UserExpanded = true;
    }

    private void AccountTree_Collapsed(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is TreeViewItem tvi)
            if (tvi.Header is AccountNode node)
                node.UserExpanded = false;
    }

    private void TreeSearchBox_XClicked(object sender, EventArgs e)
    {
        // Clears the tree search text and refilters immediately rather than waiting for a text
        // change event.
        VM.TreeSearchText = "";
        VM.FilterTree();
    }
}
