/*
 * Shows the archived credentials of one vault account in a grid and lets the user send or copy
 * values from the selected row. ShowHistory sets the account and calls RefreshAccountInfo, which
 * loads archive entries from the server through LoadPasswords. If the load fails, the view model
 * is marked offline and cached, and the last list loaded for the same account stays on screen.
 * UnfilteredAccountInfo is the state shared by these methods: it is reset when the account ID
 * changes or the history is cleared. The settings and search overrides do nothing here.
 */
using static Telreria.RESTData;
using Telreria.Unencrypted;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telreria.TechClient
{
    public partial class VaultCredentialHistoryControl : RSDataGridInterface<UnencryptedVaultArchive>
    {
        protected override string OptionPrefix => "VaultHistoryTab";
        /// <summary>
        /// Holds the last list that loaded successfully. It stays in place across refreshes so that
        /// a failed reload for the same account still shows the earlier rows.
        /// </summary>
        private List<UnencryptedVaultArchive> UnfilteredAccountInfo = new();
        /// <summary>
        /// Passed by ref to the base SortDataGrid helper, which may change it.
        /// </summary>
        private DataGridColumn DefaultDataGridSortColumn;
        /// <summary>
        /// Registered without metadata, so it has no change callback: setting VaultAccount alone
        /// does not reload anything, and ShowHistory does the loading.
        /// </summary>
        public static readonly DependencyProperty VaultAccountProperty = DependencyProperty.Register("VaultAccount", typeof(UnencryptedVaultAccount), typeof(VaultCredentialHistoryControl));
        public UnencryptedVaultAccount VaultAccount { get => (UnencryptedVaultAccount)GetValue(VaultAccountProperty); set => SetValue(VaultAccountProperty, value); }
        public VaultPasswordHistoryViewModel VM { get; set; }

        /// <summary>
        /// F5 runs this command, which the constructor binds to ButtonRefresh_Click.
        /// </summary>
        public static RoutedCommand Refresh = new(nameof(Refresh), typeof(VaultCredentialHistoryControl), new InputGestureCollection { new KeyGesture(Key.F5) });
        
        public VaultCredentialHistoryControl()
        {
            VM = new VaultPasswordHistoryViewModel();
            InitializeComponent();
            // The default sort is by creation date, descending, so the newest archived entries
            // come first.
            DefaultDataGridSortColumn = DataGridColumnDateCreated;
            SortedDirection = System.ComponentModel.ListSortDirection.Descending;
            CommandBindings.Add(new CommandBinding(Refresh, ButtonRefresh_Click));
        }
        public void ShowHistory(UnencryptedVaultAccount vaultAccount)
        {
            // The cache is dropped only when the ID changes, and the null-conditionals treat null
            // against null as equal. Showing account 7 again keeps its rows, so an offline refresh
            // still shows them. Switching from 7 to 9 empties the list, so a failed load for 9
            // shows an empty grid rather than the history of 7.
            if (VaultAccount?.VaultPasswordId != vaultAccount?.VaultPasswordId)
                UnfilteredAccountInfo = new();
            VaultAccount = vaultAccount;
            RefreshAccountInfo();
        }
        /// <summary>
        /// Clears the grid locally without contacting the server.
        /// </summary>
        public void ClearHistory()
        {
            VaultAccount = null;
            UnfilteredAccountInfo = new();
            DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;
        }
        #region Settings
        public override void SaveSpecialOptions() { }
        public override void SaveBeforeExit() { }
        protected override void LoadColumnIndexOption(DataGridColumn column, string name) { }
        protected override void LoadSortColumn() { }
        protected override void LoadSpecialOptions() { }
        protected override void LoadOptionsFromPreviousExit() { }
        #endregion Settings

        #region Buttons
        /// <summary>
        /// Goes through CallDispatched with this control's Dispatcher, whereas RefreshAccountInfo
        /// writes LabelRemainingSeconds directly.
        /// </summary>
        public override void SetMessage(string message = "") => CallDispatched(Dispatcher, () => LabelRemainingSeconds.Text = message);
        protected override void ResetAllButtonLabels()
        {
            TextBlockSendBoth.Text = Consts.ButtonText.SendBoth;
            TextBlockSendUsername.Text = Consts.ButtonText.SendUserName;
            TextBlockSendPassword.Text = Consts.ButtonText.SendPassword;
            TextBlockSendOTP.Text = Consts.ButtonText.SendOTP;
            // Also clears any warning left by an earlier send.
            LabelSpecialWarning.Text = "";
        }
        #endregion Buttons

        #region Connection
        // Always loads from server
        private List<VaultPasswordArchive> LoadPasswords(int VaultPasswordId)
        {
            MainWindow.LogMessage($"Run: VaultCredentialHistoryControl.LoadPasswords {DateTime.Now.ToLocalTime()}");
            List<VaultPasswordArchive> passwords = new();
            try
            {
                MainWindow.LogMessage($"Refreshing Vault Password History for {VaultPasswordId} at {DateTime.Now.ToLocalTime()}");
                // Any exception from the connection check or from the fetch ends up in the catch
                // below.
                MainWindow.TechIDHost.CheckConnection(true);
                passwords = MainWindow.TechIDHost.tech.GetArchiveVaultPasswordInfoList(VaultPasswordId, MainWindow.Keys.RSAWrapper);
                VM.IsOnline = true;
                VM.InfoIsCached = false;
            }
            catch(Exception ex)
            {
                // Logged only at Info level. The method then returns the empty list, and the flags
                // tell the caller not to use it.
                MainWindow.LogMessage($"Failed loading Vault Password History for {VaultPasswordId}: {ex.Message}.", BasicLogger.LogLevels.Info);
                VM.IsOnline = false;
                VM.InfoIsCached = true;
            }

            // An empty list is also a valid result when there is no history, so callers must check
            // VM.InfoIsCached rather than whether the list is empty.
            return passwords;
        }
        /// <summary>
        /// Both parameters are ignored, and every call reloads from the server.
        /// </summary>
        public override void RefreshAccountInfo(bool alwaysRefresh = false, int unused = -1) => RefreshAccountInfo();
        
        private void RefreshAccountInfo()
        {
            // Without an account there is nothing to load, so the user is sent back to the vault
            // passwords tab and the grid is left unchanged.
            if (VaultAccount == null)
            {
                MainWindow.LogMessage($"VaultAccount is null! {DateTime.Now.ToLocalTime()}");
                MainWindow.SwapToVaultPasswordsTab();
                return;
            }
            try
            {
                var passwords = LoadPasswords(VaultAccount.VaultPasswordId);
                // The list is replaced only after a successful load. On failure the previous list
                // is kept, which may be the empty list ShowHistory has just created.
                if (!VM.InfoIsCached)
                    UnfilteredAccountInfo = UnencryptedVaultArchive.FromRestData(VaultAccount, passwords).ToList();
                // ItemsSource is reassigned even for cached data, so the grid shows whatever list
                // is current.
                DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;

                if (VM.InfoIsCached)
                {
                    LabelRemainingSeconds.Text = "cached account" + Environment.NewLine + "data shown";
                }
                else
                {
                    LabelRemainingSeconds.Text = "";
                }
                // Sorting happens after ItemsSource is set. Button states are then recomputed
                // because the selection may have changed with the new items.
                SortDataGrid();
                UpdateSelectedRowDependents();
            }
            catch (Exception ex)
            {
                // Failures in conversion or sorting are shown to the user with the stack trace
                // instead of being passed to the caller.
                MessageBox.Show("Error in VaultCredentialHistoryControl.RefreshAccountInfo: " + ex.Message + ' ' + ex.StackTrace);
            }
        }
        protected override void SortDataGrid() => SortDataGrid(DataGridUsernamesPasswords, DataGridColumnDateCreated, ref SortedDirection, ref DefaultDataGridSortColumn);
        #endregion Connection

        #region Checkboxes
        // Used in both RefreshAccountInfo and DataGridUsernamesPasswords_SelectionChanged to keep buttons updated
        private void UpdateSelectedRowDependents()
        {
            // Both flags are reset first so that the buttons end up disabled when no row is
            // selected. HasSecondFactor and HasNote change only when a row is selected and
            // otherwise keep their previous values.
            VM.PasswordItemsEnabled = false;
            VM.UserNameItemsEnabled = false;
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultArchive uaItem)
            {
                // For example, a row with an empty password and the user name "admin" disables the
                // password items and enables the user name items.
                VM.PasswordItemsEnabled = !string.IsNullOrEmpty(uaItem.Password);
                VM.UserNameItemsEnabled = !string.IsNullOrEmpty(uaItem.UserName);
                VM.HasSecondFactor = !string.IsNullOrEmpty(uaItem.SecondFactor);
                VM.HasNote = !string.IsNullOrEmpty(uaItem.Note);
            }
        }
        #endregion Checkboxes

        #region Search
        protected override void ClearSearch(bool andApplyFilters) { }
        protected override void ApplySearchFilters(bool clearWindowTitles = true) { }
        #endregion Search

        #region Events
        // Quick way to turn on/off dark mode
        private void TelreriaSoftware_MouseDoubleClick(object sender, MouseEventArgs e) => MainWindow.ToggleDarkMode();

        /// <summary>
        /// This handler is called directly both by the Refresh button and by the F5 command
        /// binding.
        /// </summary>
        private void ButtonRefresh_Click(object sender, RoutedEventArgs re) => RefreshAccountInfo();

        /// <summary>
        /// Each send handler passes the selected row, or null when nothing is selected, together
        /// with the text block whose label switches to the cancel text, the warning label, the
        /// cancel text, the part to send and the usage type, to the inherited SendCredential.
        /// </summary>
        private void ButtonSendBothSAM_Click(object sender, RoutedEventArgs e) => SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultArchive, TextBlockSendBoth, LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.BothSAM, Consts.UsageType.SendBoth);
        private void ButtonSendBothUPN_Click(object sender, RoutedEventArgs e) => SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultArchive, TextBlockSendBoth, LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.BothUPN, Consts.UsageType.SendBoth);
        private void ButtonSendBothNoDomain_Click(object sender, RoutedEventArgs e) => SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultArchive, TextBlockSendBoth, LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.BothNoDomain, Consts.UsageType.SendBoth);
        private void ButtonSendBoth_Click(object sender, RoutedEventArgs e) => SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultArchive, TextBlockSendBoth, LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.Both, Consts.UsageType.SendBoth);

        private void ButtonSendUsernameSAM_Click(object sender, RoutedEventArgs e) => SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultArchive, TextBlockSendUsername, LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserNameSAM, Consts.UsageType.SendUser);
        private void ButtonSendUsernameUPN_Click(object sender, RoutedEventArgs e) => SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultArchive, TextBlockSendUsername, LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserNameUPN, Consts.UsageType.SendUser);
        private void ButtonSendUsernameNoDomain_Click(object sender, RoutedEventArgs e) => SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultArchive, TextBlockSendUsername, LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserNameNoDomain, Consts.UsageType.SendUser);
        private void ButtonSendUsername_Click(object sender, RoutedEventArgs e) => SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultArchive, TextBlockSendUsername, LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserName, Consts.UsageType.SendUser);

        private void ButtonSendPassword_Click(object sender, RoutedEventArgs e) => SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultArchive, TextBlockSendPassword, LabelSpecialWarning, Consts.ButtonText.CancelPassword, Consts.GetWhat.Password, Consts.UsageType.SendPass);
        private void ButtonSendOTP_Click(object sender, RoutedEventArgs e) => SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultArchive, TextBlockSendOTP, LabelSpecialWarning, Consts.ButtonText.CancelOTP, Consts.GetWhat.OTP, Consts.UsageType.SendOTP);

        /// <summary>
        /// Each copy handler passes the selected row, the part to copy, the usage type and the
        /// confirmation text to the inherited CopyCredential.
        /// </summary>
        private void ButtonCopyUsername_Click(object sender, RoutedEventArgs e) => CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultArchive, Consts.GetWhat.UserName, Consts.UsageType.CopyUser, "User Name\nCopied");
        private void ButtonCopyUsernameNoDomain_Click(object sender, RoutedEventArgs e) => CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultArchive, Consts.GetWhat.UserNameNoDomain, Consts.UsageType.CopyUser, "User Name\nCopied");
        private void ButtonCopyUsernameSAM_Click(object sender, RoutedEventArgs e) => CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultArchive, Consts.GetWhat.UserNameSAM, Consts.UsageType.CopyUser, "User Name\nCopied");
        private void ButtonCopyUsernameUPN_Click(object sender, RoutedEventArgs e) => CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultArchive, Consts.GetWhat.UserNameUPN, Consts.UsageType.CopyUser, "User Name\nCopied");

        /// <summary>
        /// The confirmation text includes Consts.ClipboardClearSeconds so that the user sees when
        /// the password is cleared.
        /// </summary>
        private void ButtonCopyPassword_Click(object sender, RoutedEventArgs e) => CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultArchive, Consts.GetWhat.Password, Consts.UsageType.CopyPass, $"Password Copied\n(Cleared in {Consts.ClipboardClearSeconds}s)");
        private void ButtonCopyOTP_Click(object sender, RoutedEventArgs e) => CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultArchive, Consts.GetWhat.OTP, Consts.UsageType.CopyOTP, "OTP Copied");

        private void TextBox_MouseWheel(object sender, MouseWheelEventArgs e) // Used to stop wheeling in TextBox
        {
            e.Handled = true;
        }
        private void TextBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e) // Used to stop double-click in TextBox
        {
            e.Handled = true;
        }
        /// <summary>
        /// Keeps the enabled buttons in step with the row that is now selected.
        /// </summary>
        private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSelectedRowDependents();
        #endregion Events
        }
}
