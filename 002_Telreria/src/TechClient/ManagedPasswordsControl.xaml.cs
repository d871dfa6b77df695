/*
 * Presents managed accounts in a tree and a filtered grid, and sends, copies or changes their
 * credentials. RefreshAccountInfo loads accounts through LoadPasswords, falling back to cache
 * files on failure, merges them into VM.AccountsDict by DomainId and rebuilds the tree. It then
 * starts a background pass that fills in each account's search hash and user name. Some actions
 * put an account into PollingAccounts; a thread-pool timer re-fetches those with a slowing
 * interval until a change appears or a tick limit is reached, and hands the results to
 * UpdateSomeAccounts on the UI thread. AccountsDict edits hold UnfilteredAccountInfoLock, and
 * PollingAccounts edits hold PollingAccountLock.
 */
using static Telreria.RESTData;
using Telreria.Unencrypted;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;

namespace Telreria.TechClient
{
    public partial class ManagedPasswordsControl : RSDataGridInterface<UnencryptedManagedAccount>, IComponentConnector
    {
        /// <summary>
        /// F5 runs this command; the constructor binds it to ButtonRefresh_Click.
        /// </summary>
        public static RoutedCommand Refresh = new RoutedCommand("Refresh", typeof(ManagedPasswordsControl), new InputGestureCollection
            {
                new KeyGesture(Key.F5)
            });

        /// <summary>
        /// Static, so all instances share it. The full refresh, the snapshot taken by
        /// UpdateAccounts and the partial merge in UpdateSomeAccounts all hold it while touching
        /// AccountsDict.
        /// </summary>
        private static object UnfilteredAccountInfoLock = new object();

        /// <summary>
        /// Replaced on every UpdateAccountsBegin and cancelled by UpdateAccountsEnd at the start of
        /// a refresh, so an unfinished background search-hash pass stops at its next per-account
        /// check.
        /// </summary>
        private CancellationTokenSource? updateAccountsTokenSource;

        /// <summary>
        /// The account from the previous selection update; moving to a different account object
        /// collapses the details view.
        /// </summary>
        private UnencryptedManagedAccount? WasSelected;

        protected override string OptionPrefix => "ManagedTab";

        public ManagedPasswordsViewModel VM { get; set; }

        /// <summary>
        /// Accounts waiting for a host-side change. The timer thread prunes the list and the UI
        /// thread extends it, both under PollingAccountLock.
        /// </summary>
        public List<UnencryptedManagedAccount> PollingAccounts { get; set; } = [];

        /// <summary>
        /// Timer period in milliseconds; an immediate poll waits 250 ms for its first tick instead.
        /// </summary>
        private const int RefreshPollInterval = 5000;
        /// <summary>
        /// Created stopped, with both due time and period set to infinite. BeginRefreshPolling and
        /// EndRefreshPolling arm and disarm it, and its callback runs on a thread-pool thread.
        /// </summary>
        private readonly System.Threading.Timer RefreshPoller;
        private static object PollingAccountLock = new object();
        /// <summary>
        /// A true value makes RefreshPoll skip its tick; RefreshPoll's finally block sets it back
        /// to false.
        /// </summary>
        private bool RefreshPollingIsPaused;
        /// <summary>
        /// Set while a poll runs, so a tick that arrives meanwhile returns at once instead of
        /// polling the same accounts twice.
        /// </summary>
        private bool RefreshPollingNow;

        /// <summary>
        /// The DomainId selected when the last refresh began, or -1 when there was none; only
        /// positive ids are restored afterwards.
        /// </summary>
        private int SelectedBeforeRefresh = -1;

