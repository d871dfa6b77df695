/*
 * Imports credentials from a CSV file into either the tech password list (the destination with no
 * vault) or a shared vault. Opening a file parses it and guesses a field for each column from the
 * header row. It then builds one grid column per CSV column, with a combo box header where the
 * user picks that column's field. UpdateSelectAllAndButtons keeps the select-all box and the
 * enabled controls in step with selections, field choices and IsImporting. Importing validates
 * each selected row and skips duplicates of existing or just-imported credentials. It posts the
 * rest one at a time on a worker thread and removes handled rows, leaving failed rows with a
 * status message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Microsoft.Win32;
using Telreria.TechClient;
using Telreria.Unencrypted;

namespace Telreria.TechClient
{
    public partial class ImportControl : UserControl
    {
        /// <summary>
        /// Taken from the application's main window; gives access to the password controls, the
        /// connection host, the keys and the log.
        /// </summary>
        readonly MainWindow MainWindow;

        /// <summary>
        /// Grid rows; the constructor hooks CollectionChanged, so any add or remove, including
        /// removals during an import, refreshes the select-all box and buttons.
        /// </summary>
        readonly ObservableCollection<ImportRow> Rows = new ObservableCollection<ImportRow>();
        /// <summary>
        /// One entry per CSV column in file order; Index is the position of that column's cell in
        /// each row's Values list.
        /// </summary>
        readonly List<ImportColumn> Columns = new List<ImportColumn>();
        /// <summary>
        /// Known account leaves from the server, used both to fill the default-leaf combo and by
        /// Validate to check and normalise leaf paths; empty when the vault tab can't be shown.
        /// </summary>
        List<RESTData.AccountLeaf> Leafs = new List<RESTData.AccountLeaf>();

        /// <summary>
        /// Shared by every column header combo; SelectedValuePath is Field, so a combo's value is
        /// the ImportField itself.
        /// </summary>
        static readonly List<ImportFieldChoice> FieldChoices = new List<ImportFieldChoice>
        {
            new ImportFieldChoice(ImportField.Ignore, "(Ignore)"),
            new ImportFieldChoice(ImportField.Name, "Name"),
            new ImportFieldChoice(ImportField.Site, "Site"),
            new ImportFieldChoice(ImportField.Description, "Description"),
            new ImportFieldChoice(ImportField.UserName, "User Name"),
            new ImportFieldChoice(ImportField.Password, "Password"),
            new ImportFieldChoice(ImportField.SecondFactor, "MFA"),
            new ImportFieldChoice(ImportField.Note, "Note"),
            new ImportFieldChoice(ImportField.AccountLeaf, "Leaf")
        };

        /// <summary>
        /// First entry of the default-leaf combo, meaning no default leaf; Validate treats it as if
        /// nothing were selected.
        /// </summary>
        const string NoLeaf = "(none)";

        /// <summary>
        /// True while ButtonImport_Click runs; it blocks Showing, opening a file and a second
        /// import, and disables the inputs.
        /// </summary>
        bool IsImporting;

        public ImportControl()
        {
            MainWindow = (MainWindow)Application.Current.MainWindow;

            this.InitializeComponent();

            DataGridImport.ItemsSource = Rows;

            // Handlers are attached only after InitializeComponent, because they touch named
            // controls from the XAML.
            Rows.CollectionChanged += (s, e) => { UpdateSelectAllAndButtons(); };
        }

        public void Showing()
        {
            // Skipped during an import so the destination and leaf combos don't change under the
            // running loop.
            if (IsImporting) return;

            ImportDestination previous = ComboDestination.SelectedItem as ImportDestination;

            List<ImportDestination> destinations = new List<ImportDestination>();
            if (MainWindow.CanShowUserPasswordTab)
                destinations.Add(new ImportDestination(MainWindow.UserPasswordTitle, null));
            if (MainWindow.CanShowVaultPasswordTab)
                destinations.AddRange(MainWindow.VaultPasswords.ForceUpdateVaultData()
                    .Where(vd => vd.IsShared)
                    .OrderBy(vd => vd.Vault.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(vd => new ImportDestination("Vault: " + vd.Vault.Name, vd)));

            ComboDestination.ItemsSource = destinations;
            // Re-selects the destination whose vault Id equals the previous one's; the user
            // destination has no vault, so null matches null and it stays selected. With no match,
            // a lone destination is picked, otherwise none.
            ComboDestination.SelectedItem = destinations.FirstOrDefault(d => previous != null &&
                d.Vault?.Id == previous.Vault?.Id) ?? (destinations.Count == 1 ? destinations[0] : null);

            var previousLeaf = ComboDefaultLeaf.SelectedItem as string;
            RefreshLeafs();
            // The previous default leaf is kept only if the refreshed list still contains it;
            // otherwise the combo falls back to NoLeaf.
            ComboDefaultLeaf.SelectedItem = (ComboDefaultLeaf.ItemsSource as List<string>)?.Contains(previousLeaf ?? "") ?? false
                ? previousLeaf
                : NoLeaf;

            UpdateSelectAllAndButtons();
        }

        void RefreshLeafs()
        {
            // The combo list is NoLeaf followed by the leaf paths in the order the server returned
            // them.
            Leafs = MainWindow.CanShowVaultPasswordTab
                ? MainWindow.TechIDHost.tech.GetLeafsAll(MainWindow.Keys.RSAWrapper)
                : new List<RESTData.AccountLeaf>();
            ComboDefaultLeaf.ItemsSource = new List<string>(new[] { NoLeaf }
                .Concat(Leafs.Select(leaf => leaf.Path)));
        }

        #region open and build

        void LoadFile(string path)
        {
            List<List<string>> all;
            List<string> bad;
            try
            {
                // Parse returns each readable line as a list of cells and hands back unreadable
                // lines through bad.
                all = CsvImport.Parse(path, out bad);
            }
            catch(Exception ex)
            {
                MainWindow.LogMessage($"Import: failed to read '{path}': {ex.Message}.");
                MessageBox.Show("Could not read this file as CSV:" + Environment.NewLine + ex.Message, "Import");
                return;
            }

            // Reported before the grid is cleared; the readable lines still load.
            ReportUnreadableLines(path, bad);

            // Only value columns from a previous load are removed; the select and status columns
            // from the XAML stay. ToList avoids changing the collection while enumerating it.
            foreach(DataGridColumn column in DataGridImport.Columns.Where(c => c != ColumnSelect &&
                c != ColumnStatus).ToList())
                DataGridImport.Columns.Remove(column);
            Columns.Clear();
            Rows.Clear();

            TextBlockFileName.Text = System.IO.Path.GetFileName(path);
            TextBlockFileName.ToolTip = path;

            // An empty file leaves an empty grid with only the file name shown.
            if(all.Count == 0)
            {
                SetStatus("This file is empty.");
                return;
            }

            #region header

            // The first row counts as a header if any of its cells matches a known field;
            // otherwise it is treated as data and every column starts as Ignore.
            List<ImportField> headerFields = all[0].Select(CsvImport.MatchHeader).ToList();
            bool hasHeader = headerFields.Any(f => f != ImportField.Ignore);

            var assigned = new HashSet<ImportField>();
            // The number of columns comes from the first row alone.
            for(int i = 0; i < all[0].Count; i++)
            {
                // A repeated header field goes only to its first column. For example, headers
                // Name, Name, Password map to Name, Ignore, Password, because the second Add of
                // Name returns false.
                ImportField field = hasHeader && assigned.Add(headerFields[i]) ? headerFields[i] : ImportField.Ignore;

                ImportColumn column = new ImportColumn { Index = i, SelectedField = field };
                Columns.Add(column);

                // Inserted just before the status column, so value columns sit between select and
                // status in file order.
                DataGridImport.Columns.Insert(DataGridImport.Columns.IndexOf(ColumnStatus), BuildValueColumn(column));
            }

            #endregion

            foreach(List<string> vals in all.Skip(hasHeader ? 1 : 0))
            {
                ImportRow row = new ImportRow { Values = vals };
                // Lets a checkbox change on a row update the select-all state.
                row.PropertyChanged += Row_PropertyChanged;
                Rows.Add(row);
            }

            SetStatus($"{Rows.Count} rows loaded.");
        }

        void ReportUnreadableLines(string path, List<string> bad)
        {
            if(bad.Count == 0) return;

            MainWindow.LogMessage($"Import: {bad.Count} unreadable lines in '{path}'.");
            // Lists at most ten bad lines, with an ellipsis line when there are more.
            MessageBox.Show($"{bad.Count} line{(bad.Count == 1 ? "" : "s")} could not be read and " +
                $"{(bad.Count == 1 ? "was" : "were")} skipped. Correct the file and open it again " +
                $"to import {(bad.Count == 1 ? "it" : "them")}:{Environment.NewLine}{Environment.NewLine}" +
                string.Join(Environment.NewLine, bad.Take(10)) + (bad.Count > 10 ? Environment.NewLine + "..." : ""),
                "Import");
        }

        DataGridTextColumn BuildValueColumn(ImportColumn column)
        {
            // The header combo edits the column's SelectedField through the two-way binding below;
            // its DataContext is the column, not a row.
            ComboBox combo = new ComboBox
            {
                ItemsSource = FieldChoices,
                DisplayMemberPath = "Label",
                SelectedValuePath = "Field",
                DataContext = column,
                MinWidth = 120,
                Height = 24,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            combo.SetBinding(Selector.SelectedValueProperty, new Binding("SelectedField") { Mode = BindingMode.TwoWay });
            combo.SelectionChanged += (s, e) => { FieldChanged(column); };

            // Cells bind to Values[index] two-way and update on lost focus, so grid edits are
            // written back into the row's list that Value later reads.
            return new DataGridTextColumn
            {
                Header = combo,
                Binding = new Binding($"Values[{column.Index}]") { Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
                Width = 150,
                MinWidth = 130,
                CanUserSort = false
            };
        }

        /// <summary> Each field can only be picked by one column. </summary>
        void FieldChanged(ImportColumn changed)
        {
            // The new choice wins: any other column holding the same field goes back to Ignore,
            // while Ignore itself may sit on any number of columns.
            if(changed.SelectedField != ImportField.Ignore)
                foreach(ImportColumn other in Columns.Where(c => c != changed && c.SelectedField == changed.SelectedField))
                    other.SelectedField = ImportField.Ignore;

            UpdateSelectAllAndButtons();
        }

        void Row_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only checkbox changes matter here; status changes are ignored.
            if(e.PropertyName == nameof(ImportRow.IsSelected))
                UpdateSelectAllAndButtons();
        }

        #endregion

        void CheckBoxSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Anything other than checked, including the indeterminate state, clears every row;
            // each row change then triggers its own refresh.
            bool check = CheckBoxSelectAll.IsChecked == true;
            foreach(ImportRow row in Rows)
                row.IsSelected = check;
        }

        void UpdateSelectAllAndButtons()
        {
            int selected = Rows.Count(r => r.IsSelected);
            // Three states: none selected gives false, all gives true, and some gives null
            // (indeterminate). For example, 3 of 5 selected gives null, and an empty grid gives
            // false.
            CheckBoxSelectAll.IsChecked = selected == 0 ? false : selected == Rows.Count ? (bool?)true : null;

            ImportDestination destination = ComboDestination.SelectedItem as ImportDestination;
            bool isVault = destination != null && destination.IsVault;
            // The default-leaf choice is only shown for vault destinations, the only case where
            // Validate reads it.
            PanelDefaultLeaf.Visibility = isVault ? Visibility.Visible : Visibility.Collapsed;

            // Import needs no running import, at least one selected row, a destination and a
            // column mapped to Name.
            ButtonImport.IsEnabled = !IsImporting && selected > 0 && ComboDestination.SelectedItem is ImportDestination &&
                Columns.Any(c => c.SelectedField == ImportField.Name);
            ButtonOpenFile.IsEnabled = !IsImporting;
            ComboDestination.IsEnabled = !IsImporting;
            ComboDefaultLeaf.IsEnabled = !IsImporting;
            // The grid is read-only during an import so cells can't change while their rows are
            // being posted.
            DataGridImport.IsReadOnly = IsImporting;
        }

        void ComboDestination_SelectionChanged(object sender, SelectionChangedEventArgs e) { UpdateSelectAllAndButtons(); }

        void DataGridImport_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // A committed edit clears the row's status, so a failure message disappears once the
            // user changes that row.
            if(e.EditAction == DataGridEditAction.Commit && e.Row.Item is ImportRow row)
                row.Status = "";
        }

        #region import

        string Value(ImportRow row, ImportField field)
        {
            var column = Columns.FirstOrDefault(c => c.SelectedField == field);
            // Returns "" when no column is mapped to the field or when the cell is null, so
            // callers never see null.
            return column != null && row.Values[column.Index] != null ? row.Values[column.Index] : "";
        }

        /// <returns> null if the row is fine, otherwise a message about why it can't go in. </returns>
        string Validate(ImportRow row, ImportDestination destination, out string leafPath)
        {
            // An empty leafPath means the credential is stored without a leaf.
            leafPath = "";

            if(string.IsNullOrWhiteSpace(Value(row, ImportField.Name)))
                return "Name is empty";

            string secondFactor = Value(row, ImportField.SecondFactor);
            // An MFA value, when present, must pass OTPAuth.ValidateOTPUri; an empty value is
            // allowed.
            if(secondFactor != "" && !OTPAuth.ValidateOTPUri(secondFactor))
                return "Invalid MFA secret";

            if(destination.IsVault)
            {
                // The row's own leaf cell wins; the default leaf is used only when that cell is
                // empty or blank.
                string leaf = Value(row, ImportField.AccountLeaf).Trim();
                if(leaf == "" && ComboDefaultLeaf.SelectedItem is string selected && selected != NoLeaf)
                    leaf = selected;

                if(leaf != "")
                {
                    // Matched ignoring case, but the server's spelling is what gets stored. For
                    // example, a cell "accounts" matching leaf "Accounts" yields leafPath
                    // "Accounts".
                    RESTData.AccountLeaf existing = Leafs.FirstOrDefault(l =>
                        string.Equals(l.Path, leaf, StringComparison.OrdinalIgnoreCase));
                    if(existing == null)
                        return "Leaf '" + leaf + "' does not exist - create it in the Portal or change it";
                    leafPath = existing.Path;
                }
            }

            return null;
        }

        /// <summary>
        /// Id 0 and the current local time; each field comes from its mapped column or is "".
        /// </summary>
        UnencryptedTechAccount BuildTechAccount(ImportRow row) =>
            new UnencryptedTechAccount
            {
                TechPasswordId = 0,
                Name = Value(row, ImportField.Name),
                Site = Value(row, ImportField.Site),
                Description = Value(row, ImportField.Description),
                LastChanged = DateTime.Now,
                UserName = Value(row, ImportField.UserName),
                Password = Value(row, ImportField.Password),
                SecondFactor = Value(row, ImportField.SecondFactor),
                Note = Value(row, ImportField.Note)
            };

        /// <summary>
        /// Like BuildTechAccount, with the vault's Id and name, IsShared true and the leaf path
        /// that Validate checked.
        /// </summary>
        UnencryptedVaultAccount BuildVaultAccount(ImportRow row, VaultData vault, string leafPath) =>
            new UnencryptedVaultAccount
            {
                VaultPasswordId = 0,
                VaultId = vault.Vault.VaultId,
                VaultName = vault.Vault.Name,
                IsShared = true,
                AccountLeaf = leafPath,
                Name = Value(row, ImportField.Name),
                Site = Value(row, ImportField.Site),
                Description = Value(row, ImportField.Description),
                LastChanged = DateTime.Now,
                UserName = Value(row, ImportField.UserName),
                Password = Value(row, ImportField.Password),
                SecondFactor = Value(row, ImportField.SecondFactor),
                Note = Value(row, ImportField.Note)
            };

        async void ButtonImport_Click(object sender, RoutedEventArgs e)
        {
            if(IsImporting || !(ComboDestination.SelectedItem is ImportDestination destination)) return;

            // Writes any cell still being edited into Values before the rows are read.
            DataGridImport.CommitEdit(DataGridEditingUnit.Row, true);

            List<ImportRow> selected = Rows.Where(r => r.IsSelected).ToList();
            if(selected.Count == 0) return;

            // The connection is checked before asking for confirmation, so the user isn't asked
            // about an import that can't run.
            if(!MainWindow.TechIDHost.CheckConnection(false))
            {
                MessageBox.Show("Can't reach the server. Nothing was imported.", "Import");
                return;
            }

            if(MessageBox.Show($"Import {selected.Count} credential{(selected.Count == 1 ? "" : "s")} into " +
                $"{destination.Label}?", "Import", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;

            // Set before the first await so clicks made while the import runs are ignored and the
            // controls are disabled.
            IsImporting = true;
            UpdateSelectAllAndButtons();

            int imported = 0, duplicates = 0, attention = 0;
            try
            {
                SetStatus("Refreshing current passwords...");

                // Existing passwords are refreshed so IsDuplicate compares against current data. A
                // vault is also prepared for comparison and the leaves reloaded for Validate. The
                // early return still runs the finally block, but skips the summary.
                if(destination.Vault != null)
                {
                    MainWindow.VaultPasswords.RefreshAccountInfo(true);
                    if(!MainWindow.VaultPasswords.PrepareVaultForCompare(destination.Vault.Vault.VaultId))
                    {
                        SetStatus("Nothing was imported.");
                        MessageBox.Show("The key for " + destination.Vault.Vault.Name + " could not be loaded. " +
                            "Nothing was imported.", "Import");
                        return;
                    }
                    RefreshLeafs();
                }
                else
                {
                    MainWindow.TechPasswords.RefreshAccountInfo(true);
                }

                // Credentials posted in this run, so two identical rows in the file catch each
                // other as duplicates.
                List<UnencryptedTechAccount> importedTech = new List<UnencryptedTechAccount>();
                List<UnencryptedVaultAccount> importedVault = new List<UnencryptedVaultAccount>();

                int done = 0;
                foreach(ImportRow row in selected)
                {
                    SetStatus($"Importing {++done} of {selected.Count}...");
                    row.Status = "";

                    string problem = Validate(row, destination, out string leafPath);
                    if(problem != null)
                    {
                        row.Status = problem;
                        attention++;
                        continue;
                    }

                    bool duplicate;
                    Func<(bool ok, string error)> post;
                    Action remember;

                    if(destination.Vault != null)
                    {
                        UnencryptedVaultAccount account = BuildVaultAccount(row, destination.Vault, leafPath);
                        duplicate = MainWindow.VaultPasswords.IsDuplicate(account) ||
                            importedVault.Any(a => VaultPasswordsControl.SameCredential(a, account));

                        // The REST object and vault Id are built on the UI thread; only the post
                        // delegate runs on the worker thread.
                        RESTData.VaultPassword restPassword = account.ToRESTDataVaultPassword();
                        int vaultId = account.VaultId;
                        post = () =>
                        {
                            bool ok = MainWindow.VaultPasswords.PostCredential(restPassword, vaultId,
                                out RESTData.SimpleReturn _, out string error);
                            return (ok, error);
                        };
                        remember = () => { importedVault.Add(account); };
                    }
                    else
                    {
                        UnencryptedTechAccount account = BuildTechAccount(row);
                        duplicate = MainWindow.TechPasswords.IsDuplicate(account) ||
                            importedTech.Any(a => TechPasswordsControl.SameCredential(a, account));

                        RESTData.TechPassword restPassword = account.ToRESTDataTechPassword();
                        post = () =>
                        {
                            bool ok = MainWindow.TechPasswords.PostCredential(restPassword,
                                out RESTData.SimpleReturn _, out string error);
                            return (ok, error);
                        };
                        remember = () => { importedTech.Add(account); };
                    }

                    // Duplicates are dropped from the grid and counted, not posted.
                    if(duplicate)
                    {
                        MainWindow.LogMessage("Import: duplicate password '" + Value(row, ImportField.Name) +
                            "' not imported.");
                        Rows.Remove(row);
                        duplicates++;
                        continue;
                    }

                    // Each row is awaited before the next starts, and the code resumes on the UI
                    // thread, where it removes the row and updates the status.
                    var (ok, error) = await System.Threading.Tasks.Task.Run(post);
                    if(ok)
                    {
                        // Recorded only after a successful post, so a failed row doesn't cause a
                        // later identical row to be skipped.
                        remember();
                        Rows.Remove(row);
                        imported++;
                    }
                    else
                    {
                        row.Status = "Failed: " + error;
                        attention++;
                    }
                }
            }
            catch(Exception ex)
            {
                // An exception ends the loop; rows already handled stay removed, and the rest stay
                // in the grid with their selection.
                MainWindow.LogMessage($"Import: stopped with an error: {ex.Message} {ex.StackTrace}.");
                MessageBox.Show("Import stopped with an error: " + ex.Message, "Import");
            }
            finally
            {
                // Runs on success, error or early return: it clears the flag, reloads the
                // destination's passwords and re-enables the controls.
                IsImporting = false;
                if(destination.Vault != null)
                    MainWindow.VaultPasswords.RefreshAccountInfo(true);
                else
                    MainWindow.TechPasswords.RefreshAccountInfo(true);
                UpdateSelectAllAndButtons();
            }

            // For example, "1 imported, 2 duplicates skipped, 1 needs attention"; this also runs
            // after a caught exception.
            SetStatus($"{imported} imported, {duplicates} duplicate{(duplicates == 1 ? "" : "s")} skipped, " +
                $"{attention} need{(attention == 1 ? "s" : "")} attention.");
        }

        void SetStatus(string message) { TextBlockStatus.Text = message; }

        #endregion

        void ButtonOpenFile_Click(object sender, RoutedEventArgs e)
        {
            if(IsImporting) return;

            // Asks only when rows are loaded, because LoadFile clears the grid.
            if(Rows.Count > 0 && MessageBox.Show("Replace the rows in the grid with a new file?", "Import",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;

            OpenFileDialog dlg = new OpenFileDialog
            {
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Filter = "csv files (*.csv)|*.csv|All files (*.*)|*.*",
                FilterIndex = 1,
                RestoreDirectory = true,
                CheckFileExists = true
            };

            if(dlg.ShowDialog() == true)
                LoadFile(dlg.FileName);
        }
    }
}
