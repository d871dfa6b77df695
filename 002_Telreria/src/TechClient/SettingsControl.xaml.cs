/*
 * Backs the settings screen. ResetContents copies the technician's identity fields from
 * MainWindow.Keys, and many options from MainWindow.Options and MainWindow properties, into the
 * controls. The event handlers then write edits back. Most settings are stored as soon as their
 * control changes. Edits to the public key, client guid and name boxes only raise the UploadNeeded
 * flag; those values are stored when UploadInformationButton_Click validates them, posts them to
 * the host and saves the keys. The policy drop-downs share the LoadingPolicyComboBoxes guard so
 * that filling them never writes. The screen also checks for and installs client updates and
 * registers or removes the browser extension.
 */
using static Telreria.RESTData;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for SettingsControl.xaml
    /// </summary>
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Taken once in the constructor; every handler reaches Keys, Options and TechIDHost
        /// through it.
        /// </summary>
        private readonly MainWindow MainWindow;
        public int LabelWidth { get; } = 150;
        /// <summary>
        /// Assigned only in the constructor, to false, and it has no setter, so it stays false for
        /// the life of the control.
        /// </summary>
        public bool showPlaintextExport { get; }
        /// <summary>
        /// Raised by edits to the public key, client guid and name boxes. Cleared at the end of
        /// ResetContents and after an upload that both posts and saves. While it is set, export is
        /// refused and leaving the screen asks for confirmation.
        /// </summary>
        private bool UploadNeeded;
        public SettingsControl()
        {
            showPlaintextExport = false;
            // The cast requires the application's main window to be a MainWindow. It is assigned
            // before InitializeComponent so that any handler raised while the XAML loads already
            // finds it set.
            MainWindow = (MainWindow)Application.Current.MainWindow;
            InitializeComponent();
        }

        /// <summary>
        /// Reloads every control from the stored state and throws away unsaved identity edits.
        /// DoneButton_Click calls it again after the user agrees to discard changes.
        /// </summary>
        public void ResetContents()
        {
            TypingWarningLabel.Visibility = Visibility.Hidden;
            PublicKeyTextBox.Text = MainWindow.Keys.PublicKey;
            ClientGuidTextBox.Text = MainWindow.Keys.ClientGuid;
            NameTextBox.Text = MainWindow.Keys.TechName;
            FirstNameTextBox.Text = MainWindow.Keys.FirstName;
            LastNameTextBox.Text = MainWindow.Keys.LastName;
            EmailTextBox.Text = MainWindow.Keys.Email;
            PhoneTextBox.Text = MainWindow.Keys.Phone;

            // Filling this box raises SendDelayTextBox_TextChanged, which writes the value back
            // only when it parses as a positive number.
            SendDelayTextBox.Text = MainWindow.Options.GetOptionInt("SendDelay").ToString();

            // A stored delay of zero or less is replaced by keyboard_delay_min before use. For
            // example, a stored -1 becomes keyboard_delay_min. The tab delay falls back to that
            // same minimum; there is no separate tab minimum.
            InputSimulatorHelper.keyboard_delay = MainWindow.Options.GetOptionInt("KeyboardDelay");
            if (InputSimulatorHelper.keyboard_delay <= 0)
            {
                InputSimulatorHelper.keyboard_delay = InputSimulatorHelper.keyboard_delay_min;
            }
            InputSimulatorHelper.keyboard_tab_delay = MainWindow.Options.GetOptionInt("KeyboardTabDelay");
            if (InputSimulatorHelper.keyboard_tab_delay <= 0)
            {
                InputSimulatorHelper.keyboard_tab_delay = InputSimulatorHelper.keyboard_delay_min;
            }
            TypingDelayTextBox.Text = InputSimulatorHelper.keyboard_delay.ToString();
            TabDelayTextBox.Text = InputSimulatorHelper.keyboard_tab_delay.ToString();

            // A missing option becomes an empty string, so ToLower cannot meet null. An empty
            // value or "techdefined" in any case lets the technician set the minutes; any other
            // value is a company-wide setting.
            string desiredIdle = MainWindow.Options.GetOptionString("CentralHost.IdleLockMinutes")??"";
            if (desiredIdle.ToLower() == "techdefined" || desiredIdle.ToLower() == "")
            {
                IdleLockTextBox.Text = MainWindow.Options.GetOptionInt("IdleLockMinutes").ToString();
                IdleLockTextBox.IsEnabled = true;
            }
            else
            {
                // A company value of 15 shows "15 (CompanyWide)" in a disabled box. That text
                // fails int.TryParse in IdleLockTextBox_TextChanged, so the display never
                // overwrites the technician's own IdleLockMinutes.
                IdleLockTextBox.Text = desiredIdle + " (CompanyWide)";
                IdleLockTextBox.IsEnabled = false;
            }

            // A company-wide policy disables its drop-down and shows the effective value.
            LoadPolicyComboBox(PassPhrasePolicyComboBox, PassPhrasePolicyCompanyLabel, "PassPhrasePolicy", Values.PassPhrasePolicy.Canonical, MainWindow.EffectivePassPhrasePolicy);
            LoadPolicyComboBox(MFAPolicyComboBox, MFAPolicyCompanyLabel, "MFAPolicy", Values.MFAPolicy.Canonical, MainWindow.EffectiveMFAPolicy);

            // The Checked and UnChecked handlers write these same values back to MainWindow, so
            // setting the boxes here leaves MainWindow state unchanged.
            CheckBoxDelayCountDown.IsChecked = MainWindow.StartCountDownOnFocusChange;
            CheckBoxMinimizeOnSend.IsChecked = MainWindow.MinimizeOnSend;
            ElevateNotificationFlash.IsChecked = MainWindow.ElevateNotificationFlash;
            ElevateNotificationToast.IsChecked = MainWindow.ElevateNotificationToast;
            ElevateNotificationPopup.IsChecked = MainWindow.ElevateNotificationPopup;
            ElevateNotificationSound.IsChecked = MainWindow.ElevateNotificationSound;
            ElevateSnoozeTextBox.Text = MainWindow.ElevateNotificationSnoozeSeconds.ToString();

            // A missing or invalid stored value falls back to General. Selecting the matching item
            // raises ReleaseStabilityComboBox_SelectionChanged, which saves only when the value is
            // valid and differs from the stored one. A stored "xyz" is therefore replaced by
            // General once this selection happens.
            string rs = MainWindow.Options.GetOptionString("ReleaseStability");
            if (!Consts.ReleaseStability.Valid(rs))
                rs = Consts.ReleaseStability.General;
            foreach (ComboBoxItem cbi in ReleaseStabilityComboBox.Items)
            {
                cbi.IsSelected = cbi.Tag.ToString() == rs;
            }

            // Setting the text runs CheckHostNameUpdate against this same stored address, so the
            // restart label ends up hidden.
            HostNameTextBox.Text = MainWindow.Options.GetOptionString("CentralHostAddress");

            RefreshBrowserExtension();

            // Only a value of "no", in any case, hides the button; a missing option leaves it as
            // it was. Nothing in this method makes it visible again.
            if (MainWindow.Options.GetOptionString("CentralHost.AllowExportKeys")?.ToLower() == "no")
            {
                ExportKeysButton.Visibility = Visibility.Hidden;
            }

            // The difference is the size of the drift, whether the local clock is ahead of or behind
            // the host. Example: 90 seconds off shows "0 hour(s) 1 minute(s) 30 second(s)" and the TOTP warning.
            TimeSpan difference = (DateTime.UtcNow - MainWindow.TechIDHost.GetTime()).Duration();
            string diffString = "";
            // Days are added only for a difference of a full day or more.
            if (difference.Days > 0)
            {
                diffString += $"{difference.Days} day(s)";
            }
            // Up to 60 seconds only the seconds are shown. For example, 45 seconds gives "45
            // second(s)", and the warning follows because 45 is above 5.
            if (difference.TotalSeconds > 60)
            {
                diffString += $"{difference.Hours} hour(s) {difference.Minutes} minute(s) {difference.Seconds} second(s)";
            }
            else
            {
                diffString += $"{difference.Seconds} second(s)";
            }
            // The threshold is strict: a drift of 3 seconds shows "3 second(s)" with no warning,
            // while 6 seconds adds it.
            if (difference.TotalSeconds > 5)
            {
                diffString += " TOTP codes might be wrong";
            }
            HostTimeDifferenceBox.Text = diffString;
            // Cleared last, after every text box is filled, so change events raised while filling
            // cannot leave the flag set.
            UploadNeeded = false;
        }

        /// <summary>
        /// With unsaved identity edits, answering No keeps the user on the screen. Answering Yes
        /// reloads the stored values, which also clears the flag, before switching to the managed
        /// passwords view.
        /// </summary>
        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            if (UploadNeeded)
            {
                if (MessageBoxResult.No ==
                    MessageBox.Show($"Changes will be lost. You should \"{UploadInformationButton.Content}\" before leaving this screen. Are you sure you want to leave this screen?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Warning))
                    return;
                ResetContents();
            }
            MainWindow.ShowManagedPasswords();
        }


        private void ExportKeysPlainButton_Click(object sender, RoutedEventArgs e)
        {
            return;
        }

        /// <summary>
        /// Refuses to export while identity edits are unsaved, then requires ConfirmSensitive and a
        /// file password. A cancelled or blank password stops without a message. A password
        /// rejected by CryptoEngineAES256.KeyCheck is reported with its reason before any file
        /// dialog opens.
        /// </summary>
        private void ExportKeysButton_Click(object sender, RoutedEventArgs e)
        {
            if (UploadNeeded)
            {
                MessageBox.Show("There are unsaved changes. All changes must be saved or canceled before exporting.", "Unsaved changes", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (!MainWindow.ConfirmSensitive())
                return;
            AuthResult authResult = GetPassPhrase.QueryNonAuthPassword("Enter a password to protect the " + Environment.NewLine + "Exported Key File", "Key File password");
            if (authResult != null && !string.IsNullOrWhiteSpace(authResult.Password))
            {
                if (!CryptoEngineAES256.KeyCheck(authResult.Password, out string errorMessage))
                {
                    MessageBox.Show("Bad password to protect file: " + errorMessage);
                    return;
                }
                // Filter indexes start at 1, so FilterIndex 2 preselects "All files". The dialog
                // starts on the desktop with a default file name.
                Microsoft.Win32.SaveFileDialog saveFileDialog = new()
                {
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*",
                    FilterIndex = 2,
                    RestoreDirectory = true,
                    CheckPathExists = true,
                    FileName = "TechClientExport.txt"
                };
                // A cancelled dialog exports nothing; the password typed earlier is simply
                // dropped.
                if (saveFileDialog.ShowDialog() == true)
                {
                    var fileName = saveFileDialog.FileName;
                    MainWindow.Keys.Export(fileName, authResult.Password);
                }
            }
        }

        /// <summary>
        /// The host address is stored first, so it is kept even when a later check fails. The name
        /// checks come next. The typed identity values then go into Keys in memory, and are saved
        /// to disk only after the host accepts the post.
        /// </summary>
        private void UploadInformationButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Options.SetOptionString("CentralHostAddress", HostNameTextBox.Text, true);

            // Validate Fields
            if (!ActiveDirectoryUtility.IsValidActiveDirectoryName(NameTextBox.Text))
            {
                MessageBox.Show($"UserName can only contain digits, letters, and dots.", "Bad UserName", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // char.IsLetterOrDigit also accepts non-ASCII letters such as accented ones. All
            // returns true for an empty string, so a blank first or last name passes.
            if (!LastNameTextBox.Text.All(char.IsLetterOrDigit))
            {
                MessageBox.Show($"LastName can't contain space or special characters.", "Bad LastName", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (!FirstNameTextBox.Text.All(char.IsLetterOrDigit))
            {
                MessageBox.Show($"FirstName can't contain space or special characters.", "Bad FirstName", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The chained assignment gives TechIDHost and Keys the same client guid, taken from
            // the text box.
            MainWindow.TechIDHost.ClientGuid = MainWindow.Keys.ClientGuid = ClientGuidTextBox.Text;
            MainWindow.Keys.TechName = NameTextBox.Text;
            MainWindow.Keys.LastName = LastNameTextBox.Text;
            MainWindow.Keys.FirstName = FirstNameTextBox.Text;
            MainWindow.Keys.Email = EmailTextBox.Text;
            MainWindow.Keys.Phone = PhoneTextBox.Text;

            // When Verify(true) fails, the method returns before anything is sent and before the
            // host address check happens again.
            if (!MainWindow.Keys.Verify(true))
                return;

            // The public key sent here is Keys.PublicKey, not the contents of PublicKeyTextBox.
            // The name and contact fields come straight from the text boxes.
            SimpleReturn simpleReturn = MainWindow.TechIDHost.tech.PostKeyInfo2(MainWindow.Keys.RSAWrapper, MainWindow.Keys.PublicKey, NameTextBox.Text, FirstNameTextBox.Text, LastNameTextBox.Text, EmailTextBox.Text, PhoneTextBox.Text);
            if (simpleReturn.Success)
            {
                // The flag is cleared and the screen is left only when both the post and the local
                // save succeed; a failed save keeps the user here with the values already changed
                // in Keys.
                if (MainWindow.Keys.Save(true))
                {
                    UploadNeeded = false;
                    MainWindow.ShowManagedPasswords();
                }
                else
                {
                    MessageBox.Show($"Information was uploaded successfully, but could not be saved. Please fix the issue and try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // When the host recorded an exception, its full ToString text, stack trace
                // included, is shown in place of simpleReturn.Message.
                if (MainWindow.TechIDHost.HasLastException())
                {
                    MainWindow.TechIDHost.GetLastException(out Exception ex, out DateTime dt, out string context);
                    MessageBox.Show($"Unable to upload information because {(ex != null ? ex.ToString() : "Exception was null, no info available")}. Nothing will be saved. Try to \"{UploadInformationButton.Content}\" again or exit and restart to reload old information.");
                }
                else
                {
                    MessageBox.Show($"Unable to upload information because {simpleReturn.Message}. Nothing will be saved. Try to \"{UploadInformationButton.Content}\" again or exit and restart to reload old information.");
                }
            }

        }

        private void PublicKeyTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UploadNeeded = true;
        }

        private void ClientGuidTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UploadNeeded = true;
        }

        private void NameTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UploadNeeded = true;
        }

        /// <summary>
        /// Text that does not parse, or that parses to zero or less, is ignored. Any positive value
        /// is stored at once, with the persist flag set.
        /// </summary>
        private void SendDelayTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            int intTextValue = 5;

            if (int.TryParse(SendDelayTextBox.Text, out intTextValue))
            {
                if (intTextValue > 0)
                {
                    MainWindow.Options.SetOptionInt("SendDelay", intTextValue, true);
                }
            }
        }


        /// <summary>
        /// The current pass phrase is checked in the Sensitive context before the change dialog
        /// opens. A null or unverified result, or a dialog closed without OK, ends the method with
        /// Keys untouched.
        /// </summary>
        private void ChangePassPhraseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // confirm user by getting the current pass phrase
            AuthResult authResult = GetPassPhrase.ShowAuthorizationPopup("Please authenticate in order to change your passphrase.", null, AuthContext.Sensitive);
            if (authResult != null)
            {
                if(!authResult.Verified)
                    return;
                ChangePassPhrase changePassPhrase = new ChangePassPhrase();
                bool? result = changePassPhrase.ShowDialog();
                if (null == result || result == false)
                {
                    return;
                }
                // A null NewPassword after OK throws here, before PP is changed. If the save then
                // fails, PP in memory already holds the new value even though the message reports
                // failure.
                MainWindow.Keys.PP = changePassPhrase.NewPassword ?? throw new Exception("Change Pass Phrase dialogue returned a null New Password.");
                if (!MainWindow.Keys.Save(true))
                {
                    MessageBox.Show("The new PassPhrase could not be saved. Please fix the issue and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                _ = MessageBox.Show("PassPhrase changed! Make sure to remember the new PassPhrase.");
            }
        }

        /// <summary>
        /// Despite the generic name, this pair of handlers drives MainWindow.MinimizeOnSend.
        /// </summary>
        private void CheckBox_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            MainWindow.MinimizeOnSend = true;
        }

        private void CheckBox_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            MainWindow.MinimizeOnSend = false;
        }

        /// <summary>
        /// Any integer is stored, zero and negative values included. Non-numeric text, such as the
        /// read-only company display, is ignored.
        /// </summary>
        private void IdleLockTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            int intTextValue = 5;

            if (int.TryParse(IdleLockTextBox.Text, out intTextValue))
            {
                MainWindow.Options.SetOptionInt("IdleLockMinutes", intTextValue, true);
            }
        }

        // Selects the effective value; a company-wide policy disables the drop-down and shows its label.
        private void LoadPolicyComboBox(ComboBox comboBox, Label companyLabel, string optionName, Func<string, string> canonical, string effective)
        {
            // Whether the policy is company-wide is read from the option name with the
            // CentralHostOption prefix. The item to select comes from the effective value that
            // MainWindow supplies.
            bool companyWide = AuthPolicy.IsCompanyWide(MainWindow.Options.GetOptionString(Options.CentralHostOption + optionName), canonical);
            // The guard is raised before items are selected, so the SelectionChanged handlers
            // fired by IsSelected return without saving. The finally block lowers it even if
            // selection throws.
            LoadingPolicyComboBoxes = true;
            try
            {
                foreach (ComboBoxItem cbi in comboBox.Items)
                    cbi.IsSelected = cbi.Tag.ToString() == effective;
            }
            finally
            {
                LoadingPolicyComboBoxes = false;
            }
            // Disabling a company-wide box also matters for saving, because SavePolicyComboBox
            // skips disabled boxes.
            comboBox.IsEnabled = !companyWide;
            companyLabel.Visibility = companyWide ? Visibility.Visible : Visibility.Collapsed;
        }

        // Saves the dropdown's canonical value, but only when it differs from what is already saved - loading never writes.
        private void SavePolicyComboBox(ComboBox comboBox, string optionName, Func<string, string> canonical)
        {
            // Skips saving while the boxes are being loaded, and for company-wide boxes, which the
            // user cannot change anyway.
            if (LoadingPolicyComboBoxes || !comboBox.IsEnabled)
                return;
            // With no selected item, null is passed to the canonical mapper. An empty result is
            // never saved. Choosing the value already stored writes nothing and logs nothing.
            string value = canonical((comboBox.SelectedItem as ComboBoxItem)?.Tag.ToString());
            if (value != "" && value != MainWindow.Options.GetOptionString(optionName))
            {
                // A real change is persisted to the options file and recorded in the log under the
                // plain option name.
                MainWindow.Options.SetOptionString(optionName, value, true);
                MainWindow.LogMessage($"Tech set {optionName} to {value}", BasicLogger.LogLevels.Unspecified);
            }
        }

        private void PassPhrasePolicyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SavePolicyComboBox(PassPhrasePolicyComboBox, "PassPhrasePolicy", Values.PassPhrasePolicy.Canonical);
        }

        private void MFAPolicyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SavePolicyComboBox(MFAPolicyComboBox, "MFAPolicy", Values.MFAPolicy.Canonical);
        }

        // True while the policy combo boxes are being loaded, so their SelectionChanged handlers don't save.
        private bool LoadingPolicyComboBoxes;

        /// <summary>
        /// The custom key mapping is saved only when the dialog closes with a true result;
        /// cancelling leaves the saved mapping as it was.
        /// </summary>
        private void MapKeyboardButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Open the Keyboard Mapping dialog, popup.
            InputMapping popup = new InputMapping();
            if (popup.ShowDialog()==true)
            {
                InputSimulatorHelper.SaveCustomKeyMapping();
            }
        }

        /// <summary>
        /// Takes effect at once, with no confirmation.
        /// </summary>
        private void ResetKeyboardButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            InputSimulatorHelper.ResetCustomKeyMappings();
        }

        /// <summary>
        /// Either delay box can trigger this handler, and it re-reads and stores both boxes. Any
        /// parsed integer is kept here, zero or negative included. The next ResetContents replaces
        /// values of zero or less with the minimum.
        /// </summary>
        private void TypingDelayTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            int intTextValue = InputSimulatorHelper.keyboard_delay_min;

            if (int.TryParse(TypingDelayTextBox.Text, out intTextValue))
            {
                MainWindow.Options.SetOptionInt("KeyboardDelay", intTextValue, true);
                InputSimulatorHelper.keyboard_delay = intTextValue;
            }

            int intTextValueTab = InputSimulatorHelper.keyboard_delay_min;

            if (int.TryParse(TabDelayTextBox.Text, out intTextValueTab))
            {
                MainWindow.Options.SetOptionInt("KeyboardTabDelay", intTextValueTab, true);
                InputSimulatorHelper.keyboard_tab_delay = intTextValueTab;
            }

            // The warning is decided from the stored values, not the text. It shows when either
            // delay differs from keyboard_delay_min and hides only when both equal it.
            // ResetContents also hides it, and only this handler shows it again.
            if (MainWindow.Options.GetOptionInt("KeyboardDelay") != InputSimulatorHelper.keyboard_delay_min ||
                MainWindow.Options.GetOptionInt("KeyboardTabDelay") != InputSimulatorHelper.keyboard_delay_min)
            {
                // The text names 50 as the default; it should stay in step with
                // keyboard_delay_min.
                TypingWarningLabel.Content = "Default: 50, other values can cause issues";
                TypingWarningLabel.Visibility = Visibility.Visible;
            }
            else
            {
                TypingWarningLabel.Visibility = Visibility.Hidden;
            }
        }


        /// <summary>
        /// Compares the box with the stored address and shows the restart notice while they differ.
        /// </summary>
        private void CheckHostNameUpdate()
        {
            if (MainWindow.Options.GetOptionString("CentralHostAddress") != HostNameTextBox.Text)
            {
                RestartRequiredLabel.Visibility = Visibility.Visible;
            }
            else
            {
                RestartRequiredLabel.Visibility = Visibility.Hidden;
            }
        }

        private void HostNameTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            CheckHostNameUpdate();
        }

        /// <summary>
        /// The check runs before the default is stored, so the label reflects whether the default
        /// differs from the address stored before this click.
        /// </summary>
        private void ResetHostNameButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            HostNameTextBox.Text = Consts.CentralHostPublicDefaultAddress;
            CheckHostNameUpdate();
            MainWindow.Options.SetOptionString("CentralHostAddress", Consts.CentralHostPublicDefaultAddress, true);
        }

        /// <summary>
        /// This pair of handlers keeps MainWindow.StartCountDownOnFocusChange in step with the
        /// check box.
        /// </summary>
        private void CheckBoxDelayStart_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            MainWindow.StartCountDownOnFocusChange = true;
        }

        private void CheckBoxDelayStart_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            MainWindow.StartCountDownOnFocusChange = false;
        }

        private void ElevateNotificationFlash_Checked(object sender, RoutedEventArgs e) => MainWindow.ElevateNotificationFlash = true;
        private void ElevateNotificationFlash_UnChecked(object sender, RoutedEventArgs e) => MainWindow.ElevateNotificationFlash = false;

        private void ElevateNotificationToast_Checked(object sender, RoutedEventArgs e) => MainWindow.ElevateNotificationToast = true;
        private void ElevateNotificationToast_UnChecked(object sender, RoutedEventArgs e) => MainWindow.ElevateNotificationToast = false;

        private void ElevateNotificationPopup_Checked(object sender, RoutedEventArgs e) => MainWindow.ElevateNotificationPopup = true;
        private void ElevateNotificationPopup_UnChecked(object sender, RoutedEventArgs e) => MainWindow.ElevateNotificationPopup = false;

        private void ElevateNotificationSound_Checked(object sender, RoutedEventArgs e) => MainWindow.ElevateNotificationSound = true;
        private void ElevateNotificationSound_UnChecked(object sender, RoutedEventArgs e) => MainWindow.ElevateNotificationSound = false;

        /// <summary>
        /// Any parsed integer, including zero or negatives, goes to
        /// MainWindow.ElevateNotificationSnoozeSeconds. Text that does not parse leaves the current
        /// value in place.
        /// </summary>
        private void ElevateSnoozeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            int secs = Consts.Defaults.ElevateSnoozeSeconds;

            if (int.TryParse(ElevateSnoozeTextBox.Text, out secs))
            {
                // Save new value
                MainWindow.ElevateNotificationSnoozeSeconds = secs;
            }

            MainWindow.Options.GetOptionInt("ElevateSnoozeTimeSeconds");
        }

        /// <summary>
        /// Copies whatever the box holds now, including an edit that has not been uploaded.
        /// </summary>
        private void ButtonCopyClientGuid_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Clipboard.SetText(ClientGuidTextBox.Text);
        }

        /// <summary>
        /// No selection counts as General. A tag that is not a valid stability is ignored, and the
        /// option is written only when it changes.
        /// </summary>
        private void ReleaseStabilityComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string rs = (ReleaseStabilityComboBox.SelectedItem as ComboBoxItem)?.Tag.ToString() ?? Consts.ReleaseStability.General;

            if (rs != MainWindow.Options.GetOptionString("ReleaseStability") &&
                Consts.ReleaseStability.Valid(rs))
                MainWindow.Options.SetOptionString("ReleaseStability", rs, true);
        }

        /// <summary>
        /// Reads the stored stability (falling back to General) and asks the host for the latest
        /// client release on that track. It offers the update only if that release is newer than
        /// Consts.Version. Any exception, whether from the host query, the download or the launch,
        /// ends in a single message box.
        /// </summary>
        private void Update_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string rs = MainWindow.Options.GetOptionString("ReleaseStability");
                if (!Consts.ReleaseStability.Valid(rs))
                    rs = Consts.ReleaseStability.General;

                ReleaseInformation release = MainWindow.TechIDHost.release.GetLatestVersion(Consts.ReleaseProduct.TechClient, Consts.ReleasePlatform.Windows, rs);
                if (release.NewerThan(Consts.Version))
                {
                    if (MessageBox.Show($"Version {release.Version} is available. You are running version {Consts.Version}.{Environment.NewLine}Do you want to download and install the update?", "Update available", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    // The installer goes to the user's temp folder under a file name built from
                    // release.Version, replacing any file of the same name.
                    string downloadPath = Path.Combine(Path.GetTempPath(), $"TechIDClient-Setup-{release.Version}.msi");
                    MainWindow.TechIDHost.release.DownloadFile(release.DownloadURL, downloadPath);
                    // The downloaded file must match the SHA-256 hash published with the release.
                    // On a mismatch the file is deleted and nothing is launched.
                    if (!RSA.VerifyFileSHA256Hash(release.DownloadHash, downloadPath))
                    {
                        MessageBox.Show("Update file downloaded with wrong hash. " + downloadPath);
                        File.Delete(downloadPath);
                        return;
                    }

                    // UseShellExecute lets Windows open the .msi through its file association,
                    // since it is not itself an executable.
                    Process.Start(new ProcessStartInfo(downloadPath)
                    {
                        UseShellExecute = true,
                        CreateNoWindow = true,
                    });
                    // The client ends with exit code 0 right after starting the installer, without
                    // waiting for it.
                    Environment.Exit(0);
                }
                else
                {
                    MessageBox.Show("You are running the latest version.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception when checking for updates: " + ex.Message + ".");
            }
        }

        // Shows the browser extension settings panel when it is allowed, whether the host is installed,
        // and whether the extension has been set up in the browsers.
        private void RefreshBrowserExtension()
        {
            // Has three outcomes. When the extension is not allowed, the whole panel collapses.
            // When the host executable is missing, both buttons are disabled. Otherwise the status
            // text, the toggle caption and the hint follow the installed state. Exceptions are
            // logged only, not shown.
            try
            {
                if (!MainWindow.IsBrowserExtensionAllowed())
                {
                    BrowserExtensionPanel.Visibility = Visibility.Collapsed;
                    return;
                }
                BrowserExtensionPanel.Visibility = Visibility.Visible;

                if (!BrowserHostRegistration.IsHostPresent)
                {
                    BrowserExtensionStatus.Text = "TechIDClient.BrowserHost.exe is not installed. Reinstall TechIDClient to use the browser extension.";
                    BrowserExtensionHint.Text = "";
                    BrowserExtensionToggleButton.IsEnabled = false;
                    BrowserExtensionStoreButton.IsEnabled = false;
                    return;
                }
                BrowserExtensionToggleButton.IsEnabled = true;
                BrowserExtensionStoreButton.IsEnabled = true;

                bool installed = BrowserHostRegistration.AnyExtensionInstalled(MainWindow.Options);
                BrowserExtensionStatus.Text = BrowserHostRegistration.DescribeState(MainWindow.Options);
                BrowserExtensionToggleText.Text = installed ? "Remove Extension from My Browsers" : "Install Extension in My Browsers";

                if (!installed)
                {
                    BrowserExtensionHint.Text = "Adds the extension to the browsers on this machine and lets them ask TechIDClient for credentials. Adding the extension needs administrator approval.";
                }
                else
                {
                    string hint = "Restart your browser if you do not see it yet, then pin it to the toolbar. Requests are listed on the EXTERNAL ACCESS tab.";
                    // Some browsers need "Allow in Incognito" turned on by hand, so say so for just those.
                    List<BrowserHostRegistration.BrowserTarget> needHand = BrowserHostRegistration.NeedIncognitoByHand(MainWindow.Options);
                    // Browser names are joined with " and ", and the wording switches between
                    // singular and plural on the count. For example, two browsers give "A and B"
                    // and "those browsers keep".
                    if (needHand.Count > 0)
                        hint += $" To use it in a private window in {string.Join(" and ", needHand.Select(t => t.Name))}, " +
                            $"turn on \"Allow in Incognito\" on the extension's own page - {(needHand.Count == 1 ? "that browser keeps" : "those browsers keep")} that switch for you to set.";
                    BrowserExtensionHint.Text = hint;
                }

                // Setting these boxes raises BrowserExtensionID_TextChanged, which copies all
                // three ids into Options without persisting them.
                BrowserExtensionIDChrome.Text = BrowserHostRegistration.ExtensionId(MainWindow.Options, BrowserHostRegistration.Chrome);
                BrowserExtensionIDEdge.Text = BrowserHostRegistration.ExtensionId(MainWindow.Options, BrowserHostRegistration.Edge);
                BrowserExtensionIDFirefox.Text = BrowserHostRegistration.ExtensionId(MainWindow.Options, BrowserHostRegistration.Firefox);
            }
            catch (Exception ex)
            {
                MainWindow.LogMessage($"Could not show the browser extension settings: {ex}", BasicLogger.LogLevels.Error);
            }
        }

        // Installs or removes the extension - the policy allow-listing and the host registration in each browser -
        // and saves the choice.
        private void BrowserExtensionToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Removes the extension if any browser has it installed; otherwise installs it.
            try
            {
                if (BrowserHostRegistration.AnyExtensionInstalled(MainWindow.Options))
                {
                    // A policy failure is reported, but every target is still unregistered and the
                    // option is still set to "No".
                    if (!BrowserHostRegistration.ApplyExtensionPolicy(MainWindow.Options, BrowserHostRegistration.All, false, out string policyProblem))
                        MessageBox.Show("The extension could not be removed from your browsers:" + Environment.NewLine + Environment.NewLine
                            + policyProblem, "Browser Extension", MessageBoxButton.OK, MessageBoxImage.Warning);
                    foreach (BrowserHostRegistration.BrowserTarget b in BrowserHostRegistration.All)
                        BrowserHostRegistration.Unregister(b);
                    MainWindow.Options.SetOptionString("BrowserExtensionEnabled", "No", persistToFile: true);
                }
                else
                {
                    // Only browsers found on the machine are registered. A failure for one browser
                    // is collected and logged, and the others are still tried.
                    List<BrowserHostRegistration.BrowserTarget> present = BrowserHostRegistration.Present();
                    if (present.Count == 0)
                    {
                        MessageBox.Show("No supported browser was found on this machine.", "Browser Extension", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    var problems = new List<string>();
                    foreach (BrowserHostRegistration.BrowserTarget b in present)
                    {
                        try
                        {
                            BrowserHostRegistration.Register(b, BrowserHostRegistration.ExtensionId(MainWindow.Options, b));
                        }
                        catch (Exception ex)
                        {
                            problems.Add($"{b.Name}: {ex.Message}");
                            MainWindow.LogMessage($"Could not enable the browser extension for {b.Name}: {ex}", BasicLogger.LogLevels.Error);
                        }
                    }
                    // the policy allow-list as well
                    if (!BrowserHostRegistration.ApplyExtensionPolicy(MainWindow.Options, present, true, out string policyError))
                        problems.Add(policyError);
                    if (problems.Count > 0)
                        MessageBox.Show("The browser extension was partly set up:" + Environment.NewLine + Environment.NewLine
                            + string.Join(Environment.NewLine, problems), "Browser Extension", MessageBoxButton.OK, MessageBoxImage.Warning);
                    else
                        MessageBox.Show("The extension has been added to your browsers. Restart any browser that is already open, then pin TechIDManager to its toolbar.",
                            "Browser Extension", MessageBoxButton.OK, MessageBoxImage.Information);
                    // "Yes" is stored even after partial failures, so the next refresh reports the
                    // state from the registration checks.
                    MainWindow.Options.SetOptionString("BrowserExtensionEnabled", "Yes", persistToFile: true);
                }
                // Redraws the panel after either branch. The early return when no browser is found
                // skips this, since nothing changed.
                RefreshBrowserExtension();
            }
            catch (Exception ex)
            {
                MainWindow.LogMessage($"Could not change the browser extension setting: {ex}", BasicLogger.LogLevels.Error);
                MessageBox.Show("Could not change that setting: " + ex.Message, "Browser Extension", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Opens the extension's store page, to fetch it or update it.
        private void BrowserExtensionStoreButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<BrowserHostRegistration.BrowserTarget> present = BrowserHostRegistration.Present();
                // Uses the store page of the first browser found, or that of the fallback target
                // when none is present.
                string url = (present.Count > 0 ? present[0] : BrowserHostRegistration.Chrome).StoreUrl;
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MainWindow.LogMessage($"Could not open the extension store page: {ex}", BasicLogger.LogLevels.Error);
            }
        }

        // Keeps the extension id of each browser as it is edited, so the next registration uses it.
        private void BrowserExtensionID_TextChanged(object sender, TextChangedEventArgs e)
        {
            // All three ids are copied on any single edit, so one handler can serve every box.
            // With persistToFile false they stay in memory, where the next Register call reads
            // them through ExtensionId.
            MainWindow.Options.SetOptionString(BrowserHostRegistration.Chrome.OptionName, BrowserExtensionIDChrome.Text, persistToFile: false);
            MainWindow.Options.SetOptionString(BrowserHostRegistration.Edge.OptionName, BrowserExtensionIDEdge.Text, persistToFile: false);
            MainWindow.Options.SetOptionString(BrowserHostRegistration.Firefox.OptionName, BrowserExtensionIDFirefox.Text, persistToFile: false);
        }
    }
}