        /// <summary>
        /// VM, the timer and the command binding are set up before InitializeComponent. The column
        /// list comes after it because the DataGridColumn fields it references are assigned there,
        /// and options are loaded only once that list exists.
        /// </summary>
        public ManagedPasswordsControl() {
            VM = new ManagedPasswordsViewModel {
                ShowOneTimeShare = MainWindow.AllowOneTimeShare,
                ShowPasswordExport = MainWindow.AllowPasswordExportManaged
            };

            RefreshPoller = new System.Threading.Timer(RefreshPoll, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

            CommandBindings.Add(new CommandBinding(Refresh, new ExecutedRoutedEventHandler((sender, re) => ButtonRefresh_Click(sender, re))));

            InitializeComponent();

            DefaultSortColumn = new AccountInfoColumn<UnencryptedManagedAccount>() {
                column = DataGridColumnDomainName,
                name = "DomainName",
                comparator = (x, y) => AccountInfoColumn<UnencryptedManagedAccount>.DefaultCompare(x.DomainName, y.DomainName)
            };

            SortedColumn = DefaultSortColumn;

            // DefaultSortColumn is the same instance in this list, so reference lookups against it
            // succeed.
            AccountInfoColumns = [
                new AccountInfoColumn<UnencryptedManagedAccount>() { column= DataGridColumnAccountType, name= "AccountType", comparator= (x, y) => AccountInfoColumn<UnencryptedManagedAccount>.DefaultCompare(x.AccountType, y.AccountType) },
                new AccountInfoColumn<UnencryptedManagedAccount>() { column= DataGridColumnMachineName, name= "MachineName", comparator= (x, y) => AccountInfoColumn<UnencryptedManagedAccount>.DefaultCompare(x.MachineName, y.MachineName) },
                DefaultSortColumn,
                new AccountInfoColumn<UnencryptedManagedAccount>() { column= DataGridColumnFriendlyName, name= "FriendlyName", comparator= (x, y) => AccountInfoColumn<UnencryptedManagedAccount>.DefaultCompare(x.FriendlyName, y.FriendlyName) },
                new AccountInfoColumn<UnencryptedManagedAccount>() { column= DataGridColumnRmmName, name= "RmmName", comparator= (x, y) => AccountInfoColumn<UnencryptedManagedAccount>.DefaultCompare(x.RmmName, y.RmmName) },
                new AccountInfoColumn<UnencryptedManagedAccount>() { column= DataGridColumnUserName, name= "UserName", comparator= (x, y) => AccountInfoColumn<UnencryptedManagedAccount>.DefaultCompare(x.UserName, y.UserName) },
                new AccountInfoColumn<UnencryptedManagedAccount>() { column= DataGridColumnLastChanged, name= "LastChanged", comparator= (x, y) => AccountInfoColumn<UnencryptedManagedAccount>.DefaultCompare(x.LastChanged, y.LastChanged) }
            ];

            SetMessage();

            LoadOptionsFromPreviousExit();

            // A saved sort on the UserName column is not restored; the grid falls back to
            // DefaultSortColumn instead.
            if (SortedColumn.name == "UserName") {
                SortedColumn = DefaultSortColumn;
            }

            UpdateSelectedRowDependents();
        }

        /// <summary>
        /// Deferred from the Sorting handler, so it reads the direction the grid has just applied.
        /// A column with no direction is treated as Ascending, saved that way and written back to
        /// the grid. A column not in AccountInfoColumns falls back to DefaultSortColumn, whose grid
        /// column also receives the direction before both values are stored as options.
        /// </summary>
        private void SaveSortColumn(DataGridColumn column) {

            SortedColumn = AccountInfoColumns.DefaultIfEmpty(DefaultSortColumn).FirstOrDefault(c => c.column == column) ?? DefaultSortColumn;
            SortedDirection = column.SortDirection ?? ListSortDirection.Ascending;
            if (column.SortDirection != SortedDirection) {
                column.SortDirection = SortedDirection;
            }

            if (SortedColumn == null)
            {
                MainWindow.LogMessage($"SortedColumn invalid: {column} / {SortedColumn}.", BasicLogger.LogLevels.Debug);
                return;
            }

            SortedColumn.column.SortDirection = SortedDirection;

            MainWindow.Options.SetOption($"{OptionPrefix}_SortDirection", (SortedDirection == ListSortDirection.Descending) ? "Descending" : "Ascending");
            MainWindow.Options.SetOption($"{OptionPrefix}_SortColumn", SortedColumn.name);
        }

        /// <summary>
        /// Writes each of the six type toggles as "True" or "False". The tree width is saved only
        /// when it is a positive number, so an unmeasured dock leaves the previous value in place.
        /// </summary>
        public override void SaveSpecialOptions() {
            MainWindow.Options.SetOption($"{OptionPrefix}_TypeToggleD_IsChecked", VM.TypeToggleDChecked.ToString(), false);
            MainWindow.Options.SetOption($"{OptionPrefix}_TypeToggleA_IsChecked", VM.TypeToggleAChecked.ToString(), false);
            MainWindow.Options.SetOption($"{OptionPrefix}_TypeToggleM_IsChecked", VM.TypeToggleMChecked.ToString(), false);
            MainWindow.Options.SetOption($"{OptionPrefix}_TypeToggleL_IsChecked", VM.TypeToggleLChecked.ToString(), false);
            MainWindow.Options.SetOption($"{OptionPrefix}_TypeToggleS_IsChecked", VM.TypeToggleSChecked.ToString(), false);
            MainWindow.Options.SetOption($"{OptionPrefix}_TypeToggleU_IsChecked", VM.TypeToggleUChecked.ToString(), false);
            if (!Double.IsNaN(TreeViewDock.ActualWidth) && TreeViewDock.ActualWidth > 0)
            {
                MainWindow.Options.SetOption($"{OptionPrefix}_TreeViewWidth", TreeViewDock.ActualWidth, false);
            }
        }

        public override void SaveBeforeExit()
        {
            SaveBeforeExit(AccountInfoColumns);
        }

        protected override void LoadSortColumn() {
            LoadSortColumn(ref AccountInfoColumns, ref DefaultSortColumn, ref SortedColumn, ref SortedDirection);
        }

        protected override void LoadColumnIndexOption(DataGridColumn column, string name) {
            LoadColumnIndexOption(DataGridUsernamesPasswords, column, name);
        }

        protected override void LoadOptionsFromPreviousExit() {
            LoadOptionsFromPreviousExit(ref AccountInfoColumns);
        }

        /// <summary>
        /// A missing option reads as "true". When a stored value fails to parse, the view-model
        /// toggle keeps its current value, but the local flag ends up false, and the checks below
        /// see that false.
        /// </summary>
        protected override void LoadSpecialOptions()
        {
            if (bool.TryParse(MainWindow.Options?.GetOptionString($"{OptionPrefix}_TypeToggleD_IsChecked") ?? "true", out bool dcIs))
            {
                VM.TypeToggleDChecked = dcIs;
            }
            if (bool.TryParse(MainWindow.Options?.GetOptionString($"{OptionPrefix}_TypeToggleA_IsChecked") ?? "true", out bool aIs))
            {
                VM.TypeToggleAChecked = aIs;
            }
            if (bool.TryParse(MainWindow.Options?.GetOptionString($"{OptionPrefix}_TypeToggleM_IsChecked") ?? "true", out bool mIs))
            {
                VM.TypeToggleMChecked = mIs;
            }
            if (bool.TryParse(MainWindow.Options?.GetOptionString($"{OptionPrefix}_TypeToggleL_IsChecked") ?? "true", out bool lIs))
            {
                VM.TypeToggleLChecked = lIs;
            }
            if (bool.TryParse(MainWindow.Options?.GetOptionString($"{OptionPrefix}_TypeToggleS_IsChecked") ?? "true", out bool sIs))
            {
                VM.TypeToggleSChecked = sIs;
            }
            if (bool.TryParse(MainWindow.Options?.GetOptionString($"{OptionPrefix}_TypeToggleU_IsChecked") ?? "true", out bool uIs))
            {
                VM.TypeToggleUChecked = uIs;
            }
            // Keeps at least one toggle on in each group. This test looks at D, A and L, and when
            // all three are off it switches those three and M back on. The S and U pair works the
            // same way: both saved as "False" load as both true.
            if (!dcIs && !aIs && !lIs)
            {
                VM.TypeToggleDChecked = dcIs = true;
                VM.TypeToggleAChecked = aIs = true;
                VM.TypeToggleMChecked = mIs = true;
                VM.TypeToggleLChecked = lIs = true;
            }
            if (!sIs && !uIs)
            {
                VM.TypeToggleSChecked = sIs = true;
                VM.TypeToggleUChecked = uIs = true;
            }
            double optTreeViewWidth;
            // A missing width reads as 0 and is ignored, which keeps the view model's default.
            if ((optTreeViewWidth = MainWindow.Options?.GetOptionDouble($"{OptionPrefix}_TreeViewWidth") ?? 0) > 0)
            {
                if (!Double.IsNaN(optTreeViewWidth) && optTreeViewWidth > 0)
                {
                    VM.TreeViewWidth = optTreeViewWidth;
                }
            }
        }

        // load Password and return the list of accounts
        private List<AccountInfo> LoadPasswords() {
            // Fetches the leaf list and the account list from the host and saves each to its cache
            // file. If anything throws before any accounts were fetched, both lists are read back
            // from the cache files instead. If the account list was already fetched when a later
            // step throws, that list is kept. Any failure in the block marks the view model
            // offline and cached.
            MainWindow.LogMessage($"Run: ManagedPasswordsControl.LoadPasswords {DateTime.Now.ToLocalTime()}");

            var uais = new List<AccountInfo>();
            try {
                MainWindow.LogMessage("Managed Passwords Refreshing");

                MainWindow.TechIDHost.CheckConnection(true);
                MainWindow.AccountLeafsManaged = MainWindow.TechIDHost.tech.GetLeafsAccounts(MainWindow.Keys.RSAWrapper);
                this.SaveCacheListCCP(Consts.PathForManagedLeafCacheFile, MainWindow.AccountLeafsManaged);
                uais = MainWindow.TechIDHost.GetManagedAccountInfoList(MainWindow.Keys.PublicKey, MainWindow.Keys.RSAWrapper);
                this.SaveCacheListCCP(Consts.PathForManagedPasswordCacheFile, uais);

                VM.IsOnline = true;
                VM.InfoIsCached = false;
            }
            catch (Exception e)
            {
                MainWindow.LogMessage($"Failed loading Managed Passwords: {e}.");
                if (uais.Count == 0)
                {
                    MainWindow.AccountLeafsManaged = this.LoadCacheListCCP<AccountLeaf>(Consts.PathForManagedLeafCacheFile);
                    uais = this.LoadCacheListCCP<AccountInfo>(Consts.PathForManagedPasswordCacheFile);
                    MainWindow.LogMessage("Run: ManagedPasswordsControl.LoadPasswords showing cached info");
                }
                VM.IsOnline = false;
                VM.InfoIsCached = true;
            }

            return uais;
        }
        public override void RefreshAccountInfo(bool alwaysRefresh = false, int unused = -1) //unused int arg needed by interface but not this derived version
        {
            // return if the group managed tab is hidden by group management
            if (!MainWindow.CanShowManagedPasswordTab)
            {
                MainWindow.LogMessage("ManagedPasswordsControl: not refreshing because tab is hidden by management.", BasicLogger.LogLevels.Debug);
                return;
            }
            // The tree search text is cleared for the duration of the refresh and written back at
            // the end only if it was not empty.
            var FilterText = VM.TreeSearchText;
            VM.TreeSearchText = "";
            SelectedBeforeRefresh = VM.SelectedAccountId ?? -1;

            MainWindow.LogMessage($"Run: ManagedPasswordsControl.RefreshAccountInfo {DateTime.Now.ToLocalTime()}");

            try
            {
                // This exit jumps past the catch, so the code after the try/catch still runs:
                // selection restore, filter restore, sort, and the background search-hash update.
                if (!alwaysRefresh && !IsVisible)
                {
                    goto RestoreAfterRefresh;
                }
                MainWindow.LogMessage($"Refreshing Managed Passwords at {DateTime.Now.ToLocalTime()}");
                // The background hash pass and polling are stopped before the dictionary changes;
                // both are restarted further down.
                UpdateAccountsEnd();
                EndRefreshPolling();

                // Mark and sweep: every current entry is marked dirty, each host account updates
                // its matching entry or is added, and whatever is still marked afterwards is
                // removed. Existing objects are updated in place rather than replaced, so the
                // grid, the polling list and WasSelected keep referring to live entries.
                lock (UnfilteredAccountInfoLock)
                {
                    foreach (var uai in VM.AccountsDict)
                    {
                        uai.Value.IsDirty = true;
                    }

                    foreach (var accInfo in LoadPasswords())
                    {
                        if (VM.AccountsDict.TryGetValue(accInfo.DomainId, out var existing))
                        {
                            existing.UpdateFromRest(accInfo);
                        }
                        else
                        {
                            VM.AccountsDict.Add(new UnencryptedManagedAccount(accInfo));
                        }
                    }

                    foreach (var key in VM.AccountsDict.Keys)
                    {
                        if (VM.AccountsDict[key].IsDirty)
                        {
                            VM.AccountsDict.Remove(key);
                        }
                    }

                    // Builds the tree from the leaf list LoadPasswords just stored, which comes
                    // from the cache file when the host could not be reached.
                    VM.ComputeTree(MainWindow.AccountLeafsManaged);
                    // Points polling entries at this dictionary's objects and drops those whose
                    // change has already arrived.
                    UpdatePollingAccounts();
                }

                // The label reports cached data. With caching allowed it also warns when even the
                // newest LastChanged is more than 24 hours old, e.g. a newest change 30 hours ago.
                if (VM.InfoIsCached)
                {
                    if (MainWindow.AllowAccountCaching)
                    {
                        LabelRemainingSeconds.Text = "cached account" + Environment.NewLine + "data shown";
                        if (VM.AccountsDict.Values.Max(uai => uai.LastChanged) < DateTime.Now.AddHours(-24))
                        {
                            MainWindow.LogMessage("Refreshing: data shown is old");
                            LabelRemainingSeconds.Text += Environment.NewLine + "Data is over 24 hours old";
                        }
                    }
                    else
                    {
                        LabelRemainingSeconds.Text = "offline cache disabled";
                    }
                }
                else
                {
                    LabelRemainingSeconds.Text = "";
                }

                // Polling is re-armed only on this path. An exception after EndRefreshPolling
                // leaves the timer stopped, and the early exit leaves it as it was.
                BeginRefreshPolling();
            }
            catch (Exception e)
            {
                MainWindow.LogMessage($"Error in ManagedPasswordsControl.RefreshAccountInfo: {e.Message} {e.StackTrace}.");
            }

        // A saved id of 0 or -1, or one the merge removed, leaves the selection as the rebuild
        // left it.
        RestoreAfterRefresh:
            if (SelectedBeforeRefresh > 0 && VM.AccountsDict.TryGetValue(SelectedBeforeRefresh, out var sba))
            {
                VM.SelectedAccountId = sba.DomainId;
            }

            if (!string.IsNullOrEmpty(FilterText))
            {
                VM.TreeSearchText = FilterText;
            }
            SortDataGrid();
            UpdateSelectedRowDependents();
            // Starts a new background search-hash pass on every call, including the early exit for
            // a hidden control.
            UpdateAccountsBegin();
        }
    
        /// <summary>
        /// Disposes the previous source and hands the token of a new one to UpdateAccounts through
        /// CallDispatched. The lambda reads the field when it runs, so it uses whichever source is
        /// current at that moment.
        /// </summary>
        protected void UpdateAccountsBegin()
        {
            updateAccountsTokenSource?.Dispose();
            updateAccountsTokenSource = new CancellationTokenSource();
            CallDispatched(Dispatcher, () => { UpdateAccounts(updateAccountsTokenSource.Token); });
        }

        protected void UpdateAccountsEnd()
        {
            updateAccountsTokenSource?.Cancel();
        }

        /// <summary>
        /// Snapshots the accounts under the lock, then computes each search hash and user name on a
        /// worker thread and reports them one at a time. The Progress object posts ProgressChanged
        /// through the synchronisation context of the thread that created it, so when started from
        /// the UI thread the handler writes to the accounts there. Cancellation is checked before
        /// each account and ends the loop; reports already queued are still applied.
        /// </summary>
        protected async void UpdateAccounts(CancellationToken? updateAccountsCancellationToken)
        {
            Progress<(UnencryptedManagedAccount, List<string> searchHash, string UserName)> UpdateAccountProgress = new();

            UpdateAccountProgress.ProgressChanged += (_, newData) =>
            {
                newData.Item1.SearchHash = newData.searchHash;
                newData.Item1.OverrideSetUserName(newData.Item3);
            };

            List<UnencryptedManagedAccount> accountsSnapshot;

            // The worker loops over this copy, so a refresh can add or remove entries without
            // disturbing it; the account objects themselves are shared.
            lock (UnfilteredAccountInfoLock)
            {
                accountsSnapshot = VM.AccountsDict.Values.ToList();
            }

            await Task.Run(() =>
            {
                foreach (var uai in accountsSnapshot)
                {
                    if (updateAccountsCancellationToken != null && updateAccountsCancellationToken.Value.IsCancellationRequested)
                    {
                        break;
                    }
                    var (searchHash, UserName) = uai.GetUpdatedSearchHashAndUserName(MainWindow.Keys);
                    ((IProgress<(UnencryptedManagedAccount, List<string> searchHash, string UserName)>)UpdateAccountProgress).Report((uai, searchHash, UserName));
                }
            });
        }

        protected override void SortDataGrid() {
            SortDataGrid(DataGridUsernamesPasswords, SortedColumn.column, ref SortedDirection, ref DefaultSortColumn.column);
        }

        /// <summary>
        /// Re-runs the grid's view filter and keeps the selection. With clearWindowTitles true, the
        /// window-title search is cleared as well; callers that changed a single account pass false
        /// so an active window search stays on. Returns at once if the grid has not been created
        /// yet.
        /// </summary>
        protected override void ApplySearchFilters(bool clearWindowTitles = true) {
            if (DataGridUsernamesPasswords == null)
            {
                return;
            }

            if (clearWindowTitles)
            {
                WindowTitles.Clear();
                IsWindowTitleSearchActive = false;
            }

            VM.SearchBoxPlaceholderText = IsWindowTitleSearchActive ? Consts.WindowsSearchActiveString : "";

            // If the view refresh cleared the selection, the saved id is written back. For
            // example, 42 selected before and null after gives 42 again.
            var selectedBefore = VM.SelectedAccountId ?? -1;
            if (DataGridUsernamesPasswords.ItemsSource != null)
            {
                CollectionViewSource.GetDefaultView(DataGridUsernamesPasswords.ItemsSource).Refresh();
            }

            if (selectedBefore > -1 && (!VM.SelectedAccountId.HasValue || VM.SelectedAccountId.Value == -1))
            {
                VM.SelectedAccountId = selectedBefore;
            }

            UpdateSelectedRowDependents();
        }

        /// <summary>
        /// Filter callback for the grid's view; any item that is not an UnencryptedManagedAccount
        /// is rejected.
        /// </summary>
        private void FilterCredentialList(object sender, FilterEventArgs e) {
            e.Accepted = (e.Item is UnencryptedManagedAccount uai) && FilterAccountInfoListBool(uai);
        }

        /// <summary>
        /// The checks run in order and the first failure rejects the account: hidden accounts
        /// unless they are shown, the tree branch, the type toggles, the search box text
        /// lower-cased and trimmed, and finally the window-title matches.
        /// </summary>
        private bool FilterAccountInfoListBool(UnencryptedManagedAccount uai)
        {
            if (uai.IsHidden && !VM.ShowHiddenAccounts)
            {
                return false;
            }

            if (!AccountIsOnBranch((AccountTree.SelectedItem as AccountNode)?.Path ?? String.Empty, uai.AccountLeaf))
            {
                return false;
            }

            if (!AccountTypeToggleIsChecked(uai.AccountType))
            {
                return false;
            }

            if (!uai.SearchHashMatchesText(VM.SearchText.ToLower().Trim(), false))
            {
                return false;
            }

            return uai.SearchTextMatchesHash(WindowTitles, false);
        }

        /// <summary>
        /// Each listed type needs its own letter toggle plus U for the plain types or S for the
        /// Shared ones. For example, "SharedMac" is shown only when TypeToggleMChecked and
        /// TypeToggleSChecked are both on. Unlisted types always pass.
        /// </summary>
        private bool AccountTypeToggleIsChecked(String accountType)
        {
            return accountType switch
            {
                "AzureAD" => (VM.TypeToggleAChecked && VM.TypeToggleUChecked),
                "Mac" => (VM.TypeToggleMChecked && VM.TypeToggleUChecked),
                "Domain" => (VM.TypeToggleDChecked && VM.TypeToggleUChecked),
                "LocalMachine" => (VM.TypeToggleLChecked && VM.TypeToggleUChecked),
                "SharedAzureAD" => (VM.TypeToggleAChecked && VM.TypeToggleSChecked),
                "SharedMac" => (VM.TypeToggleMChecked && VM.TypeToggleSChecked),
                "SharedDomain" => (VM.TypeToggleDChecked && VM.TypeToggleSChecked),
                "SharedLocalMachine" => (VM.TypeToggleLChecked && VM.TypeToggleSChecked),
                _ => true,
            };
        }

        /// <summary>
        /// With the root node selected or an empty path, every account passes. Otherwise the
        /// account's leaf must start with the selected node's path, so path P accepts any leaf
        /// beginning with P. An empty leaf never matches a non-empty path.
        /// </summary>
        private bool AccountIsOnBranch(string selectedPath, string leaf = "")
        {
            if (AccountTree.SelectedItem is RootNode)
            {
                return true;
            }

            if (string.IsNullOrEmpty(selectedPath))
            {
                return true;
            }
            if (!string.IsNullOrEmpty(leaf) && leaf.StartsWith(selectedPath))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Selects the tree's first container, clears the window-title search and the search box,
        /// and turns all six type toggles back on. The filters re-run only when andApplyFilters is
        /// true, and if the first tree item has no container yet the tree selection is left alone.
        /// </summary>
        protected override void ClearSearch(bool andApplyFilters = false) {
            if (AccountTree.ItemContainerGenerator.ContainerFromIndex(0) is TreeViewItem item)
            {
                item.IsSelected = true;
            }
            WindowTitles.Clear();
            IsWindowTitleSearchActive = false;
            SearchBox.Text = "";
            VM.TypeToggleDChecked = true;
            VM.TypeToggleLChecked = true;
            VM.TypeToggleAChecked = true;
            VM.TypeToggleMChecked = true;
            VM.TypeToggleUChecked = true;
            VM.TypeToggleSChecked = true;
            if (andApplyFilters)
            {
                ApplySearchFilters();
            }
        }

        public override void SetMessage(string message = "") {
            CallDispatched(Dispatcher, () => { LabelRemainingSeconds.Text = message; });
        }

        /// <summary>
        /// Puts the send buttons' captions back to their idle text and clears the warning label.
        /// </summary>
        protected override void ResetAllButtonLabels()
        {
            TextBlockSendBoth.Text = Consts.ButtonText.SendBoth;
            TextBlockSendUsername.Text = Consts.ButtonText.SendUserName;
            TextBlockSendPassword.Text = Consts.ButtonText.SendPassword;
            TextBlockSendOTP.Text = Consts.ButtonText.SendOTP;
            LabelSpecialWarning.Text = "";
        }

        /// <summary>
        /// Every flag is cleared first, so with no selection all actions stay off and the tree leaf
        /// mark is removed. For a selected account, the password, second-factor and note items
        /// depend on those fields being non-empty.
        /// </summary>
        private void UpdateSelectedRowDependents()
        {
            VM.UserNameItemsEnabled = false;
            VM.PasswordItemsEnabled = false;
            VM.HasSecondFactor = false;
            VM.HasNote = false;
            VM.JitCanShow = false;
            VM.JitCanEnable = false;
            VM.JitCanDisable = false;
            VM.CanForcePasswordRotationRequest = false;

            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uai)
            {
                if (WasSelected != null && WasSelected != uai)
                {
                    VM.ShowAccountDetails = false;
                }
                WasSelected = uai;

                VM.UserNameItemsEnabled = true;
                VM.PasswordItemsEnabled = !string.IsNullOrEmpty(uai.Password);
                VM.HasSecondFactor = !string.IsNullOrEmpty(uai.SecondFactor);
                VM.HasNote = !string.IsNullOrEmpty(uai.Note);
                VM.CanForcePasswordRotationRequest = uai.CanForcePasswordRotationRequest;

                // For JIT accounts, an enabled or enabling status offers disable. A disabled or
                // disabling status offers enable and turns off the credential items. Any other
                // status hides the JIT controls altogether, so jit_disabling, for example, leaves
                // only JitCanEnable on.
                VM.JitCanShow = uai.IsJIT;
                if (uai.IsJIT)
                {
                    if (uai.Status == Consts.AccountStatus.jit_enable || uai.Status == Consts.AccountStatus.jit_enabling)
                    {
                        VM.JitCanEnable = false;
                        VM.JitCanDisable = true;
                    }
                    else if (uai.Status == Consts.AccountStatus.jit_disable || uai.Status == Consts.AccountStatus.jit_disabling)
                    {
                        VM.JitCanEnable = true;
                        VM.JitCanDisable = false;
                        VM.UserNameItemsEnabled = false;
                        VM.PasswordItemsEnabled = false;
                        VM.HasSecondFactor = false;
                    }
                    else
                    {
                        VM.JitCanShow = false;
                    }
                }
                // The JIT buttons are off whenever the data shown came from the cache.
                VM.JitButtonsEnabled = !VM.InfoIsCached;
                VM.MarkLeaf(uai.AccountLeaf);
            }
            else
            {
                VM.MarkLeaf("");
            }
        }

        private void HidePasswords() {
            MainWindow.UnConfirmPassPhrase();
            VM.ShowAccountDetails = false;
        }

        /// <summary>
        /// Details are shown, and a View usage is posted, only when ConfirmPassPhrase(false)
        /// returns true.
        /// </summary>
        private void ShowPassword(UnencryptedManagedAccount ua) {
            RibbonPopup.IsOpen = false;
            if (MainWindow.ConfirmPassPhrase(false))
            {
                VM.ShowAccountDetails = true;
                MainWindow.PostUsage(ua, Consts.UsageType.View);
            }
        }

        private void OpenAccountHistory() {
            RibbonPopup.IsOpen = false;
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount ua)
            {
                MainWindow.ShowManagedAccountHistory(ua);
            }
        }

