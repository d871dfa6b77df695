/*
 * Shows tech password accounts in a sortable, searchable WPF data grid and lets the user reveal,
 * send, copy, edit, add, delete, share and export them. RefreshAccountInfo pulls the list through
 * LoadPasswords, which asks the server and falls back to a local cache file on any error. It then
 * merges the result into VM.AccountsDict, the shared store that the grid, the search filter and
 * every GUID lookup read from. Edits, additions and browser-extension saves all go through
 * PostCredential and then call a forced refresh that reselects the saved id. After each selection
 * change, filter pass or refresh, UpdateSelectedRowDependents recomputes which buttons are enabled
 * and whether details are shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Telreria.TechClient;

/// <summary>
/// Interaction logic for TechPasswordsControl.xaml
/// </summary>
public partial class TechPasswordsControl: RSDataGridInterface<Unencrypted.UnencryptedTechAccount>
{
    /// <summary>
    /// Bound to F5 in the constructor, so pressing F5 runs ButtonRefresh_Click and therefore a
    /// refresh with default arguments.
    /// </summary>
    public static RoutedCommand Refresh = new("Refresh", typeof(TechPasswordsControl), new InputGestureCollection() { new KeyGesture(Key.F5) });
    /// <summary>
    /// Prepended to every option key this tab stores, giving keys such as "TechTab_SortColumn" and
    /// "TechTab_SortDirection".
    /// </summary>
    protected override string OptionPrefix => "TechTab";
    public TechPasswordsViewModel VM { get; set; } = null!;

    /// <summary>
    /// Id to reselect once a refresh finishes. Only values above zero are ever reselected, so both
    /// -1 and the id 0 of an unsaved account mean nothing is reselected.
    /// </summary>
    private int SelectedBeforeRefresh = -1;
    /// <summary>
    /// Row seen by the previous UpdateSelectedRowDependents call. It is compared against the
    /// current row so that moving to a different row collapses revealed details.
    /// </summary>
    private Unencrypted.UnencryptedTechAccount? WasSelected = null;
    
    public TechPasswordsControl()
    {
        // The two feature flags are copied from MainWindow once, at construction; nothing in this
        // control reads them again later.
        VM = new TechPasswordsViewModel
        {
            ShowOneTimeShare = MainWindow.AllowOneTimeShare,
            ShowPasswordExport = MainWindow.AllowPasswordExportTech
        };

        InitializeComponent();

        // Name is the fallback sort column. The same instance is also the first entry of
        // AccountInfoColumns, so a lookup by grid column can return it either way.
        DefaultSortColumn = new AccountInfoColumn<Unencrypted.UnencryptedTechAccount>
        {
            column = DataGridColumnName,
            name = "Name",
            comparator = new Func<Unencrypted.UnencryptedTechAccount, Unencrypted.UnencryptedTechAccount, int>((x, y) => { return AccountInfoColumn<Unencrypted.UnencryptedTechAccount>.DefaultCompare(x.Name, y.Name); })
        };
        SortedColumn = DefaultSortColumn;

        // Each entry links a grid column to the name used in stored options and to a comparator on
        // one account field.
        AccountInfoColumns = [
            DefaultSortColumn,
            new AccountInfoColumn<Unencrypted.UnencryptedTechAccount>
            {
                column = DataGridColumnSite,
                name = "Site",
                comparator = new Func<Unencrypted.UnencryptedTechAccount, Unencrypted.UnencryptedTechAccount, int>((x, y) => { return AccountInfoColumn<Unencrypted.UnencryptedTechAccount>.DefaultCompare(x.Site, y.Site); })
            },
            new AccountInfoColumn<Unencrypted.UnencryptedTechAccount>
            {
                column = DataGridColumnDescription,
                name = "Description",
                comparator = new Func<Unencrypted.UnencryptedTechAccount, Unencrypted.UnencryptedTechAccount, int>((x, y) => { return AccountInfoColumn<Unencrypted.UnencryptedTechAccount>.DefaultCompare(x.Description, y.Description); })
            },
            new AccountInfoColumn<Unencrypted.UnencryptedTechAccount>
            {
                column = DataGridColumnUserName,
                name = "UserName",
                comparator = new Func<Unencrypted.UnencryptedTechAccount, Unencrypted.UnencryptedTechAccount, int>((x, y) => { return AccountInfoColumn<Unencrypted.UnencryptedTechAccount>.DefaultCompare(x.UserName, y.UserName); })
            },
            new AccountInfoColumn<Unencrypted.UnencryptedTechAccount>
            {
                column = DataGridColumnLastChanged,
                name = "LastChanged",
                comparator = new Func<Unencrypted.UnencryptedTechAccount, Unencrypted.UnencryptedTechAccount, int>((x, y) => { return AccountInfoColumn<Unencrypted.UnencryptedTechAccount>.DefaultCompare(x.LastChanged, y.LastChanged); })
            }
        ];

        // Routes the F5 command to the same handler as the refresh button.
        CommandBindings.Add(new CommandBinding(Refresh, new ExecutedRoutedEventHandler(ButtonRefresh_Click)));

        // Clears the status label, restores column options saved at the previous exit, then sets
        // the button states; with no row selected yet, the username and password items stay
        // disabled.
        SetMessage("");
        LoadOptionsFromPreviousExit();
        UpdateSelectedRowDependents();
    }
    private void SaveSortColumn(DataGridColumn column)
    {
        // When the grid column is not in the list, DefaultSortColumn is used instead, so the null
        // branch below is reached only if DefaultSortColumn itself is null.
        SortedColumn = AccountInfoColumns.DefaultIfEmpty(DefaultSortColumn).FirstOrDefault(c => c.column == column) ?? DefaultSortColumn;
        // A column with no sort direction counts as Ascending and is then given that direction
        // below, so the grid arrow and the stored option agree.
        SortedDirection = column.SortDirection ?? ListSortDirection.Ascending;

        if (column.SortDirection != SortedDirection)
            column.SortDirection = SortedDirection;

        if (SortedColumn == null)
        {
            MainWindow.LogMessage($"SortedColumn invalid: {column} / {SortedColumn}.", BasicLogger.LogLevels.Debug);
        }
        else
        {
            SortedColumn.column.SortDirection = SortedDirection;
            // Stores the direction as text and the column under its name, for example
            // "TechTab_SortColumn" = "Site".
            MainWindow.Options.SetOption(OptionPrefix + "_SortDirection", SortedDirection == ListSortDirection.Descending ? "Descending" : "Ascending");
            MainWindow.Options.SetOption(OptionPrefix + "_SortColumn", SortedColumn.name);
        }
    }
    /// <summary>
    /// This tab has no options beyond the shared column settings, so there is nothing extra to
    /// save.
    /// </summary>
    public override void SaveSpecialOptions()
    {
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
    /// <summary>
    /// Nothing extra to load, matching SaveSpecialOptions.
    /// </summary>
    protected override void LoadSpecialOptions()
    {
    }
    /// <summary>
    /// Fetches the list from the server and rewrites the cache file with it. On any exception it
    /// reads the cache file instead, but only if nothing was fetched. If the fetch succeeds and
    /// only the cache write fails, the fresh list is kept, yet the flags still mark the data as
    /// offline and cached.
    /// </summary>
    List<RESTData.TechPassword> LoadPasswords()
    {
        MainWindow.LogMessage($"Run: TechPasswordsControl.LoadPasswords {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
        
        var techPasswordList = new List<RESTData.TechPassword>();

        try
        {
            MainWindow.LogMessage("User Passwords Refreshing", BasicLogger.LogLevels.Unspecified);
            // An exception from the connection check, the fetch or the cache write lands in the
            // catch below.
            MainWindow.TechIDHost.CheckConnection(true);

            techPasswordList = MainWindow.TechIDHost.GetTechPasswordList(MainWindow.Keys.PublicKey, MainWindow.Keys.RSAWrapper);
            SaveCacheListCCP(Consts.PathForTechPasswordCacheFile, techPasswordList);

            // These two flags decide the cached label in RefreshAccountInfo and block saving in
            // SaveFromBrowser and EditPassword.
            VM.IsOnline = true;
            VM.InfoIsCached = false;
        }
        catch (Exception ex)
        {
            MainWindow.LogMessage("Failed loading Tech Passwords: " + ex.Message + ".", BasicLogger.LogLevels.Info);
            if (techPasswordList.Count == 0)
            {
                techPasswordList = LoadCacheListCCP<RESTData.TechPassword>(Consts.PathForTechPasswordCacheFile);
                MainWindow.LogMessage($"Run: TechPasswordsControl.LoadPasswords showing cached info", BasicLogger.LogLevels.Unspecified);
            }

            VM.IsOnline = false;
            VM.InfoIsCached = true;
        }

        return techPasswordList;
    }
    public override void RefreshAccountInfo(bool alwaysRefresh = false, int newAccountToSelect = -1)
    {
        // When management hides this tab, the method returns before any state changes, including
        // SelectedBeforeRefresh.
        if (!MainWindow.CanShowUserPasswordTab)
        {
            MainWindow.LogMessage("TechPasswordsControl: not refreshing because tab is hidden by management.", BasicLogger.LogLevels.Debug);
            return;
        }

        // An explicit id wins; otherwise the current selection's id is used, or -1 if nothing is
        // selected. For example, newAccountToSelect 42 gives 42, while -1 with account 7 selected
        // gives 7.
        SelectedBeforeRefresh = newAccountToSelect == -1 ? VM.SelectedAccount?.TechPasswordId ?? -1 : newAccountToSelect;

        try
        {
            // An unforced refresh of a hidden control exits the whole method, so sorting and the
            // button-state update after the catch are skipped too.
            if (!alwaysRefresh && !IsVisible)
                return;

            MainWindow.LogMessage($"Refreshing User Passwords at {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);

            // Mark-and-sweep merge: every known account is flagged dirty first, and the sweep
            // below removes any that still carry the flag. The merge step therefore has to clear
            // the flag on accounts the server still returns.
            foreach (var account in VM.AccountsDict)
            {
                account.Value.IsDirty = true;
            }

            // Known ids are updated in place, so the objects the grid already shows stay in the
            // dictionary; ids not seen before are added as new accounts.
            foreach (var restPassword in LoadPasswords())
            {
                if (VM.AccountsDict.TryGetValue(restPassword.TechPasswordId, out Unencrypted.UnencryptedTechAccount? value))
                    value.UpdateFromRest(restPassword);
                else
                    VM.AccountsDict.Add(new Unencrypted.UnencryptedTechAccount(restPassword));
            }

            // Drops every account that the fetched list no longer contains.
            foreach (var key in VM.AccountsDict.Keys)
            {
                if (VM.AccountsDict[key].IsDirty)
                {
                    VM.AccountsDict.Remove(key);
                }
            }

            // The label tells the user whether the rows came from the offline cache and whether
            // caching is allowed at all.
            if (VM.InfoIsCached)
            {
                if (MainWindow.AllowAccountCaching)
                {
                    LabelRemainingSeconds.Text = "cached account" + Environment.NewLine + "data shown";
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
        }
        catch (Exception ex)
        {
            // Errors are logged and shown in a message box. Execution then continues, so
            // reselection, sorting and the button-state update still run on whatever the
            // dictionary holds.
            MainWindow.LogMessage($"Error in TechPasswordsControl.RefreshAccountInfo: {ex.Message} {ex.StackTrace}.", BasicLogger.LogLevels.Unspecified);
            MessageBox.Show("Error in TechPasswordsControl.RefreshAccountInfo: " + ex.Message + " " + ex.StackTrace);
        }

        // Reselects by id, which works because refreshed accounts keep their key; an id missing
        // after the sweep leaves the selection as the grid has it.
        if (SelectedBeforeRefresh > 0 && VM.AccountsDict.TryGetValue(SelectedBeforeRefresh, out var o))
        {
            VM.SelectedAccountId = o.TechPasswordId;
        }

        SortDataGrid();
        UpdateSelectedRowDependents();
    }
    protected override void SortDataGrid()
    {
        // Sorts by the current column and direction, with the Name column passed as the fallback.
        SortDataGrid(DataGridUsernamesPasswords, SortedColumn.column, ref SortedDirection, ref DefaultSortColumn.column);
    }
    protected override void ApplySearchFilters(bool clearWindowTitles = true)
    {
        // Returns quietly while the grid does not exist yet.
        if (DataGridUsernamesPasswords == null)
            return;

        // Callers that pass false keep an active window-title search alive across the filter
        // refresh.
        if (clearWindowTitles)
        {
            WindowTitles.Clear();
            IsWindowTitleSearchActive = false;
        }

        VM.SearchBoxPlaceholderText = IsWindowTitleSearchActive ? Consts.WindowsSearchActiveString : "";

        // The selection is remembered before the view refresh, because refreshing the view can
        // clear SelectedAccountId. It is put back afterwards only if it was actually lost, for
        // example when 7 was selected and the refresh left null.
        var selected = VM.SelectedAccountId ?? -1;

        // Refreshing the default view runs FilterCredentialList again for every item.
        if (DataGridUsernamesPasswords.ItemsSource != null)
            CollectionViewSource.GetDefaultView(DataGridUsernamesPasswords.ItemsSource).Refresh();

        if (selected > -1 && (VM.SelectedAccountId == null || VM.SelectedAccountId == -1))
        {
            VM.SelectedAccountId = selected;
        }

        UpdateSelectedRowDependents();
    }
    void FilterCredentialList(object sender, FilterEventArgs e)
    {
        // Items that are not tech accounts are never shown.
        e.Accepted = e.Item is Unencrypted.UnencryptedTechAccount uai && FilterAccountInfoListBool(uai);
    }
    private bool FilterAccountInfoListBool(Unencrypted.UnencryptedTechAccount uai)
    {
        // A row is shown only if it matches both the search text and the window titles. The search
        // text is lowercased and trimmed first, so " Mail " and "mail" filter alike.
        return uai.SearchHashMatchesText(VM.SearchText.ToLower().Trim(), true) && uai.SearchTextMatchesHash(WindowTitles, false);
    }
    /// <summary>
    /// Resets both kinds of search; the filter is applied again only when the caller asks.
    /// </summary>
    protected override void ClearSearch(bool andApplyFilters = false)
    {
        WindowTitles.Clear();
        IsWindowTitleSearchActive = false;
        SearchBox.Text = "";

        if (andApplyFilters)
            ApplySearchFilters(true);
    }
    public override void SetMessage(string message = "")
    {
        // Goes through CallDispatched with this control's Dispatcher so that the label is updated
        // on its UI thread.
        CallDispatched(Dispatcher, () =>
        {
            LabelRemainingSeconds.Text = message;
        });
    }
    protected override void ResetAllButtonLabels()
    {
        // Restores the four send buttons to their idle captions and clears the warning text.
        TextBlockSendBoth.Text = Consts.ButtonText.SendBoth;
        TextBlockSendUsername.Text = Consts.ButtonText.SendUserName;
        TextBlockSendPassword.Text = Consts.ButtonText.SendPassword;
        TextBlockSendOTP.Text = Consts.ButtonText.SendOTP;
        LabelSpecialWarning.Text = "";
    }
    /// <summary>
    /// refresh NPs that are enabled/disable based on if they have a username/password etc..
    /// refresh all eyeballs if the selected row has changed
    /// </summary>
    private void UpdateSelectedRowDependents()
    {
        // Both flags start false, so with no row selected every username and password action stays
        // disabled.
        VM.UserNameItemsEnabled = false;
        VM.PasswordItemsEnabled = false;
        var selectedAccount = DataGridUsernamesPasswords.SelectedItem as Unencrypted.UnencryptedTechAccount;
        if (selectedAccount != null)
        {
            // Moving from one row to another hides revealed details and the note. The first
            // selection, when WasSelected is still null, keeps whatever was showing.
            if ((WasSelected != null) && (WasSelected != selectedAccount))
            {
                VM.ShowAccountDetails = false;
                if (VM.ShowAccountNote)
                    VM.ShowAccountNote = false;
            }
            // Row details stay open while either the account details or the note are visible.
            VM.ShowRowDetails = VM.ShowAccountDetails || VM.ShowAccountNote;
            WasSelected = selectedAccount;

            VM.UserNameItemsEnabled = true;
            // Username actions only need a row, but password actions also need a non-empty
            // password.
            VM.PasswordItemsEnabled = !string.IsNullOrEmpty(selectedAccount.Password);
            VM.HasSecondFactor = !string.IsNullOrEmpty(selectedAccount.SecondFactor);
            VM.HasNote = !string.IsNullOrEmpty(selectedAccount.Note);
        }
    }
    /// <summary>
    /// Clears the passphrase confirmation through MainWindow and hides the details; a visible note
    /// stays open.
    /// </summary>
    private void HidePasswords()
    {
        MainWindow.UnConfirmPassPhrase();
        VM.ShowAccountDetails = false;
        VM.ShowRowDetails = VM.ShowAccountDetails || VM.ShowAccountNote;
    }
    private void ShowPassword(Unencrypted.UnencryptedTechAccount ua)
    {
        // Details are revealed, and the View usage posted, only after MainWindow confirms the
        // passphrase.
        if (MainWindow.ConfirmPassPhrase())
        {
            VM.ShowAccountDetails = true;
            VM.ShowRowDetails = VM.ShowAccountDetails || VM.ShowAccountNote;

            MainWindow.PostUsage(ua, Consts.UsageType.View);
        }
    }
    private void OpenAccountHistory()
    {
        if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount ua)
        {
            MainWindow.ShowTechPasswordHistory(ua);
        }
    }
    private void DeletePassword()
    {
        if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount ua)
        {
            // Deletes only after the user answers Yes. The refresh below runs either way.
            if (MessageBox.Show("Please confirm deletion of \"" + ua.Name + "\" password. This is permanent and can't be undone.", "Delete confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {            
                // The wrapper for the delete call is built from both the public and the private
                // key.
                var rsa = new RSA
                {
                    PublicKey = MainWindow.Keys.PublicKey,
                    PrivateKey = MainWindow.Keys.PrivateKey
                };
                MainWindow.TechIDHost.tech.DeleteTechPassword(ua.TechPasswordId, new SimpleRSAWrapper(rsa));
            }

            RefreshAccountInfo();
        }
    }
    private void UploadPassword(Unencrypted.UnencryptedTechAccount uai)
    {
        // A failed post shows an error but still refreshes, so the grid shows what the server
        // actually holds.
        if (!PostCredential(uai, out RESTData.SimpleReturn res, out _))
            MessageBox.Show("Error while saving password to server. Change will not be saved.");

        // Only a brand-new account (id 0) with a non-zero returned id is selected by that id. For
        // example, an add returning Id 58 calls RefreshAccountInfo(true, 58); an edit passes -1
        // and keeps the current selection.
        RefreshAccountInfo(true, uai.TechPasswordId == 0 && res.Id != 0 ? res.Id : -1);
    }
    public bool PostCredential(Unencrypted.UnencryptedTechAccount uai, out RESTData.SimpleReturn res, out string error)
    {
        return PostCredential(uai.ToRESTDataTechPassword(), out res, out error);
    }
    /// <summary>
    /// Success requires both that no exception was recorded for this call and that the server
    /// reported Success. error receives the exception message, or the stored context when the
    /// exception is null, or the server's message.
    /// </summary>
    public bool PostCredential(RESTData.TechPassword restPassword, out RESTData.SimpleReturn res, out string error)
    {
        error = "";
        // The last exception is cleared first so that HasLastException reflects only the post
        // below.
        MainWindow.TechIDHost.ClearLastException();
        res = MainWindow.TechIDHost.tech.PostTechPassword(restPassword, MainWindow.Keys.RSAWrapper);
        if (MainWindow.TechIDHost.HasLastException())
        {
            MainWindow.TechIDHost.GetLastException(out var lastException, out DateTime ltime, out var context);
            MainWindow.LogMessage($"Exception updating user password at {ltime}: {lastException?.Message ?? "Exception was null"} / {context}.", BasicLogger.LogLevels.Unspecified);
            error = lastException?.Message ?? context;
            return false;
        }

        if (!res.Success)
        {
            MainWindow.LogMessage($"Failed updating user password: {res.Message}.", BasicLogger.LogLevels.Unspecified);
            error = res.Message;
            return false;
        }

        return true;
    }
    /// <summary>
    /// Duplicate check: all seven fields must agree.
    /// </summary>
    public static bool SameCredential(Unencrypted.UnencryptedTechAccount x, Unencrypted.UnencryptedTechAccount y)
    {
        return CsvImport.Same(x.Name, y.Name)
            && CsvImport.Same(x.Site, y.Site)
            && CsvImport.Same(x.Description, y.Description)
            && CsvImport.Same(x.UserName, y.UserName)
            && CsvImport.Same(x.Password, y.Password)
            && CsvImport.Same(x.SecondFactor, y.SecondFactor)
            && CsvImport.Same(x.Note, y.Note);
    }
    /// <summary>
    /// True when an identical credential is already loaded.
    /// </summary>
    public bool IsDuplicate(Unencrypted.UnencryptedTechAccount uai)
    {
        // Scans every loaded account, comparing all seven fields with SameCredential.
        return VM.AccountsDict.Values.Any(existing => SameCredential(existing, uai));
    }
    /// <summary>
    /// Saves one credential captured by the browser extension, or updates the one it belongs to.
    /// The existing credential is returned untouched when applying the values would change nothing.
    /// </summary>
    public bool SaveFromBrowser(Guid existing, string name, string site, string userName, string password, out Guid saved, out string error)
    {
        // Every failure path returns with saved still Guid.Empty and error filled in.
        saved = Guid.Empty;
        error = "";

        // Nothing can be posted while the grid is showing cached data.
        if (VM.InfoIsCached)
        {
            error = "TechIDClient cannot reach the server, so this cannot be saved right now.";
            return false;
        }

        Unencrypted.UnencryptedTechAccount copy;
        if (existing != Guid.Empty)
        {
            // Finds the account by a linear GUID search; an account removed by an earlier refresh
            // ends the save here.
            var current = GetAccountByGuid(existing);
            if (current == null)
            {
                error = "That credential is no longer in Tech Passwords.";
                return false;
            }

            // Re-saving identical content returns the stored credential untouched.
            if (current.Name == name && current.Site == site && current.UserName == userName && current.Password == password)
            {
                // The check uses ordinal equality on the four fields the extension supplies;
                // SecondFactor and Note are not part of it.
                saved = current.GuidAsGuid;
                return true;
            }

            // Changes are applied to a new object built from the loaded account, so the loaded
            // account itself is not modified before the server accepts the update.
            copy = new Unencrypted.UnencryptedTechAccount(current);
        }
        else
        {
            // A save matching an existing credential returns that one rather than adding a duplicate.
            var existingAccount = VM.AccountsDict.Values.FirstOrDefault(ua =>
                CsvImport.Same(ua.Site, site) && CsvImport.Same(ua.UserName, userName) && CsvImport.Same(ua.Password, password));
            // Only site, username and password are matched, so a save that differs from an
            // existing credential only by name returns that credential without renaming it.
            if (existingAccount != null)
            {
                saved = existingAccount.GuidAsGuid;
                return true;
            }

            // Id 0 marks the account as new to the server; the fields the extension never supplies
            // start empty.
            copy = new Unencrypted.UnencryptedTechAccount
            {
                TechPasswordId = 0,
                SecondFactor = "",
                Note = ""
            };
        }

        copy.Name = name;
        copy.Site = site;
        copy.UserName = userName;
        copy.Password = password;
        // The change time is local time, taken when the save is attempted.
        copy.LastChanged = DateTime.Now;

        if (!PostCredential(copy, out var res, out var postError))
        {
            error = string.IsNullOrEmpty(postError) ? "The server would not save that credential." : "The server would not save that credential: " + postError;
            return false;
        }

        // An update keeps its own id, while a new account takes the id the server returned. For
        // example, a new save answered with Id 91 refreshes with 91 selected. If 91 is then
        // missing from the dictionary, the method still returns true with saved empty.
        var savedId = copy.TechPasswordId != 0 ? copy.TechPasswordId : res.Id;
        RefreshAccountInfo(true, savedId);
        if (VM.AccountsDict.TryGetValue(savedId, out var result))
            saved = result.GuidAsGuid;

        return true;
    }
    private void EditPassword(bool startOnNote = false)
    {
        if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount ua)
            EditPassword(ua, startOnNote);
    }
    private void EditPassword(Unencrypted.UnencryptedTechAccount uai, bool startOnNote = false)
    {
        // The dialog is told whether the data is cached. In that case its result is ignored below,
        // so nothing is uploaded.
        var aew = new EditTechPassword(uai, true, VM.InfoIsCached, startOnNote);
        var result = aew.ShowDialog();
        if (VM.InfoIsCached) // can't save, can't show what we don't have
            return;

        // ShowDialog returns a nullable bool, and only an explicit true uploads the edit.
        if (result != null && result == true)
        {
            UploadPassword(aew.EditedAccount);
        }
    }
    private void AddCredential()
    {
        // An add uses the same upload path as an edit. The new account's id of 0 makes
        // UploadPassword select it after the refresh.
        var aew = new EditTechPassword();
        var result = aew.ShowDialog();
        if (result != null && result == true)
        {
            UploadPassword(aew.EditedAccount);
        }
    }

    void ExportPasswords()
    {
        // Exports the grid's Items, meaning only the rows that pass the current search, in their
        // displayed order.
        if (MainWindow.AllowPasswordExportTech)
            ExportPasswords(DataGridUsernamesPasswords.Items.Cast<Unencrypted.UnencryptedTechAccount>(), "TechIDClientTechPasswordsExport.csv");
    }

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
        // While typing, filtering goes through the dispatched variant rather than running on every
        // keystroke directly.
        ApplySearchFiltersDispatched();
    }
    private void SearchX_Click(object sender, EventArgs e)
    {
        ClearSearch(true);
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
        if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount ua)
            ShowPassword(ua);
    }
    private void MenuItem_ToggleNote_Click(object sender, RoutedEventArgs e)
    {
        VM.ShowAccountNote = !VM.ShowAccountNote;

        if (VM.ShowAccountNote)
        {
            if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount ua)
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
        // The grid raises Sorting before it updates the column's SortDirection, so saving is
        // deferred until after the new direction is set.
        Dispatcher.BeginInvoke(() => SaveSortColumn(e.Column));
    }

    void ButtonSendBoth_Click(object sender, RoutedEventArgs e)
    {
        // Each send button passes its own caption block, its cancel caption, what to send and the
        // usage type to record.
        SendCredential(VM.SelectedAccount, TextBlockSendBoth, LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.Both, Consts.UsageType.SendBoth);
    }
    void ButtonSendUsername_Click(object sender, RoutedEventArgs e)
    {
        SendCredential(VM.SelectedAccount, TextBlockSendUsername, LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserName, Consts.UsageType.SendUser);
    }
    void ButtonSendPassword_Click(object sender, RoutedEventArgs e)
    {
        SendCredential(VM.SelectedAccount, TextBlockSendPassword, LabelSpecialWarning, Consts.ButtonText.CancelPassword, Consts.GetWhat.Password, Consts.UsageType.SendPass);
    }
    void ButtonSendOTP_Click(object sender, RoutedEventArgs e)
    {
        SendCredential(VM.SelectedAccount, TextBlockSendOTP, LabelSpecialWarning, Consts.ButtonText.CancelOTP, Consts.GetWhat.OTP, Consts.UsageType.SendOTP);
    }
    void ButtonCopyUsername_Click(object sender, RoutedEventArgs e)
    {
        CopyCredential(VM.SelectedAccount, Consts.GetWhat.UserName, Consts.UsageType.CopyUser, "User Name\nCopied");
    }
    void ButtonCopyPassword_Click(object sender, RoutedEventArgs e)
    {
        // The message shows how many seconds remain before the clipboard is cleared.
        CopyCredential(VM.SelectedAccount, Consts.GetWhat.Password, Consts.UsageType.CopyPass, $"Password Copied\n(Cleared in {Consts.ClipboardClearSeconds}s)");
    }
    void ButtonCopyOTP_Click(object sender, RoutedEventArgs e)
    {
        CopyCredential(VM.SelectedAccount, Consts.GetWhat.OTP, Consts.UsageType.CopyOTP, "OTP Copied");
    }
    private void ButtonChangePassword_Click(object sender, RoutedEventArgs re)
    {
        EditPassword();
    }
    void ButtonEditNote_Click(object sender, RoutedEventArgs e)
    {
        EditPassword(true);
    }
    private void DataGridUsernamesPasswords_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        EditPassword();
    }

    private void ButtonAddCredential_Click(object sender, RoutedEventArgs e)
    {
        AddCredential();
    }

    private void MenuItem_Delete_Click(object sender, RoutedEventArgs e)
    {
        DeletePassword();
    }

    private void ButtonCopySite_Click(object sender, RoutedEventArgs e)
    {
        if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount ua)
        {
            // Any send in progress is cancelled and the captions reset before the site goes to the
            // clipboard.
            keySender.CancelSend();
            ResetAllButtonTexts();

            clearingClipboard.SetClipboardWithAutoclear(ua.Site, 0, Consts.GetWhat.UserName);
            SetMessageWithClear("Site Copied");
        }
    }

    private void ButtonCopyDescription_Click(object sender, RoutedEventArgs e)
    {
        if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount ua)
        {
            keySender.CancelSend();
            ResetAllButtonTexts();

            clearingClipboard.SetClipboardWithAutoclear(ua.Description, 0, Consts.GetWhat.UserName);
            SetMessageWithClear("Description Copied");
        }
    }

    private void MenuItem_OneTimeShare_Click(object sender, RoutedEventArgs e)
    {
        if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount ua)
        {
            // The one-time share dialog gets the account's fields and GUID and is labelled "Tech".
            new OneTimeShareControl(MainWindow, clearingClipboard, ua.UserName, ua.Password, ua.SecondFactor, ua.Name, ua.Description, ua.GuidAsGuid, "Tech").ShowDialog();
        }
    }

    private void TextBox_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Marking the wheel event handled keeps scrolling over a text box from being passed on to
        // its containers.
        e.Handled = true;
    }

    private void TextBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Handling the preview also marks the paired bubbling event handled, so a double-click in
        // a text box does not reach the grid's handler that opens the editor.
        e.Handled = true;
    }

    private void ButtonExportPasswords_Click(object sender, RoutedEventArgs e)
    {
        ExportPasswords();
    }

    public void ShowItemByGuid(Guid itemGuid)
    {
        // Takes the first account whose GUID matches; when none matches, it only logs and leaves
        // the selection unchanged.
        var account = VM.AccountsDict.Values.FirstOrDefault(ma => ma.GuidAsGuid == itemGuid);

        if (account != null)
        {
            DataGridUsernamesPasswords.SelectedItem = account;
            DataGridUsernamesPasswords.ScrollIntoView(account);
        }
        else
            MainWindow.LogMessage($"Error: Guid not found attempting to open tech password by guid '{itemGuid}'.", BasicLogger.LogLevels.Debug);
        return;
    }
    /// <summary>
    /// Returns an empty string when the GUID is unknown. Otherwise it records a CommandLine usage
    /// before serializing the whole account object.
    /// </summary>
    public string GetItemJSONByGuid(Guid itemGuid)
    {
        var item = VM.AccountsDict.Values.FirstOrDefault(ma => ma.GuidAsGuid == itemGuid);
        if (item == null)
            return "";

        MainWindow.PostUsage(item, Consts.UsageType.CommandLine);
        return JSON.Serialize(item);
    }
    public Unencrypted.UnencryptedTechAccount? GetAccountByGuid(Guid itemGuid)
    {
        return VM.AccountsDict.Values.FirstOrDefault(ma => ma.GuidAsGuid == itemGuid);
    }
    /// <summary>
    /// The grid's selected item, or null when the selection is not a tech account.
    /// </summary>
    public override Unencrypted.UnencryptedAccount? GetSelectedAccount()
    {
        return DataGridUsernamesPasswords.SelectedItem as Unencrypted.UnencryptedTechAccount;
    }
    /// <summary>
    /// Hidden accounts are never offered. Candidates are ordered by name in the current culture,
    /// ignoring case.
    /// </summary>
    public override List<BrowserCandidate> GetMatchesBySite(string pageUrl)
    {
        return VM.AccountsDict.Values
            .Where(ua => !ua.IsHidden && SiteMatch.Matches(ua.Site, pageUrl))
            .Select(ua => BrowserCandidates.From(ua))
            .OrderBy(candidate => candidate.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public string GetDisplayNameByGuid(Guid itemGuid)
    {
        // An unknown GUID yields an empty string rather than null.
        return VM.AccountsDict.Values.FirstOrDefault(ma => ma.GuidAsGuid == itemGuid)?.Name ?? "";
    }

    private void MenuItemCopyLink_Click(object sender, RoutedEventArgs e)
    {
        if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount ua)
        {
            // The link encodes the account's GUID under the Tech type.
            clearingClipboard.SetClipboardWithAutoclear(TechClientURI.GenerateTCURI(TechClientURI.URIGuidTypes.Tech, ua.GuidAsGuid));
            SetMessageWithClear("TechIDClient Link URL copied to clipboard.");
        }
    }
}
