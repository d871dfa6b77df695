/*
 * Shows the archived credential history of one tech account in a data grid and lets the user send
 * or copy the selected entry's username, password or OTP. ShowHistory stores the account in the
 * TechAccount dependency property, then RefreshAccountInfo fetches archive records through
 * LoadPasswords, turns them into UnencryptedTechArchive rows, binds them to the grid and sorts by
 * creation date. LoadPasswords records online or cached state on the view model, and the refresh
 * step reads that state right afterwards to label the data. Each selection change recomputes which
 * send and copy controls the view model enables, and F5 or the refresh button reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telreria.Unencrypted;

namespace Telreria.TechClient
{
    public partial class TechPasswordHistoryControl : RSDataGridInterface<UnencryptedTechArchive>
    {
        /// <summary>
        /// F5 is attached as the input gesture, and the constructor binds this command to
        /// ButtonRefresh_Click, so pressing F5 runs the same reload as the button.
        /// </summary>
        public static RoutedCommand Refresh = new RoutedCommand("Refresh", typeof(TechPasswordHistoryControl), new InputGestureCollection { new KeyGesture(System.Windows.Input.Key.F5) });
        /// <summary>
        /// Registered as a dependency property so XAML can bind to the current account;
        /// ClearHistory sets it to null, which makes any later refresh go back to the passwords
        /// tab.
        /// </summary>
        public static readonly DependencyProperty TechAccountProperty = DependencyProperty.Register("TechAccount", typeof(UnencryptedTechAccount), typeof(TechPasswordHistoryControl));

        protected override string OptionPrefix => "TechPasswordHistoryTab";
        public UnencryptedTechAccount TechAccount
        {
            get { return (UnencryptedTechAccount)GetValue(TechAccountProperty); }
            set { SetValue(TechAccountProperty, value); }
        }
        /// <summary>
        /// Passed by ref to the shared sort helper, so that helper can replace the stored default
        /// column.
        /// </summary>
        private DataGridColumn DefaultDataGridSortColumn;
        public TechPasswordHistoryViewModel VM { get; set; }
        /// <summary>
        /// Holds the rows last loaded and serves as the grid's ItemsSource; each reload assigns a
        /// new list rather than changing the old one.
        /// </summary>
        private List<UnencryptedTechArchive> UnfilteredAccountInfo = new List<UnencryptedTechArchive>();
        public TechPasswordHistoryControl()
        {
            this.VM = new TechPasswordHistoryViewModel();

            InitializeComponent();
            // The date-created column is the starting default sort column.
            this.DefaultDataGridSortColumn = this.DataGridColumnDateCreated;

            CommandBindings.Add(new CommandBinding(Refresh, new ExecutedRoutedEventHandler(this.ButtonRefresh_Click)));
        }

        public void ShowHistory(UnencryptedTechAccount techAccount)
        {
            // The account must be set before the refresh, because RefreshAccountInfo reads
            // TechAccount and leaves the tab when it is null.
            this.TechAccount = techAccount;
            RefreshAccountInfo();
        }
        public void ClearHistory()
        {
            this.TechAccount = null;
            // A new empty list is bound to the grid, so rows of the previous account stop being
            // shown.
            UnfilteredAccountInfo = new List<UnencryptedTechArchive>();
            this.DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;
        }

        #region "load/save options"
        public override void SaveSpecialOptions()
        {
        }
        public override void SaveBeforeExit()
        {
        }

        protected override void LoadColumnIndexOption(DataGridColumn column, string name)
        {
        }
        protected override void LoadSortColumn()
        {
        }

        protected override void LoadSpecialOptions()
        {

        }

        protected override void LoadOptionsFromPreviousExit()
        {

        }
        #endregion
        #region "control"
        public override void SetMessage(string message = "")
        {
            RSDataGridInterface<UnencryptedTechArchive>.CallDispatched(this.Dispatcher, () =>
            {
                // RefreshAccountInfo writes its cached-data notice to this same label, so a
                // message set here replaces that notice.
                LabelRemainingSeconds.Text = message;
            });

        }
        protected override void ResetAllButtonLabels()
        {
            // Each send click hands its caption TextBlock and a cancel caption to SendCredential;
            // this puts every send caption back and blanks the warning label.
            TextBlockSendBoth.Text = Consts.ButtonText.SendBoth;
            TextBlockSendUsername.Text = Consts.ButtonText.SendUserName;
            TextBlockSendPassword.Text = Consts.ButtonText.SendPassword;
            TextBlockSendOTP.Text = Consts.ButtonText.SendOTP;
            LabelSpecialWarning.Text = "";
        }


        /// <summary>
        /// Returns the archive records for the id, or an empty list if any step throws. On success
        /// it sets IsOnline true and InfoIsCached false, and on failure the reverse;
        /// RefreshAccountInfo reads InfoIsCached right after this call.
        /// </summary>
        List<RESTData.TechPasswordArchive> LoadPasswords(int TechPasswordId)
        {
            MainWindow.LogMessage($"Run: TechPasswordHistoryControl.LoadPasswords {DateTime.Now.ToLocalTime()}");
            List<RESTData.TechPasswordArchive> empty = new List<RESTData.TechPasswordArchive>();
            try
            {
                MainWindow.LogMessage($"Refreshing Tech Password History for {TechPasswordId} at {DateTime.Now.ToLocalTime()}");
                // The connection check sits inside the try, so a failed connection takes the same
                // fallback path as a failed fetch.
                MainWindow.TechIDHost.CheckConnection(true);
                var techArchiveData = MainWindow.TechIDHost.tech.GetArchiveTechPasswordInfoList(TechPasswordId, MainWindow.Keys.RSAWrapper);
                VM.IsOnline = true;
                VM.InfoIsCached = false;
                return techArchiveData;
            }
            catch (Exception eX)
            {
                // The failure is only logged at Info level; the user sees the cached-data label
                // instead of an error box.
                MainWindow.LogMessage($"Failed loading Tech Password History for {TechPasswordId}: {eX.Message}.", BasicLogger.LogLevels.Info);
                VM.IsOnline = false;
                VM.InfoIsCached = true;
                return empty;
            }

        }
        public override void RefreshAccountInfo(bool alwaysRefresh = false, int unused = -1)
        {
            RefreshAccountInfo();
        }

        void RefreshAccountInfo()
        {
            // Without an account there is nothing to load, so the user is sent back to the
            // passwords tab.
            if (TechAccount == null)
            {
                MainWindow.LogMessage($"TechAccount is null! {DateTime.Now.ToLocalTime()}");
                MainWindow.SwapToTechPasswordsTab();
                return;
            }

            try
            {
                // LoadPasswords has to run before the InfoIsCached check below, because it sets
                // that flag. For example, if the server cannot be reached, the list is empty,
                // InfoIsCached becomes true and the label reads "cached account / data shown".
                UnfilteredAccountInfo = UnencryptedTechArchive.FromRestData(TechAccount, LoadPasswords(TechAccount.TechPasswordId)).ToList();
                DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;

                if (VM.InfoIsCached == true)
                {
                    LabelRemainingSeconds.Text = "cached account" + Environment.NewLine + "data shown";
                }
                else
                {
                    LabelRemainingSeconds.Text = "";
                }

                // The grid is sorted again after every rebind, and then the button states are
                // recomputed for the new rows.
                SortDataGrid();
                this.UpdateSelectedRowDependents();
            }
            catch (Exception eX)
            {
                System.Windows.MessageBox.Show("Error in TechPasswordHistoryControl.RefreshAccountInfo: " + eX.Message + " " + eX.StackTrace);
            }
        }
        protected override void SortDataGrid()
        {
            // The date-created column is passed every time as the column to sort by.
            RSDataGridInterface<UnencryptedTechArchive>.SortDataGrid(this.DataGridUsernamesPasswords, this.DataGridColumnDateCreated, ref SortedDirection, ref DefaultDataGridSortColumn);
        }

        private void UpdateSelectedRowDependents()
        {
            // Both flags are cleared first, so that when no row is selected the username and
            // password controls stay disabled.
            VM.PasswordItemsEnabled = false;
            VM.UserNameItemsEnabled = false;

            var row = DataGridUsernamesPasswords.SelectedItem as UnencryptedTechArchive;
            if (row != null)
            {
                // Each flag follows whether its field has text; a row with a username but an empty
                // password enables only the username items.
                VM.PasswordItemsEnabled = !string.IsNullOrEmpty(row.Password);
                VM.UserNameItemsEnabled = !string.IsNullOrEmpty(row.UserName);
                VM.HasSecondFactor = !string.IsNullOrEmpty(row.SecondFactor);
                VM.HasNote = !string.IsNullOrEmpty(row.Note);
            }
        }

        protected override void ClearSearch(bool andApplyFilters)
        {
        }

        protected override void ApplySearchFilters(bool clearWindowTitles = true)
        {
        }

        #endregion

        #region "Events Help Buttons etc"
        private void TelreriaSoftware_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            MainWindow.ToggleDarkMode();
        }

        private void ButtonRefresh_Click(object sender, RoutedEventArgs re)
        {
            RefreshAccountInfo();
        }

        private void ButtonSendBoth_Click(object sender, RoutedEventArgs e)
        {
            // Every send handler passes the selected row, its own caption TextBlock, the shared
            // warning label, a cancel caption, the field to fetch and a usage type; only these
            // arguments differ between them.
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedTechArchive, TextBlockSendBoth, LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.Both, Consts.UsageType.SendBoth, false);
        }

        private void ButtonSendUsername_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedTechArchive, TextBlockSendUsername, LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserName, Consts.UsageType.SendUser, false);
        }

        private void ButtonSendPassword_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedTechArchive, TextBlockSendPassword, LabelSpecialWarning, Consts.ButtonText.CancelPassword, Consts.GetWhat.Password, Consts.UsageType.SendPass, false);
        }
        private void ButtonSendOTP_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedTechArchive, TextBlockSendOTP, LabelSpecialWarning, Consts.ButtonText.CancelOTP, Consts.GetWhat.OTP, Consts.UsageType.SendOTP, false);
        }

        private void ButtonCopyUsername_Click(object sender, RoutedEventArgs e)
        {
            // The two username copy handlers differ only in the field selector: both log usage as
            // CopyUser and show the same confirmation text.
            CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedTechArchive, Consts.GetWhat.UserName, Consts.UsageType.CopyUser, "User Name\nCopied");
        }
        private void ButtonCopyUsernameNoDomain_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedTechArchive, Consts.GetWhat.UserNameNoDomain, Consts.UsageType.CopyUser, "User Name\nCopied");
        }

        private void ButtonCopyPassword_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation text includes Consts.ClipboardClearSeconds, so changing that
            // constant changes the message too.
            CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedTechArchive, Consts.GetWhat.Password, Consts.UsageType.CopyPass, $"Password Copied\n(Cleared in {Consts.ClipboardClearSeconds}s)");
        }

        private void ButtonCopyOTP_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedTechArchive, Consts.GetWhat.OTP, Consts.UsageType.CopyOTP, "OTP Copied");
        }

        private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedRowDependents();
        }
        #endregion

        private void TextBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Prevent scrolling inside the textbox.
            e.Handled = true;
        }
        private void TextBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the double-click as handled stops the routed event from reaching any later
            // handlers.
            e.Handled = true;
        }

    }
}