        private void AccountTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
            ApplySearchFilters();
        }

        /// <summary>
        /// Merges a few host accounts into the dictionary without the dirty sweep, so nothing is
        /// removed. It notes whether any of them is the selected account, refreshes the grid and
        /// re-filters while keeping the window-title search. When that account's row moved but is
        /// still selected, it scrolls to it. It works on the DataGrid, so it has to run on the UI
        /// thread; RefreshPoll reaches it through CallDispatched.
        /// </summary>
        private void UpdateSomeAccounts(List<AccountInfo> UpdatedAccounts)
        {
            lock (UnfilteredAccountInfoLock)
            {
                var isSelected = false;
                var selected = VM.SelectedAccountId;

                foreach (var accInfo in UpdatedAccounts)
                {
                    isSelected = isSelected || accInfo.DomainId == VM.SelectedAccount?.DomainId;
                    if (VM.AccountsDict.TryGetValue(accInfo.DomainId, out var existing))
                    {
                        existing.UpdateFromRest(accInfo);
                    }
                    else
                    {
                        VM.AccountsDict.Add(new UnencryptedManagedAccount(accInfo));
                    }
                }

                DataGridUsernamesPasswords.Items.Refresh();
                // The index is taken after Items.Refresh but before the filter pass, so a move
                // caused by re-filtering shows up in the comparison below.
                int selectedIndex = isSelected ? DataGridUsernamesPasswords.SelectedIndex : -1;
                ApplySearchFilters(false);

                if (selectedIndex > -1 && selectedIndex != DataGridUsernamesPasswords.SelectedIndex && selected.HasValue && selected.Value == VM.SelectedAccountId)
                {
                    DataGridUsernamesPasswords.ScrollIntoView(DataGridUsernamesPasswords.SelectedItem);
                }
            }
        }

