/*
 * Lists vault share requests in a sortable grid and lets the user approve or deny the selected
 * one. RefreshAccountInfo fetches the request messages through LoadPasswords, turns them into
 * rows, and swaps them into VM.AccountsDict under a static lock. It then re-sorts the grid and
 * shows the tab only when at least one request exists. Selecting a row enables the action buttons.
 * Approving sends the vault's private key to the requesting tech, denying rejects the request by
 * its id, and either one refreshes the list when the server reports success. Sort and column
 * settings are saved to and restored from MainWindow.Options under OptionPrefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telreria.TechClient;
using Telreria.Unencrypted;

namespace Telreria.TechClient
{
/// <summary>
/// Adds to the grid view model a flag for whether a request row is selected, which
/// UpdateSelectedRowDependents sets.
/// </summary>
public class VaultRequestsControlViewModel : RSDataGridViewModel<VaultShareMessageRow>
{
   private bool buttonsEnabled;

   public bool ButtonsEnabled {
      get => buttonsEnabled;
      set => SetProperty(ref buttonsEnabled, value);
   }
}

public partial class VaultRequestsControl : RSDataGridInterface<VaultShareMessageRow>
{
   /// <summary>
   /// F5 raises this command, and the binding added in the constructor sends it to
   /// ButtonRefresh_Click, the same path as the refresh button.
   /// </summary>
   public static readonly System.Windows.Input.RoutedCommand Refresh = new(nameof(Refresh), typeof(VaultRequestsControl), [new System.Windows.Input.KeyGesture(System.Windows.Input.Key.F5)]);

   /// <summary>
   /// Static, so one lock is shared by every instance of this control and guards replacing
   /// AccountsDict.
   /// </summary>
   private static readonly object UnfilteredAccountInfoLock = new();
   public VaultRequestsControlViewModel VM { get; set; }

   private static int DateComparator(VaultShareMessageRow x, VaultShareMessageRow y) =>
       x.ShareRequestDateTime.CompareTo(y.ShareRequestDateTime);

   /// <summary>
   /// Prepended to option keys, giving for example "VaultRequestsTab_SortColumn" and
   /// "VaultRequestsTab_SortDirection".
   /// </summary>
   protected override string OptionPrefix => "VaultRequestsTab";

   public VaultRequestsControl() {
      VM = new VaultRequestsControlViewModel();
      InitializeComponent();
      // Sorting by request date is the default. The same entry is also the last item in
      // AccountInfoColumns, so it is found like any other column when the sort column is saved or
      // loaded.
      DefaultSortColumn = new AccountInfoColumn<VaultShareMessageRow> { column = DataGridColumnDateRequested, name = "Date Requested", comparator = (x, y) => AccountInfoColumn<VaultShareMessageRow>.DefaultCompare(x.ShareRequestDateTime, y.ShareRequestDateTime) };
      SortedColumn = DefaultSortColumn;
      AccountInfoColumns = [
            new AccountInfoColumn<VaultShareMessageRow> { column = DataGridColumnManager , name = "Manager", comparator = (x, y) => AccountInfoColumn<VaultShareMessageRow>.DefaultCompare(x.ShareByManagerEmail, y.ShareByManagerEmail) },
            new AccountInfoColumn<VaultShareMessageRow> { column = DataGridColumnName , name = "Vault Name", comparator = (x, y) => AccountInfoColumn<VaultShareMessageRow>.DefaultCompare(x.VaultName, y.VaultName) },
            new AccountInfoColumn<VaultShareMessageRow> { column = DataGridColumnDescription , name = "Description", comparator = (x, y) => AccountInfoColumn<VaultShareMessageRow>.DefaultCompare(x.Description, y.Description) },
            new AccountInfoColumn<VaultShareMessageRow> { column = DataGridColumnTechEmail , name = "Tech Email", comparator = (x, y) => AccountInfoColumn<VaultShareMessageRow>.DefaultCompare(x.TechEmail, y.TechEmail) },
            DefaultSortColumn,
          ];
      CommandBindings.Add(new System.Windows.Input.CommandBinding(Refresh, ButtonRefresh_Click));
      // Starts with an empty status label.
      SetMessage("");
      // Saved options are restored before the selection check, and that check disables the buttons
      // because no row is selected yet.
      LoadOptionsFromPreviousExit();
      UpdateSelectedRowDependents();
   }

   private void SaveSortColumn(System.Windows.Controls.DataGridColumn column) {
      // Matches the clicked grid column to its entry. DefaultIfEmpty covers an empty column list,
      // and ?? covers a column with no entry, so both fall back to DefaultSortColumn.
      SortedColumn = (AccountInfoColumns.DefaultIfEmpty(DefaultSortColumn).Where(c => c.column == column).FirstOrDefault()) ?? DefaultSortColumn;
      // A column with no sort direction yields Ascending, the zero value of ListSortDirection.
      SortedDirection = (column.SortDirection.GetValueOrDefault());
      // Reached only when DefaultSortColumn is itself null, since every other case has already
      // fallen back to it.
      if (SortedColumn == null) {
         MainWindow.LogMessage($"SortedColumn invalid: {column} / {SortedColumn}.", BasicLogger.LogLevels.Debug);
         return;
      }
      MainWindow.Options.SetOption(OptionPrefix + "_SortDirection", SortedDirection == System.ComponentModel.ListSortDirection.Descending ? "Descending" : "Ascending");
      MainWindow.Options.SetOption(OptionPrefix + "_SortColumn", SortedColumn.name);
   }

   public override void SaveSpecialOptions() {
   }

   public override void SaveBeforeExit() {
      SaveBeforeExit(AccountInfoColumns);
   }
   protected override void LoadSortColumn() {
      LoadSortColumn(ref AccountInfoColumns, ref DefaultSortColumn, ref SortedColumn, ref SortedDirection);
   }
   protected override void LoadColumnIndexOption(System.Windows.Controls.DataGridColumn column, string name) {
      LoadColumnIndexOption(DataGridUsernamesPasswords, column, name);
   }
   protected override void LoadOptionsFromPreviousExit() {
      LoadOptionsFromPreviousExit(ref AccountInfoColumns);
   }
   protected override void LoadSpecialOptions() {
   }

   /// <summary>
   /// Never throws: connection or fetch errors are logged and an empty list is returned, so the
   /// refresh shows zero requests and hides the tab.
   /// </summary>
   private List<RESTData.VaultShareRequestMessage> LoadPasswords() {
      MainWindow.LogMessage($"Run: {nameof(VaultRequestsControl)}.{nameof(LoadPasswords)} {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
      List<RESTData.VaultShareRequestMessage> shareMsgs = [];
      try {
         MainWindow.LogMessage("Vault Requests Refreshing", BasicLogger.LogLevels.Unspecified);
         MainWindow.TechIDHost.CheckConnection();
         shareMsgs = MainWindow.TechIDHost.vault.GetShareRequestMessages(MainWindow.Keys.RSAWrapper);
      } catch (Exception error) {
         MainWindow.LogMessage("Failed loading Vault Requests: " + error.Message + ".");
      }
      return shareMsgs;
   }

   public override void RefreshAccountInfo(bool alwaysRefresh = false, int unused = -1) {
      MainWindow.LogMessage($"Run: {nameof(VaultRequestsControl)}.{nameof(RefreshAccountInfo)} {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
      try {
         // A hidden control skips the work unless alwaysRefresh is set. Approve and deny call this
         // with the default of false.
         if (!alwaysRefresh && !IsVisible) {
            return;
         }
         MainWindow.LogMessage($"Refreshing Vault Requests at {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
         lock (UnfilteredAccountInfoLock) {
            // Builds a fresh dictionary each time instead of editing the old one, so requests that
            // are no longer returned disappear.
            VM.AccountsDict = new(VaultShareMessageRow.FromRestData(LoadPasswords()));
         }
         SortDataGrid();
         MainWindow.LogMessage($"Done: {nameof(VaultRequestsControl)}.{nameof(RefreshAccountInfo)} with {VM.AccountsDict.Count} requests at {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
         // An empty result hides the Vault Requests tab, and any request shows it.
         MainWindow.ShowVaultRequestsTab(!VM.AccountsDict.IsEmpty);
      } catch (Exception error) {
         MainWindow.LogMessage($"Error in {nameof(VaultRequestsControl)}.{nameof(RefreshAccountInfo)}: {error.Message} {error.StackTrace}.", BasicLogger.LogLevels.Unspecified);
         // Errors during conversion, sorting or tab updates reach the user as a message box that
         // includes the stack trace.
         System.Windows.MessageBox.Show($"Error in {nameof(VaultRequestsControl)}.{nameof(RefreshAccountInfo)}: {error.Message} {error.StackTrace}");
      }
   }
   public override void SetMessage(string message = "") {
      // Routes the label write through CallDispatched with this control's Dispatcher rather than
      // setting Text directly.
      CallDispatched(Dispatcher, () => { LabelRemainingSeconds.Text = message; });
   }
   protected override void ResetAllButtonLabels() {
   }
   protected override void SortDataGrid() {
      // The sort direction and default column are passed by ref, so SortDataGrid can change the
      // stored values.
      SortDataGrid(DataGridUsernamesPasswords, SortedColumn.column, ref SortedDirection, ref DefaultSortColumn.column);
   }

   private void UpdateSelectedRowDependents() {
      // Cleared first, so any selection that is not a request row leaves the buttons disabled.
      VM.ButtonsEnabled = false;
      if (DataGridUsernamesPasswords.SelectedItem is VaultShareMessageRow) {
         VM.ButtonsEnabled = true;
      }
   }

   private void ApproveRequest(VaultShareMessageRow vsr) {
      TelreriaRSAKey? key = MainWindow.VaultKeys.GetKey(vsr.VaultKeyName, vsr.VaultKeyId);
      // If the vault key is not cached, the vault's data is force-reloaded once and the lookup is
      // retried. A second miss stops the approval with a message.
      if (key == null) {
         MainWindow.VaultPasswords.ForceUpdateVaultDataAndLoadVaultKey(vsr.VaultId);
      }
      key = MainWindow.VaultKeys.GetKey(vsr.VaultKeyName, vsr.VaultKeyId);
      if (key == null) {
         System.Windows.MessageBox.Show("Failed to find vault key.");
         return;
      }
      // Sends the vault key to the requesting tech's public key, together with this client's own
      // RSA key. The list is refreshed only when the server reports success.
      RESTData.SimpleReturn returnVal = MainWindow.TechIDHost.vault.SendVaultPrivateKey(vsr.Original.Vault.VaultId, vsr.Original.Tech.PublicKey, key.Key, MainWindow.Keys.RSA);
      if (returnVal.Success) {
         RefreshAccountInfo();
      } else {
         System.Windows.MessageBox.Show($"Error approving request: '{returnVal.Message}'.");
      }
   }

   private void DenyRequest(VaultShareMessageRow vsr) {
      // Denies by the request's own id, not the vault id. On failure the server's message is
      // shown.
      RESTData.SimpleReturn returnVal = MainWindow.TechIDHost.vault.DenyVaultShareRequest(vsr.Original.Request.VaultShareRequestId, MainWindow.Keys.RSAWrapper);
      if (returnVal.Success) {
         RefreshAccountInfo();
      } else {
         System.Windows.MessageBox.Show($"Error denying request: '{returnVal.Message}'.");
      }
   }

   protected override void ClearSearch(bool andApplyFilters) {
   }

   protected override void ApplySearchFilters(bool clearWindowTitles = true) {
   }

   private void ButtonRefresh_Click(object sender, System.Windows.RoutedEventArgs re) {
      RefreshAccountInfo();
   }

   private void DataGridUsernamesPasswords_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
      UpdateSelectedRowDependents();
   }

   /// <summary>
   /// Double-clicking this element toggles dark mode for the main window.
   /// </summary>
   private void TelreriaSoftware_MouseDoubleClick(object sender, System.Windows.Input.MouseEventArgs e) {
      MainWindow.ToggleDarkMode();
   }

   /// <summary>
   /// Does nothing when no request row is selected, which can happen even though the buttons track
   /// the selection.
   /// </summary>
   private void ApproveRequest() {
      if (DataGridUsernamesPasswords.SelectedItem is VaultShareMessageRow vsr) {
         ApproveRequest(vsr);
      }
   }
   private void DenyRequest() {
      if (DataGridUsernamesPasswords.SelectedItem is VaultShareMessageRow vsr) {
         DenyRequest(vsr);
      }
   }

   private void ApproveRequest_Click(object sender, System.Windows.RoutedEventArgs e) {
      ApproveRequest();
   }

   private void DenyRequest_Click(object sender, System.Windows.RoutedEventArgs re) {
      DenyRequest();
   }
}
}
