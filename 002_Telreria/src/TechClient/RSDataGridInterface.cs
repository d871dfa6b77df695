/*
 * Base for the WPF data grids that list accounts. It stores each column's width and display order,
 * plus the sort column and direction, in MainWindow.Options under keys built from OptionPrefix. It
 * also reads and writes an encrypted per-list cache file, and sends or copies a selected account's
 * credential through a KeySender and a ClearingClipboard that are both handed this control.
 * Subclasses supply the grid-specific steps through the abstract members, and the generic helpers
 * here are the shared work those overrides call. Layout is saved only after the control has
 * rendered once; loading applies column options first, then special options, then the sort column.
 */
using Microsoft.Win32;
using Telreria.Unencrypted;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Telreria.TechClient
{
    public abstract class RSDataGridInterface<RowClass> : RSKeyerClipper where RowClass : IdRow
    {
        /// <summary>
        /// Backs IsWindowTitleSearchActive as a dependency property so bindings see changes. It
        /// starts false, and SearchWindows sets it true after collecting window titles.
        /// </summary>
        public static readonly DependencyProperty IsWindowTitleSearchActiveProperty =
            DependencyProperty.Register("IsWindowTitleSearchActive", typeof(bool), typeof(RSDataGridInterface<RowClass>), new PropertyMetadata(false));


        protected readonly MainWindow MainWindow;

        protected readonly KeySender keySender;
        protected readonly ClearingClipboard clearingClipboard;

        protected List<AccountInfoColumn<RowClass>> AccountInfoColumns;
        protected AccountInfoColumn<RowClass> DefaultSortColumn, SortedColumn;
        /// <summary>
        /// Set by OnRender. SaveBeforeExit checks it so a grid that was never drawn does not write
        /// unmeasured widths over the stored ones.
        /// </summary>
        protected bool rendered = false;


        /// <summary>
        /// Leading part of every option key this grid reads or writes, so grids with different
        /// prefixes keep separate settings.
        /// </summary>
        protected abstract string OptionPrefix { get; }

        public abstract void RefreshAccountInfo(bool alwaysRefresh = false, int newAccountToSelect = -1);
        public abstract void SaveSpecialOptions();
        public abstract void SaveBeforeExit();
        protected abstract void LoadColumnIndexOption(DataGridColumn column, string name);
        protected abstract void LoadSortColumn();
        protected abstract void LoadSpecialOptions();
        protected abstract void LoadOptionsFromPreviousExit();
        protected abstract void SortDataGrid();
        protected abstract void ClearSearch(bool andApplyFilters = false);
        protected abstract void ApplySearchFilters(bool clearWindowTitles = true);
        protected abstract void ResetAllButtonLabels();

        private System.Threading.Timer? MessageClear;

        /// <summary>
        /// Direction used until LoadSortColumn replaces it from the saved options.
        /// </summary>
        protected ListSortDirection SortedDirection = ListSortDirection.Descending;
        /// <summary>
        /// Canonical titles of open windows from the last SearchWindows call, kept for the search
        /// filters.
        /// </summary>
        protected List<string> WindowTitles = new List<string>();

        protected override void OnRender(DrawingContext drawingContext)
        {
            rendered = true;
            base.OnRender(drawingContext);
        }

        public RSDataGridInterface()
        {
            // The cast requires the application's main window to already be a MainWindow when a
            // grid is constructed.
            MainWindow = (MainWindow)Application.Current.MainWindow;
            keySender = new KeySender(this);
            clearingClipboard = new ClearingClipboard(this);
        }

        public void CancelClipboardTimer()
        {
            clearingClipboard.CancelTimer();
        }
        public override void CallDispatched(Action CallMe)
        {
            CallDispatched(Dispatcher, CallMe);
        }
        /// <summary>
        /// Runs the action on the dispatcher's thread. From another thread it blocks in Invoke
        /// until the action finishes; on the dispatcher thread it runs the action inline.
        /// </summary>
        public static void CallDispatched(System.Windows.Threading.Dispatcher CallDispatch, Action CallMe)
        {
            if (!CallDispatch.CheckAccess())
                CallDispatch.Invoke(() => { CallMe(); });
            else
                CallMe();
        }

        protected double GetColumnWidth(DataGridColumn column)
        {
            return column.ActualWidth;
        }

        protected void SetColumnWidthOption(DataGridColumn column, string name)
        {
            // Stores the rendered width under a key shaped prefix_name_ColumnWidth, so prefix P
            // and name User give P_User_ColumnWidth. autoSave false defers the disk write until
            // SaveBeforeExit calls Options.Save once.
            MainWindow.Options.SetOption(OptionPrefix + "_" + name + "_ColumnWidth", GetColumnWidth(column), autoSave: false);
        }

        protected void SetColumnIndexOption(DataGridColumn column, string name)
        {
            MainWindow.Options.SetOption(OptionPrefix + "_" + name + "_DisplayIndex", column.DisplayIndex, autoSave: false);
        }

        /// <summary>
        /// Writes width and display index for every column, lets the subclass add its own options,
        /// then saves all pending options in one call. Before the first render it does nothing.
        /// </summary>
        public void SaveBeforeExit<T>(List<AccountInfoColumn<T>> accountInfoColumns)
        {
            if (!rendered)
                return;

            foreach (AccountInfoColumn<T> col in accountInfoColumns)
            {
                SetColumnWidthOption(col.column, col.name);
                SetColumnIndexOption(col.column, col.name);
            }

            SaveSpecialOptions();
            MainWindow.Options.Save();
        }

        protected void LoadColumnWidthOption(DataGridColumn column, string columnName)
        {
            // A stored width of zero or below leaves the column's declared width in place.
            double width = MainWindow.Options.GetOptionDouble(OptionPrefix + "_" + columnName + "_ColumnWidth");
            if (width > 0)
                column.Width = width;
        }

        protected void LoadColumnIndexOption(DataGrid DataGridUsernamesPasswords, DataGridColumn column, string name)
        {
            int displayIndex = MainWindow.Options.GetOptionInt(OptionPrefix + "_" + name + "_DisplayIndex");
            // Only indices from 1 to the column count minus one are applied. With 5 columns, a
            // stored 3 moves the column, while 0, 5 or a negative value leaves it where it is.
            if (displayIndex > 0 && displayIndex < DataGridUsernamesPasswords.Columns.Count)
                column.DisplayIndex = displayIndex;
        }

        protected void LoadSortColumn<T>(ref List<AccountInfoColumn<T>> columnList, ref AccountInfoColumn<T> DefaultSortColumn, ref AccountInfoColumn<T> SortedColumn, ref ListSortDirection SortedDirection)
        {
            string sortColumnName = MainWindow.Options.GetOptionString(OptionPrefix + "_SortColumn");

            // Picks the column whose name matches the saved name, otherwise DefaultSortColumn.
            // DefaultIfEmpty only matters for an empty list, where the default column itself is
            // tested against the name. If both are null, nothing more is loaded and
            // SortedDirection keeps its value.
            SortedColumn = columnList.DefaultIfEmpty(DefaultSortColumn).FirstOrDefault(c => c.name == sortColumnName) ?? DefaultSortColumn;
            if (SortedColumn == null)
                return;

            // Only the exact saved text "Descending" gives a descending sort; any other text,
            // including an empty one, gives ascending. Setting the column's SortDirection makes
            // its header show the arrow.
            SortedDirection = MainWindow.Options.GetOptionString(OptionPrefix + "_SortDirection") == "Descending" ? ListSortDirection.Descending : ListSortDirection.Ascending;
            SortedColumn.column.SortDirection = SortedDirection;
        }

        protected void LoadOptionsFromPreviousExit<T>(ref List<AccountInfoColumn<T>> accountInfoColumns)
        {
            foreach(AccountInfoColumn<T> col in accountInfoColumns)
            {
                LoadColumnWidthOption(col.column, col.name);
                LoadColumnIndexOption(col.column, col.name);
            }
            LoadSpecialOptions();
            LoadSortColumn();
        }

        /// <summary>
        /// Applies a single sort description for the given column, or for the default column when
        /// none is given. With neither column, the grid is left unchanged.
        /// </summary>
        protected static void SortDataGrid(DataGrid dg, DataGridColumn SortedDataGridColumn, ref ListSortDirection SortedDirection, ref DataGridColumn? DefaultSortDataGridColumn)
        {
            if (SortedDataGridColumn == null)
                SortedDataGridColumn = DefaultSortDataGridColumn;

            if (SortedDataGridColumn != null)
            {
                SortDescription sd = new SortDescription(SortedDataGridColumn.SortMemberPath, SortedDirection);

                // The descriptions are replaced only when they are not already exactly this one,
                // which avoids a needless re-sort of the view.
                if (dg.Items.SortDescriptions.Count != 1 || dg.Items.SortDescriptions[0] != sd)
                {
                    dg.Items.SortDescriptions.Clear();
                    dg.Items.SortDescriptions.Add(sd);
                }

                // Clears every column's arrow so that only the sorted column shows one.
                foreach (DataGridColumn col in dg.Columns)
                    col.SortDirection = null;
                SortedDataGridColumn.SortDirection = SortedDirection;

                // Refreshes the default collection view so the items are reordered now; if there
                // is no view, this step is skipped.
                CollectionViewSource.GetDefaultView(dg.ItemsSource)?.Refresh();
            }
        }

        #region Load and save cache files

        protected static string LoadTextFile(string path)
        {
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Returns the cached rows, or an empty list when caching is off, the file is missing or
        /// the file is empty.
        /// </summary>
        protected List<T?> LoadCacheListCCP<T>(string path)
        {
            if (MainWindow.AllowAccountCaching && File.Exists(path))
            {
                string text = LoadTextFile(path);
                if (string.IsNullOrEmpty(text))
                    return new List<T?>();

                string listText = "";
                bool decrypted = false;
                // Try fast path first
                if (!string.IsNullOrEmpty(MainWindow.Keys.CachePP))
                {
                    (decrypted, listText) = KeysAES.DecryptCacheJson(MainWindow.Keys.CachePP, text);
                }
                // Decryption with the stored cache passphrase through KeysAES is tried first when
                // that passphrase is set. If it is unset or decryption fails, the text goes
                // through Keys.TryDecryptS, and the file path is logged.
                if (!decrypted)
                {
                    // Fall back to slow path (should only hit this once)
                    MainWindow.LogMessage("Falling back to slow RSA decrypt for cache file " + path);
                    listText = MainWindow.Keys.TryDecryptS(text, "");
                }

                // The null-coalescing keeps the result a list even when deserialization yields
                // null.
                return JSON.TryDeserialize(listText, new List<T>()) ?? new List<T?>();
            }

            return new List<T?>();
        }

        protected void SaveCacheListCCP<T>(string path, List<T> srcList)
        {
            // With caching on and at least one row, the list is written encrypted with the cache
            // passphrase, which is created if needed. Otherwise any existing cache file is deleted
            // so no old rows stay on disk.
            if (MainWindow.AllowAccountCaching && srcList.Count > 0)
            {
                if (!Directory.Exists(Consts.PathForCache))
                    Directory.CreateDirectory(Consts.PathForCache);
                string cachePP = MainWindow.Keys.GetOrCreateCachePP();
                // Serialization, encryption and the write run in a thread-pool task that is not
                // awaited, so the method returns before the file is written. The passphrase is
                // fetched first, on the calling thread.
                Task.Run(() => { return File.WriteAllTextAsync(path, KeysAES.EncryptCacheJson(cachePP, JSON.Serialize(srcList))); });
            }
            else
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
        }

        #endregion

        /// <summary>
        /// Works as a toggle on one button. When its label already shows cancelText, the pending
        /// send is cancelled and all labels reset. Otherwise the credential of the requested kind
        /// is queued in the KeySender, usage is posted, the button is relabelled so the next click
        /// cancels, and the window may minimize.
        /// </summary>
        protected void SendCredential<T>(T selectedItem, TextBlock buttonTB, TextBlock specialWarning, string cancelText, Consts.GetWhat getWhat, string sendWhat, bool enterBetween = false) where T : UnencryptedAccount
        {
            if (selectedItem == null)
                return;

            if (buttonTB.Text.Contains(cancelText))
            {
                keySender.CancelSend();
                ResetAllButtonTexts();
                return;
            }

            if (selectedItem != null)
            {
                T selectedItemCapture = selectedItem;

                // Resetting every label first keeps the cancel text on at most one button, and
                // ResetSend is called before the new keys are queued.
                ResetAllButtonTexts();
                keySender.ResetSend();

                // When CheckInputMapping returns true, a keyboard-language warning is shown in the
                // given text block.
                if (MainWindow.CheckInputMapping())
                {
                    specialWarning.Text = Consts.NonDefaultLanguageWithoutMappingUsedWarning;
                }

                buttonTB.Text = cancelText;

                MainWindow.PostUsage(selectedItemCapture, sendWhat);
                keySender.SetSendKeys(selectedItemCapture.GetCredential(getWhat), enterBetween);

                if (MainWindow.MinimizeOnSend)
                    MainWindow.Minimize();
            }
        }

        /// <summary>
        /// Copies instead of typing. Any pending send is cancelled and labels reset, then the
        /// credential parts are joined with no separator and put on the clipboard with an autoclear
        /// time chosen by kind.
        /// </summary>
        protected void CopyCredential<T>(T selectedItem, Consts.GetWhat getWhat, string sendWhat, string msg) where T : UnencryptedAccount
        {
            if (selectedItem == null)
                return;

            try
            {
                if (selectedItem != null)
                {
                    T selectedItemCapture = selectedItem;

                    keySender.CancelSend();
                    ResetAllButtonTexts();

                    MainWindow.PostUsage(selectedItemCapture, sendWhat);

                    // OTP codes use the code's remaining validity, passwords use
                    // Consts.ClipboardClearSeconds, and other kinds pass 0. For an OTP with 12
                    // seconds left the delay is 12, and the message gains "(Valid for 12s)".
                    clearingClipboard.SetClipboardWithAutoclear(
                        string.Join("", selectedItemCapture.GetCredential(getWhat)),
                        getWhat == Consts.GetWhat.OTP ? selectedItemCapture.OTPRemainingSeconds:
                        (getWhat == Consts.GetWhat.Password ? Consts.ClipboardClearSeconds : 0),
                        getWhat);

                    if (getWhat == Consts.GetWhat.OTP)
                    {
                        msg += $"\n(Valid for {selectedItemCapture.OTPRemainingSeconds}s)";
                    }

                    SetMessageWithClear(msg);
                }
            }
            catch (Exception ex)
            {
                // Any exception in these steps is shown in a message box instead of propagating.
                System.Windows.MessageBox.Show("Error trying to copy: " + ex.Message);
            }
        }

        /// <summary>
        /// Timer callback for SetMessageWithClear. It runs on a thread-pool thread, disposes the
        /// one-shot timer and blanks the message.
        /// </summary>
        protected void ClearMessage (Object? state)
        {
            MessageClear?.Dispose();
            MessageClear = null;
            SetMessage("");
        }

        protected void SetMessageWithClear(string message)
        {
            // Stopping and disposing the earlier timer keeps it from blanking this newer message
            // before its own timeout.
            if (MessageClear != null)
            {
                MessageClear?.Change(Timeout.Infinite, Timeout.Infinite);
                MessageClear?.Dispose();
                MessageClear = null;
            }

            SetMessage(message);
            // Only non-empty messages get a one-shot timer (period Infinite) that fires after
            // Consts.MessageClearTimeout milliseconds. An empty message just clears the text.
            if (message != string.Empty)
                MessageClear = new System.Threading.Timer(ClearMessage, "", Consts.MessageClearTimeout, Timeout.Infinite);
        }

        public bool IsWindowTitleSearchActive
        {
            get { return ((bool)GetValue(IsWindowTitleSearchActiveProperty)); }
            set { SetValue(IsWindowTitleSearchActiveProperty, value); }
        }

        /// <summary>
        /// Clears the search, takes a snapshot of the current window titles, marks the window-title
        /// search active and reapplies the filters.
        /// </summary>
        protected void SearchWindows()
        {
            ClearSearch();

            WindowEnumerator winEnum = new WindowEnumerator(false);
            WindowTitles = winEnum.CanonTitles;
            IsWindowTitleSearchActive = true;

            // Write debug info
            if (System.Windows.Input.Keyboard.Modifiers.ToString() == "Shift")
            {
                // Runs only when Shift is held alone, because ModifierKeys.ToString gives exactly
                // "Shift" only when no other modifier is down; it writes the enumerator's text to
                // the window list log.
                File.WriteAllText(Consts.PathForWindowListLog, winEnum.ToString());
                SetMessageWithClear("Window list saved to " + Consts.PathForWindowListLog);
            }

            // Passes false for clearWindowTitles, whereas ApplySearchFiltersDispatched uses the
            // default of true.
            ApplySearchFilters(false);
        }

        protected void ApplySearchFiltersDispatched()
        {
            // Goes through the main window's dispatcher, so callers on any thread can request a
            // filter pass.
            CallDispatched(MainWindow.Dispatcher, () =>
            {
                ApplySearchFilters();
            });
        }

        /// <summary>
        /// Marshals label resets to this control's dispatcher, so the method can be called from any
        /// thread.
        /// </summary>
        public override void ResetAllButtonTexts()
        {
            CallDispatched(Dispatcher, () =>
            {
                ResetAllButtonLabels();
            });
        }

        /// <summary>
        /// Asks for the passphrase first and stops if it is not confirmed. A save dialog then opens
        /// on the desktop, and the accounts are written as CSV only when the dialog returns true.
        /// </summary>
        protected void ExportPasswords<T>(IEnumerable<T> list, string defaultFileName = "TechIDClientPasswordsExport.csv") where T : UnencryptedAccount
        {
            if (!MainWindow.ConfirmPassPhrase(true))
                return;

            SaveFileDialog dialog = new SaveFileDialog();
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            dialog.Filter = "csv files (*.csv)|*.csv|All files (*.*)|*.*";
            // FilterIndex counts from 1, so 2 preselects "All files (*.*)".
            dialog.FilterIndex = 2;
            dialog.RestoreDirectory = true;
            dialog.CheckPathExists = true;
            dialog.FileName = defaultFileName;

            var result = dialog.ShowDialog();
            if (result == true)
            {
                File.WriteAllText(dialog.FileName, UnencryptedAccount.ListToCSV(list));
            }
        }
    }
}