        /// <summary>
        /// Arms the timer with a 5000 ms period; the first tick comes after 250 ms when pollnow is
        /// true, otherwise after a full period.
        /// </summary>
        private void BeginRefreshPolling(bool pollnow = false)
        { 
            RefreshPoller.Change(pollnow ? 250 : RefreshPollInterval, RefreshPollInterval);
        }

        private void EndRefreshPolling()
        {
            RefreshPoller.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Keeps only entries whose account is still in the dictionary and whose LastChanged has
        /// not moved past the polled copy's, and swaps in the dictionary's object. For example, a
        /// polled copy at 10:00 and a refreshed account at 10:05 means the change arrived, so the
        /// entry is dropped. Ids missing from the dictionary, such as placeholders from
        /// AddItemToPoll(int), are dropped too.
        /// </summary>
        private void UpdatePollingAccounts()
        {
            lock (PollingAccountLock)
            {
                var newPollingAccounts = new List<UnencryptedManagedAccount>();
                foreach (var pa in PollingAccounts)
                {
                    if (VM.AccountsDict.TryGetValue(pa.DomainId, out var uai))
                    {
                        if (uai.LastChanged <= pa.LastChanged)
                        {
                            newPollingAccounts.Add(uai);
                            uai.IsPolling = true;
                        }
                    }
                }
                PollingAccounts.Clear();
                PollingAccounts.AddRange(newPollingAccounts);
            }
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. The timer is stopped while the poll runs and, at
        /// the end, re-armed or left stopped depending on whether anything is left to poll.
        /// </summary>
        private void RefreshPoll(object? a)
        {
            if (RefreshPollingIsPaused || RefreshPollingNow)
            {
                return;
            }

            RefreshPollingNow = true;

            try
            {
                EndRefreshPolling();
                // The poll uses its own TechIDHost built from MainWindow.TechIDHost rather than
                // the shared instance.
                var host = new TechIDHost(MainWindow.TechIDHost);

                var UpdatedAccounts = new List<AccountInfo>();

                // The list can grow from the UI thread during the loop, so each item is read under
                // the lock with its index checked again.
                for (int i = 0; i < PollingAccounts.Count; i++)
                {
                    UnencryptedManagedAccount? uai;
                    lock (PollingAccountLock)
                    {
                        if (i < PollingAccounts.Count)
                        {
                            uai = PollingAccounts[i];
                        }
                        else
                        {
                            break;
                        }
                    }
                    // TimesPolled counts ticks, skipped ones included. Ticks 1 to 30 always poll,
                    // ticks 31 to 60 poll only on even counts, and ticks above 60 only on
                    // multiples of 3; with the 5 s period that means roughly every 5, 10 and then
                    // 15 seconds.
                    uai.TimesPolled++;
                    if (uai.TimesPolled > 30 && uai.TimesPolled <= 60 && uai.TimesPolled % 2 != 0)
                    {
                        continue;
                    }
                    if (uai.TimesPolled > 60 && uai.TimesPolled % 3 != 0)
                    {
                        continue;
                    }

                    // Past 120 the account is polled once more and then dropped. The first such
                    // tick is 123, roughly ten minutes after polling began.
                    if (uai.TimesPolled > 120)
                    {
                        uai.IsPolling = false;
                    }

                    var accinfo = host.tech.GetAccountInfo(uai.DomainId, MainWindow.Keys.RSAWrapper)?.FirstOrDefault();
                    if (accinfo != null)
                    {
                        // A change is a CreatedDateTime (in local time) newer than the account's
                        // LastChanged, a different status, or a different rotation-request flag;
                        // the first change found ends polling for that account.
                        if (accinfo.CreatedDateTime.ToLocalTime() > uai.LastChanged
                            || accinfo.Status != uai.Status
                            || accinfo.ForcePasswordRotationRequest != uai.ForcePasswordRotationRequest)
                        {
                            UpdatedAccounts.Add(accinfo);
                            uai.IsPolling = false;
                        }
                    }
                }

                lock (PollingAccountLock)
                {
                    // Accounts marked as not polling leave the list here, whether a change was
                    // detected or the tick limit was reached.
                    PollingAccounts.RemoveAll(uai => !uai.IsPolling);

                    if (PollingAccounts.Count == 0)
                    {
                        EndRefreshPolling();   // End polling because there's nothing left to poll
                    }
                    else
                    {
                        BeginRefreshPolling();
                    }
                }

                // Results are applied on the UI thread, even when the list is empty.
                CallDispatched(Dispatcher, () => { UpdateSomeAccounts(UpdatedAccounts); });
            }
            catch (Exception e)
            {
                MainWindow.basicLogger?.Log("Error in ManagedPasswordsControl.RefreshPoll: " + e.Message + " " + e.StackTrace, BasicLogger.LogLevels.Error);
            }
            finally
            {
                // Runs on success and failure alike, so one failed poll does not block later
                // ticks.
                RefreshPollingIsPaused = false;
                RefreshPollingNow = false;
            }
        }

        /// <summary>
        /// Ignores null and any account already in the list, matched by DomainId. Only a new entry
        /// arms the timer, so pollnow has no effect for an account already being polled. The timer
        /// is armed outside the lock.
        /// </summary>
        private void AddItemToPoll(UnencryptedManagedAccount? credential, bool pollnow = false)
        {
            var shouldBeginRefreshPolling = false;

            lock (PollingAccountLock)
            {
                if (credential != null && !PollingAccounts.Any(uai => uai.DomainId == credential.DomainId))
                {
                    credential.IsPolling = true;
                    PollingAccounts.Add(credential);
                    shouldBeginRefreshPolling = true;
                }
            }
            if (shouldBeginRefreshPolling)
            {
                BeginRefreshPolling(pollnow);
            }
        }

        /// <summary>
        /// An id not in the dictionary is polled through a placeholder that carries only the
        /// DomainId. This overload polls immediately by default.
        /// </summary>
        public void AddItemToPoll(int DomainId, bool pollnow = true)
        {
            if (!VM.AccountsDict.TryGetValue(DomainId, out var account))
            {
                account = new UnencryptedManagedAccount() { DomainId = DomainId };
            }
            AddItemToPoll(account, pollnow);
        }

        /// <summary>
        /// After posting the request, the status is set to jit_enabling locally before the host
        /// confirms. The account is then polled, so a different status from the host ends the poll.
        /// Failures are only logged.
        /// </summary>
        private void EnableJIT() {
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uai)
            {
                try
                {
                    MainWindow.TechIDHost.tech.PostAccountRequest(uai.DomainId, Consts.AccountStatus.jit_enable, MainWindow.Keys.RSAWrapper);
                    uai.Status = Consts.AccountStatus.jit_enabling;
                    DataGridUsernamesPasswords.Items.Refresh();
                    UpdateSelectedRowDependents();
                    AddItemToPoll(uai);
                }
                catch (Exception e)
                {
                    MainWindow.LogMessage($"Error enabling JIT for account {uai.DomainId}: {e.Message} {e.StackTrace}", BasicLogger.LogLevels.Error);
                }
            }
        }

        /// <summary>
        /// Marks the account jit_disabling and blanks its encrypted credential fields and
        /// normalized user name locally. Unlike EnableJIT, it does not add the account to polling.
        /// </summary>
        private void DisableJIT()
        {
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uai)
            {
                try
                {
                    MainWindow.TechIDHost.tech.PostAccountRequest(uai.DomainId, Consts.AccountStatus.jit_disable, MainWindow.Keys.RSAWrapper);
                    uai.Status = Consts.AccountStatus.jit_disabling;
                    uai.EncryptedUserName = "";
                    uai.EncryptedPassword = "";
                    uai.EncryptedSecondFactor = "";
                    uai.NormalizedUserName = "";
                    DataGridUsernamesPasswords.Items.Refresh();
                    UpdateSelectedRowDependents();
                }
                catch (Exception e)
                {
                    MainWindow.LogMessage($"Error disabling JIT for account {uai.DomainId}: {e.Message} {e.StackTrace}", BasicLogger.LogLevels.Error);
                }
            }
        }

