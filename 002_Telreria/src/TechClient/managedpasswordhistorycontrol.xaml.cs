/*
 * Shows the archived entries of one managed account in a grid and lets the user send or copy
 * credentials from the selected row. ShowHistory stores the account in HistoryPassword, then
 * RefreshAccountInfo fetches the archive list through MainWindow.TechIDHost, turns it into
 * UnencryptedManagedArchive rows, binds them, sorts them by date created and updates the view
 * model flags that enable the actions. A failed fetch marks the view model offline and cached, and
 * the rows loaded earlier stay shown. The option and search overrides do nothing here. Each send
 * or copy button passes the selected row, with a GetWhat and UsageType pair, to the inherited
 * SendCredential or CopyCredential.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using Telreria.Unencrypted;

using static Telreria.RESTData;

namespace Telreria.TechClient
{
    /// <summary>
    /// Adds nothing to RSDataGridViewModel; the control sets its IsOnline, InfoIsCached,
    /// item-enabled, HasSecondFactor and HasNote flags through VM.
    /// </summary>
    public class ManagedPasswordHistoryViewModel : RSDataGridViewModel<UnencryptedManagedArchive>
    {
        // use inherited
    }

    /// <summary>
    /// Interaction logic for ManagedPasswordHistoryControl.xaml
    /// </summary>
    public partial class ManagedPasswordHistoryControl : RSDataGridInterface<UnencryptedManagedArchive>
    {
        protected override string OptionPrefix { get { return "ManagedHistoryTab"; } }

        /// <summary>
        /// F5 raises this command, and the constructor binds it to ButtonRefresh_Click, so the key
        /// reloads the history just as the refresh button does.
        /// </summary>
        public static RoutedCommand Refresh = new RoutedCommand("Refresh", typeof(ManagedPasswordsControl), new InputGestureCollection
        {
                new KeyGesture(Key.F5)
        });

        /// <summary>
        /// Holds the account whose history is shown, with null meaning none; as a dependency
        /// property it can be bound from XAML and raises change notifications.
        /// </summary>
        public static readonly DependencyProperty HistoryPasswordProperty =
            DependencyProperty.Register("HistoryPassword", typeof(UnencryptedManagedAccount),
                typeof(ManagedPasswordHistoryControl));
        // C# property accessor (OPTIONAL)
        public UnencryptedManagedAccount HistoryPassword
        {
            get { return (UnencryptedManagedAccount)GetValue(HistoryPasswordProperty); }
            set { SetValue(HistoryPasswordProperty, value); }
        }

        /// <summary>
        /// Created before InitializeComponent runs, so it already exists while the XAML is loaded.
        /// </summary>
        public ManagedPasswordHistoryViewModel VM { get; set; }
        /// <summary>
        /// Rows from the last successful load; a failed refresh keeps them as cached data, and a
        /// DomainId change or ClearHistory replaces them with an empty list.
        /// </summary>
        private List<UnencryptedManagedArchive> UnfilteredAccountInfo = new();
        /// <summary>
        /// Passed by ref to the base SortDataGrid.
        /// </summary>
        private DataGridColumn DefaultDataGridSortColumn;
        

        public ManagedPasswordHistoryControl()
        {
            VM = new ManagedPasswordHistoryViewModel();
            InitializeComponent();

            // Must come after InitializeComponent, which creates the DataGridColumnDateCreated
            // field from the XAML; before that call the field is null.
            DefaultDataGridSortColumn = DataGridColumnDateCreated;

            this.CommandBindings.Add(new CommandBinding(Refresh, ButtonRefresh_Click));
        }

        public void ShowHistory(UnencryptedManagedAccount value)
        {
            // With null propagation, a null value or a first call with no account yet both count
            // as a change. Example: the shown DomainId is 7. A new DomainId of 7 keeps the old
            // rows, while 9 empties the list, so that if the load fails no rows from account 7
            // appear under account 9.
            if (HistoryPassword?.DomainId != value?.DomainId)
                UnfilteredAccountInfo = new();
            // Must be set before the refresh, which reads HistoryPassword to choose what to load.
            HistoryPassword = value;
            RefreshAccountInfo();
        }

        public void ClearHistory()
        {
            HistoryPassword = null;
            UnfilteredAccountInfo = new();
            // Rebinds the grid to the new empty list; otherwise the grid would keep showing the
            // old list object.
            DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;
        }

        /// <summary>
        /// This override and the load and save overrides below do nothing here.
        /// </summary>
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

        public override void SetMessage(string message = "")
        {
            // LabelRemainingSeconds is shared: RefreshAccountInfo overwrites it with the
            // cached-data notice or an empty string.
            CallDispatched(this.Dispatcher, () =>
            {
                LabelRemainingSeconds.Text = message;
            });
        }

        protected override void ResetAllButtonLabels()
        {
            // Restores the four send captions and clears the warning text block that the send
            // handlers hand to SendCredential together with a Cancel caption.
            TextBlockSendBoth.Text = Consts.ButtonText.SendBoth;
            TextBlockSendUsername.Text = Consts.ButtonText.SendUserName;
            TextBlockSendPassword.Text = Consts.ButtonText.SendPassword;
            TextBlockSendOTP.Text = Consts.ButtonText.SendOTP;
            LabelSpecialWarning.Text = "";
        }

        /// <summary>
        /// Records in VM whether the data came from the server. On success IsOnline is true and
        /// InfoIsCached false; on any exception the flags are reversed and an empty list is
        /// returned. Callers read InfoIsCached, not the list, to tell a failure from an empty
        /// history.
        /// </summary>
        private List<ArchiveAccountInfo> LoadPasswords(int passwordId)
        {
            MainWindow.LogMessage($"Run: ManagedPasswordHistoryControl.LoadPasswords {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
            List<ArchiveAccountInfo> acinfo = new();
            try
            {
                MainWindow.LogMessage($"Refreshing Managed Password History for {passwordId} at {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
                // An exception from the connection check or from the fetch goes to the catch
                // below, so neither flag change on success happens.
                MainWindow.TechIDHost.CheckConnection(true);
                acinfo = MainWindow.TechIDHost.tech.GetArchiveManagedPasswordInfoList(passwordId, MainWindow.Keys.RSAWrapper);
                VM.IsOnline = true;
                VM.InfoIsCached = false;
            }
            catch (Exception ex)
            {
                MainWindow.LogMessage($"Failed loading Managed Password History for {passwordId}: {ex.Message}.", BasicLogger.LogLevels.Info);
                VM.IsOnline = false;
                VM.InfoIsCached = true;
            }

            return acinfo;
        }

        /// <summary>
        /// Both parameters are ignored, so every base call, with or without alwaysRefresh, runs the
        /// private parameterless refresh.
        /// </summary>
        public override void RefreshAccountInfo(bool alwaysRefresh = false, int unused = -1)
        {
            RefreshAccountInfo();
        }

        private void RefreshAccountInfo()
        {
            // With no account there is nothing to load. The user is sent back to the managed
            // passwords tab, and the grid is left unchanged.
            if (HistoryPassword == null)
            {
                MainWindow.LogMessage($"Managed Password is null! {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
                MainWindow.SwapToManagedPasswordsTab();
                return;
            }

            try
            {
                // LoadPasswords runs first and sets VM.InfoIsCached, which the label check below
                // depends on. If the load fails, the rows already shown stay.
                var passwords = LoadPasswords(HistoryPassword.DomainId);
                if (!VM.InfoIsCached)
                    UnfilteredAccountInfo = UnencryptedManagedArchive.FromRestData(HistoryPassword, passwords).ToList();
                // Rebound after both success and failure, so after a failure the grid shows
                // whatever UnfilteredAccountInfo still holds.
                DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;

                if (VM.InfoIsCached)
                {
                    LabelRemainingSeconds.Text = "cached account" + Environment.NewLine + "data shown";
                }
                else
                {
                    LabelRemainingSeconds.Text = "";
                }

                // Sorting follows the new ItemsSource, and the item flags are computed last
                // because the selected row can differ after rebinding.
                SortDataGrid();
                UpdateSelectedRowDependents();
            }
            catch (Exception ex)
            {
                // LoadPasswords catches its own fetch errors, so this reports exceptions from
                // building, binding or sorting the rows.
                MessageBox.Show("Error in ManagedPasswordHistoryControl.RefreshAccountInfo: " + ex.Message + " " + ex.StackTrace);
            }
        }

        protected override void SortDataGrid()
        {
            // Date Created is passed both as the sort column and through
            // DefaultDataGridSortColumn, and the base class updates SortedDirection by ref.
            SortDataGrid(DataGridUsernamesPasswords, DataGridColumnDateCreated, ref SortedDirection, ref DefaultDataGridSortColumn);
        }

        private void UpdateSelectedRowDependents()
        {
            // Both item flags are cleared first, so with no selected row the password and user
            // name actions stay off. HasSecondFactor and HasNote are set only when a row is
            // selected, so with no row they keep their last values.
            VM.PasswordItemsEnabled = false;
            VM.UserNameItemsEnabled = false;

            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedArchive myItem)
            {
                VM.PasswordItemsEnabled = !string.IsNullOrEmpty(myItem.Password);
                VM.UserNameItemsEnabled = !string.IsNullOrEmpty(myItem.UserName);

                VM.HasSecondFactor = !string.IsNullOrEmpty(myItem.SecondFactor);
                VM.HasNote = !string.IsNullOrEmpty(myItem.Note);
            }
        }

        /// <summary>
        /// This override and ApplySearchFilters do nothing here, so the grid's ItemsSource is the
        /// full UnfilteredAccountInfo list.
        /// </summary>
        protected override void ClearSearch(bool andApplyFilters)
        {
        }

        protected override void ApplySearchFilters(bool clearWindowTitles = true)
        {
        }

        #region ui events

        /// <summary>
        /// A double-click on the Telreria Software label switches dark mode for the whole window.
        /// </summary>
        private void TelreriaSoftware_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            MainWindow.ToggleDarkMode();
        }


        /// <summary>
        /// Serves both the button click and the F5 command binding; an ExecutedRoutedEventArgs from
        /// the command fits the RoutedEventArgs parameter.
        /// </summary>
        private void ButtonRefresh_Click(object sender, RoutedEventArgs re)
        {
            RefreshAccountInfo();
        }

        /// <summary>
        /// Each send handler passes the selected row (null if none, through as), the caption block
        /// and the Cancel caption to show, what to send and a usage type. The last argument is
        /// false in each handler.
        /// </summary>
        private void ButtonSendBothSAM_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedArchive, TextBlockSendBoth, LabelSpecialWarning,
                Consts.ButtonText.CancelBoth, Consts.GetWhat.BothSAM, Consts.UsageType.SendBoth, false);
        }

        /// <summary>
        /// The Both variants differ only in GetWhat: BothSAM, BothUPN, BothNoDomain or plain Both.
        /// </summary>
        private void ButtonSendBothUPN_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedArchive, TextBlockSendBoth, LabelSpecialWarning,
                Consts.ButtonText.CancelBoth, Consts.GetWhat.BothUPN, Consts.UsageType.SendBoth, false);
        }

        private void ButtonSendBothNoDomain_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedArchive, TextBlockSendBoth, LabelSpecialWarning,
                Consts.ButtonText.CancelBoth, Consts.GetWhat.BothNoDomain, Consts.UsageType.SendBoth, false);
        }

        private void ButtonSendBoth_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedArchive, TextBlockSendBoth, LabelSpecialWarning,
                Consts.ButtonText.CancelBoth, Consts.GetWhat.Both, Consts.UsageType.SendBoth, false);
        }

        /// <summary>
        /// The user name variants mirror the Both ones, with the user name caption and SendUser
        /// usage.
        /// </summary>
        private void ButtonSendUsernameSAM_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedArchive, TextBlockSendUsername, LabelSpecialWarning,
                Consts.ButtonText.CancelUserName, Consts.GetWhat.UserNameSAM, Consts.UsageType.SendUser, false);
        }

        private void ButtonSendUsernameUPN_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedArchive, TextBlockSendUsername, LabelSpecialWarning,
                Consts.ButtonText.CancelUserName, Consts.GetWhat.UserNameUPN, Consts.UsageType.SendUser, false);
        }

        private void ButtonSendUsernameNoDomain_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedArchive, TextBlockSendUsername, LabelSpecialWarning,
                Consts.ButtonText.CancelUserName, Consts.GetWhat.UserNameNoDomain, Consts.UsageType.SendUser, false);
        }

        private void ButtonSendUsername_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedArchive, TextBlockSendUsername, LabelSpecialWarning,
                Consts.ButtonText.CancelUserName, Consts.GetWhat.UserName, Consts.UsageType.SendUser, false);
        }

        private void ButtonSendPassword_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedArchive, TextBlockSendPassword, LabelSpecialWarning,
                Consts.ButtonText.CancelPassword, Consts.GetWhat.Password, Consts.UsageType.SendPass, false);
        }

        /// <summary>
        /// The OTP send uses its own caption block and SendOTP usage.
        /// </summary>
        private void ButtonSendOTP_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedArchive, TextBlockSendOTP, LabelSpecialWarning,
                Consts.ButtonText.CancelOTP, Consts.GetWhat.OTP, Consts.UsageType.SendOTP, false);
        }


        /// <summary>
        /// Each copy handler passes the selected row, what to copy, a usage type and the message to
        /// show. The four user name variants share the CopyUser type and the same message.
        /// </summary>
        private void ButtonCopyUsername_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedArchive, Consts.GetWhat.UserName, Consts.UsageType.CopyUser, "User Name\nCopied");
        }

        private void ButtonCopyUsernameNoDomain_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedArchive, Consts.GetWhat.UserNameNoDomain, Consts.UsageType.CopyUser, "User Name\nCopied");
        }

        private void ButtonCopyUsernameSAM_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedArchive, Consts.GetWhat.UserNameSAM, Consts.UsageType.CopyUser, "User Name\nCopied");
        }

        private void ButtonCopyUsernameUPN_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedArchive, Consts.GetWhat.UserNameUPN, Consts.UsageType.CopyUser, "User Name\nCopied");
        }

        private void ButtonCopyPassword_Click(object sender, RoutedEventArgs e)
        {
            // Only the password message names a clearing delay, and it takes that delay from
            // Consts.ClipboardClearSeconds.
            CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedArchive, Consts.GetWhat.Password, Consts.UsageType.CopyPass,
                $"Password Copied\n(Cleared in {Consts.ClipboardClearSeconds}s)");
        }

        private void ButtonCopyOTP_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedManagedArchive, Consts.GetWhat.OTP, Consts.UsageType.CopyOTP, "OTP Copied");
        }

 
        private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keeps the enable flags and the second-factor and note flags in step with the row the
            // user picks.
            UpdateSelectedRowDependents();
        }

        #endregion ui events
    }
}