        /// <summary>
        /// Posts jit_enable again without changing local state or polling.
        /// </summary>
        private void ExtendJIT()
        {
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uai)
            {
                try
                {
                    MainWindow.TechIDHost.tech.PostAccountRequest(uai.DomainId, Consts.AccountStatus.jit_enable, MainWindow.Keys.RSAWrapper);
                }
                catch (Exception e)
                {
                    MainWindow.LogMessage($"Error extending JIT for account {uai.DomainId}: {e.Message} {e.StackTrace}", BasicLogger.LogLevels.Error);
                }
            }
        }

        /// <summary>
        /// Posts the flag to the host, then updates the local copy and re-filters while keeping the
        /// window-title search; HideAccount mirrors this with true.
        /// </summary>
        private void ShowAccount()
        {
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uai)
            {
                MainWindow.TechIDHost.tech.PostAccountIsHidden(uai.DomainId, false, MainWindow.Keys.RSAWrapper);
                uai.IsHidden = false;
                ApplySearchFilters(false);
            }
        }

        private void HideAccount()
        {
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uai)
            {
                MainWindow.TechIDHost.tech.PostAccountIsHidden(uai.DomainId, true, MainWindow.Keys.RSAWrapper);
                uai.IsHidden = true;
                ApplySearchFilters(false);
            }
        }

        private void ShowHiddenAccounts()
        {
            VM.ShowHiddenAccounts = true;
            ApplySearchFilters();
        }

        private void HideHiddenAccounts()
        {
            VM.ShowHiddenAccounts = false;
            ApplySearchFilters();
        }

        /// <summary>
        /// Exports the grid's Items, which are the rows of the filtered, sorted view, so accounts
        /// filtered out of the view are not written. Nothing happens unless
        /// AllowPasswordExportManaged is set.
        /// </summary>
        private void ExportPasswords()
        {
            if (MainWindow.AllowPasswordExportManaged)
            {
                this.ExportPasswords(DataGridUsernamesPasswords.Items.Cast<UnencryptedManagedAccount>(), "TechIDClientManagedPasswordsExport.csv");
            }
        }

        // when Refresh button is clicked
        private void ButtonRefresh_Click(object sender, RoutedEventArgs re) {
            // Refreshes without alwaysRefresh, so the reload is skipped while the control is
            // hidden.
            RefreshAccountInfo();
        }

        /// <summary>
        /// Focusing the box re-runs the filters and also clears any window-title search, since
        /// ApplySearchFilters clears it by default.
        /// </summary>
        private void TextBoxSearch_GotFocus(object sender, EventArgs e)
        {
            ApplySearchFilters();
        }
        /// <summary>
        /// Typing re-filters through ApplySearchFiltersDispatched rather than calling
        /// ApplySearchFilters directly.
        /// </summary>
        private void TextBoxSearch_TextChanged(object sender, EventArgs e)
        {
            ApplySearchFiltersDispatched();
        }

        private void SearchX_Click(object sender, EventArgs e)
        {
            ClearSearch(true);
        }

        private void AccountType_Selected(object sender, RoutedEventArgs e) {
            ApplySearchFilters();
        }

        private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            UpdateSelectedRowDependents();
        }

        private void ButtonSearchWindows_Click(object sender, EventArgs e) {
            SearchWindows();
        }

        private void MenuItem_HidePasswords_Click(object sender, RoutedEventArgs e) {
            HidePasswords();
        }

        private void MenuItem_ShowPasswords_Click(object sender, RoutedEventArgs e) {
            RibbonPopup.IsOpen = false;
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount ua)
            {
                ShowPassword(ua);
            }
        }

        private void MenuItem_ShowAccountHistory_Click(object sender, RoutedEventArgs e) {
            OpenAccountHistory();
        }

        private void TelreriaSoftware_MouseDoubleClick(object sender, MouseEventArgs e) {
            MainWindow.ToggleDarkMode();
        }

        /// <summary>
        /// The Sorting event comes before the grid applies the new sort, so saving is queued on the
        /// dispatcher to run after it.
        /// </summary>
        private void DataGridUsernamesPasswords_Sorting(object sender, DataGridSortingEventArgs e) {
            _ = Dispatcher.BeginInvoke(() => SaveSortColumn(e.Column));
        }

        /// <summary>
        /// The send handlers differ only in which parts are sent, the caption shown while sending
        /// and the usage type logged; all of them act on VM.SelectedAccount.
        /// </summary>
        private void ButtonSendBothSAM_Click(object sender, RoutedEventArgs e) {
            SendCredential(VM.SelectedAccount, TextBlockSendBoth, LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.BothSAM, Consts.UsageType.SendBoth);
        }

        private void ButtonSendBothUPN_Click(object sender, RoutedEventArgs e) {
            SendCredential(VM.SelectedAccount, TextBlockSendBoth, LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.BothUPN, Consts.UsageType.SendBoth);
        }

        private void ButtonSendBothNoDomain_Click(object sender, RoutedEventArgs e) {
            SendCredential(VM.SelectedAccount, TextBlockSendBoth, LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.BothNoDomain, Consts.UsageType.SendBoth);
        }

        private void ButtonSendBoth_Click(object sender, RoutedEventArgs e) {
            SendCredential(VM.SelectedAccount, TextBlockSendBoth, LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.Both, Consts.UsageType.SendBoth);
        }

        private void ButtonSendBothEnterBetween_Click(object sender, RoutedEventArgs e) {
            // Same call as ButtonSendBoth_Click, but with the extra true argument passed to
            // SendCredential.
            SendCredential(VM.SelectedAccount, TextBlockSendBoth, LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.Both, Consts.UsageType.SendBoth, true);
        }

        private void ButtonSendUsernameSAM_Click(object sender, RoutedEventArgs e) {
            SendCredential(VM.SelectedAccount, TextBlockSendUsername, LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserNameSAM, Consts.UsageType.SendUser);
        }
        private void ButtonSendUsernameUPN_Click(object sender, RoutedEventArgs e) {
            SendCredential(VM.SelectedAccount, TextBlockSendUsername, LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserNameUPN, Consts.UsageType.SendUser);
        }
        private void ButtonSendUsernameNoDomain_Click(object sender, RoutedEventArgs e) {
            SendCredential(VM.SelectedAccount, TextBlockSendUsername, LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserNameNoDomain, Consts.UsageType.SendUser);
        }

        private void ButtonSendUsername_Click(object sender, RoutedEventArgs e) {
            SendCredential(VM.SelectedAccount, TextBlockSendUsername, LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserName, Consts.UsageType.SendUser);
        }

        private void ButtonSendPassword_Click(object sender, RoutedEventArgs e) {
            SendCredential(VM.SelectedAccount, TextBlockSendPassword, LabelSpecialWarning, Consts.ButtonText.CancelPassword, Consts.GetWhat.Password, Consts.UsageType.SendPass);
        }

        private void ButtonSendOTP_Click(object sender, RoutedEventArgs e) {
            SendCredential(VM.SelectedAccount, TextBlockSendOTP, LabelSpecialWarning, Consts.ButtonText.CancelOTP, Consts.GetWhat.OTP, Consts.UsageType.SendOTP);
        }

        /// <summary>
        /// The copy handlers pass the confirmation text to show after copying; the password handler
        /// puts Consts.ClipboardClearSeconds into it.
        /// </summary>
        private void ButtonCopyUsername_Click(object sender, RoutedEventArgs e) {
            CopyCredential(VM.SelectedAccount, Consts.GetWhat.UserName, Consts.UsageType.CopyUser, $"User Name\nCopied");
        }

        private void ButtonCopyUsernameNoDomain_Click(object sender, RoutedEventArgs e) {
            CopyCredential(VM.SelectedAccount, Consts.GetWhat.UserNameNoDomain, Consts.UsageType.CopyUser, $"User Name\nCopied");
        }

        private void ButtonCopyUsernameSAM_Click(object sender, RoutedEventArgs e) {
            CopyCredential(VM.SelectedAccount, Consts.GetWhat.UserNameSAM, Consts.UsageType.CopyUser, $"User Name\nCopied");
        }

        private void ButtonCopyUsernameUPN_Click(object sender, RoutedEventArgs e) {
            CopyCredential(VM.SelectedAccount, Consts.GetWhat.UserNameUPN, Consts.UsageType.CopyUser, $"User Name\nCopied");
        }

        private void ButtonCopyPassword_Click(object sender, RoutedEventArgs e) {
            CopyCredential(VM.SelectedAccount, Consts.GetWhat.Password, Consts.UsageType.CopyPass, $"Password Copied\n(Cleared in {Consts.ClipboardClearSeconds}s)");
        }

        private void ButtonCopyOTP_Click(object sender, RoutedEventArgs e) {
            CopyCredential(VM.SelectedAccount, Consts.GetWhat.OTP, Consts.UsageType.CopyOTP, $"OTP Copied");
        }

        private void MenuItemShowHiddenAccounts_Click(object sender, RoutedEventArgs e) {
            ShowHiddenAccounts();
        }
        private void MenuItemHideHiddenAccounts_Click(object sender, RoutedEventArgs e) {
            HideHiddenAccounts();
        }

        private void MenuItem_ShowAccount_Click(object sender, RoutedEventArgs e) {
            ShowAccount();
        }

        private void MenuItem_HideAccount_Click(object sender, RoutedEventArgs e) {
            HideAccount();
        }

        private void ButtonJITEnable_Click(object sender, RoutedEventArgs e) {
            EnableJIT();
        }

        private void ButtonJITDisable_Click(object sender, RoutedEventArgs e) {
            DisableJIT();
        }

        private void ButtonJITExtend_Click(object sender, RoutedEventArgs e) {
            ExtendJIT();
        }

        private void ButtonExportPasswords_Click(object sender, RoutedEventArgs e) {
            ExportPasswords();
        }

        /// <summary>
        /// Adds the splitter's drag distance to the stored tree width; SaveSpecialOptions later
        /// saves the dock's actual width.
        /// </summary>
        private void GridSplitter_DragCompleted(object sender, DragCompletedEventArgs e) {
            if (!Double.IsNaN(VM.TreeViewWidth))
            {
                VM.TreeViewWidth += e.HorizontalChange;
            }
        }

        private void UpdateSecondFactor(UnencryptedManagedAccount item, string newSecondFactor)
        {
            // The new second factor is sent as the output of MainWindow.Keys.EncryptS with the
            // "Tech" argument.
            MainWindow.TechIDHost.tech.PostAccountInfoSecondFactor(item.DomainId, MainWindow.Keys.EncryptS(newSecondFactor, "Tech"), MainWindow.Keys.RSAWrapper);
        }

        /// <summary>
        /// Does nothing while cached data is shown. When the dialog returns true, it posts the new
        /// second factor and polls the account immediately to pick up the host's change.
        /// </summary>
        private void EditOTP(UnencryptedManagedAccount item)
        {
            if (VM.InfoIsCached)
            {
                return;
            }
            var editMFA = new EditManagedMFA(item);
            if (editMFA.ShowDialog() == true)
            {
                UpdateSecondFactor(item, editMFA.NewSecondFactor);
                AddItemToPoll(item, true);
            }
        }

        private void EditOTP()
        {
            RibbonPopup.IsOpen = false;
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uai)
            {
                EditOTP(uai);
            }

        }

        private void EditOTP_Click(object sender, RoutedEventArgs e) {
            EditOTP();
        }

        /// <summary>
        /// Finds the first account with this AgentGuid, selects it by DomainId and scrolls it into
        /// view; a miss is only logged.
        /// </summary>
        public void ShowItemByGuid(Guid itemGuid) {
            var item = VM.AccountsDict.Values.FirstOrDefault(ma => ma.AgentGuid == itemGuid);
            if (item != null)
            {
                VM.SelectedAccountId = item.DomainId;
                DataGridUsernamesPasswords.ScrollIntoView(item);
            }
            else
            {
                MainWindow.LogMessage($"Error: Guid not found attempting to open item by guid '{itemGuid}'.", BasicLogger.LogLevels.Debug);
            }
        }

        /// <summary>
        /// Pulls this account from the host and merges it through UpdateSomeAccounts, so the
        /// returned object is the updated dictionary entry. Returns null if the id is still absent.
        /// It works on the grid, so call it on the UI thread.
        /// </summary>
        public UnencryptedManagedAccount? GetUnencryptedManagedAccountById(int DomainId)
        {
            UpdateSomeAccounts(MainWindow.TechIDHost.tech.GetAccountInfo(DomainId, MainWindow.Keys.RSAWrapper));
            if (VM.AccountsDict.TryGetValue(DomainId, out var item))
            {
                return item;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns "" for an unknown guid; for a known one, a CommandLine usage is posted before
        /// the account is serialised to JSON.
        /// </summary>
        public string GetItemJSONByGuid(Guid itemGuid) {
            var item = VM.AccountsDict.Values.FirstOrDefault(ma => ma.AgentGuid == itemGuid);
            if (item == null)
            {
                return "";
            }

            MainWindow.PostUsage(item, Consts.UsageType.CommandLine);

            return JSON.Serialize(item);
        }

        public UnencryptedManagedAccount? GetAccountByGuid(Guid itemGuid) {
            return VM.AccountsDict.Values.FirstOrDefault(ma => ma.AgentGuid == itemGuid);
        }

        public override UnencryptedAccount? GetSelectedAccount()
        {
            return DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedAccount;
        }

        /// <summary>
        /// Prefers FriendlyName, then DomainName joined to MachineName with a backslash, then
        /// MachineName alone. For example, a blank FriendlyName with DomainName "CORP" and
        /// MachineName "PC1" gives "CORP\PC1". Returns "" for an unknown guid.
        /// </summary>
        public string GetDisplayNameByGuid(Guid itemGuid) {
            var item = VM.AccountsDict.Values.FirstOrDefault(ma => ma.AgentGuid == itemGuid);
            if (item == null) return "";

            if (!string.IsNullOrWhiteSpace(item.FriendlyName))
                return item.FriendlyName;

            if (!string.IsNullOrWhiteSpace(item.DomainName))
                return item.DomainName + "\\" + item.MachineName;

            return item.MachineName;
        }

        private void MenuItemCopyLink_Click(object sender, RoutedEventArgs e) {
            RibbonPopup.IsOpen = false;
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uai)
            {
                // The copied link is built from the account's AgentGuid, the same key that
                // ShowItemByGuid and GetItemJSONByGuid look up.
                clearingClipboard.SetClipboardWithAutoclear(TechClientURI.GenerateTCURI(TechClientURI.URIGuidTypes.Agent, uai.AgentGuid));
                SetMessageWithClear("TechIDClient Link URL copied to clipboard.");
            }
        }

        /// <summary>
        /// Tree filtering is handed to CallDispatched instead of running inside the text-changed
        /// event.
        /// </summary>
        private void TreeSearchBox_TextChanged(object sender, EventArgs e) {
            CallDispatched(Dispatcher, () => { FilterTree(); });
        }
        private void FilterTree()
        {
            VM.FilterTree();
        }

        /// <summary>
        /// Expanded bubbles up from nested items, so e.OriginalSource is used to reach the item
        /// actually toggled, and the choice is recorded on its AccountNode.
        /// </summary>
        private void AccountTree_Expanded(object sender, RoutedEventArgs e) {
            var tvi = e.OriginalSource as TreeViewItem;
            var an = tvi?.Header as AccountNode;
            if (an != null)
            {
                an.UserExpanded = true;
            }
        }

        private void AccountTree_Collapsed(object sender, RoutedEventArgs e) {
            var tvi = e.OriginalSource as TreeViewItem;
            var an = tvi?.Header as AccountNode;
            if (an != null)
            {
                an.UserExpanded = false;
            }
        }

        /// <summary>
        /// Clears the tree search text and re-filters the tree right away.
        /// </summary>
        private void TreeSearchBox_XClicked(object sender, EventArgs e)
        {
            VM.TreeSearchText = "";
            VM.FilterTree();
        }

        /// <summary>
        /// The request flag is set locally before the host call, and the account is polled at once;
        /// the poll counts a differing flag from the host as a change.
        /// </summary>
        private void MenuItemForcePasswordRotation_Click(object sender, RoutedEventArgs e) {
            RibbonPopup.IsOpen = false;
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uma)
            {
                uma.ForcePasswordRotationRequest = true;
                MainWindow.TechIDHost.tech.ForcePasswordRotation(MainWindow.Keys.RSAWrapper, uma.DomainId);
                AddItemToPoll(uma, true);
            }
        }

        /// <summary>
        /// Opens the one-time share dialog modally with the selected account's credentials, domain,
        /// names and AgentGuid.
        /// </summary>
        private void MenuItem_OneTimeShare_Click(object sender, RoutedEventArgs e) {
            RibbonPopup.IsOpen = false;
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uma)
            {

                var win = new OneTimeShareControl(MainWindow, clearingClipboard, uma.UserName, uma.Password, uma.SecondFactor, uma.DomainName, $"{uma.FriendlyName} {uma.RmmName}", uma.AgentGuid, "Managed");
                win.ShowDialog();
            }
        }

        /// <summary>
        /// Opens the action popup; handlers such as the history, OTP, link and share items close it
        /// before acting.
        /// </summary>
        void RibbonButton_Click(object sender, RoutedEventArgs e) {
            RibbonPopup.IsOpen = true;
        }

        private void TelreriaSoftware_MouseDoubleClick()
        {

        }
    }
}
