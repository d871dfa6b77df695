/*
 * Shows a dialog that views, edits or creates one shared vault credential, with each form field
 * held in a dependency property. The constructor builds OriginalAccount from the caller's account,
 * builds EditedAccount from that, fills the fields and creates the window; the caller reads
 * EditedAccount after the dialog closes. OK validates the fields, writes them into EditedAccount
 * and closes with true. Cancel and the window's close button ask before dropping changes, and then
 * replace EditedAccount with an empty account. Second-factor edits reach EditedAccount at once
 * through a property-changed callback, and the copy buttons put field values on the clipboard,
 * posting usage records for stored entries.
 */
using Telreria.Unencrypted;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Telreria.TechClient {
    /// <summary>
    /// Interaction logic for editVaultPassword.xaml
    /// </summary>
    public partial class EditVaultPassword : NoMinMaxWindow {
        public bool IsEditing {
            get { return (bool)GetValue(IsEditingProperty); }
            set { SetValue(IsEditingProperty, value); }
        }
        public string PasswordValue {
            get { return (string)GetValue(PasswordValueProperty); }
            set { SetValue(PasswordValueProperty, value); }
        }
        public string OldPassword {
            get { return (string)GetValue(OldPasswordProperty); }
            set { SetValue(OldPasswordProperty, value); }
        }
        public string SecondFactorValue {
            get { return (string)GetValue(SecondFactorValueProperty); }
            set { SetValue(SecondFactorValueProperty, value); }
        }
        /// <summary>
        /// Static callback that forwards a SecondFactorValue change to the instance; WPF calls it
        /// only when the new value differs from the old, so assigning an equal string does nothing.
        /// </summary>
        static void SecondFactorPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
            (sender as EditVaultPassword)?.SecondFactorChanged((string)args.NewValue, (string)args.OldValue);
        public string EntryName {
            get { return (string)GetValue(EntryNameProperty); }
            set { SetValue(EntryNameProperty, value); }
        }

        public string SiteValue {
            get { return (string)GetValue(SiteValueProperty); }
            set { SetValue(SiteValueProperty, value); }
        }
        public string DescriptionValue {
            get { return (string)GetValue(DescriptionValueProperty); }
            set { SetValue(DescriptionValueProperty, value); }
        }
        public string UserNameValue {
            get { return (string)GetValue(UserNameValueProperty); }
            set { SetValue(UserNameValueProperty, value); }
        }
        public string NoteValue {
            get { return (string)GetValue(NoteValueProperty); }
            set { SetValue(NoteValueProperty, value); }
        }
        public string ErrorText {
            get { return (string)GetValue(ErrorTextProperty); }
            set { SetValue(ErrorTextProperty, value); }
        }
        public bool IsOTPCopyable {
            get { return (bool)GetValue(IsOTPCopyableProperty); }
            set { SetValue(IsOTPCopyableProperty, value); }
        }
        public bool IsNewOTPCopyable {
            get { return (bool)GetValue(IsNewOTPCopyableProperty); }
            set { SetValue(IsNewOTPCopyableProperty, value); }
        }
        public bool IsReadOnly {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }
        public bool IsOnline {
            get { return (bool)GetValue(IsOnlineProperty); }
            set { SetValue(IsOnlineProperty, value); }
        }
        public bool IsNewPassword {
            get { return (bool)GetValue(IsNewPasswordProperty); }
            set { SetValue(IsNewPasswordProperty, value); }
        }
        /// <summary>
        /// Reads OriginalAccount, so the result describes the stored second factor, not the one
        /// being typed.
        /// </summary>
        void CheckOTPCopyable() {
            IsOTPCopyable = OTPAuth.ValidateOTPUri(OriginalAccount?.SecondFactor);
        }
        /// <summary>
        /// Same check for the text currently in the second-factor field.
        /// </summary>
        void CheckNewOTPCopyable() {
            IsNewOTPCopyable = OTPAuth.ValidateOTPUri(SecondFactorValue);
        }
        public static readonly DependencyProperty IsEditingProperty = DependencyProperty.Register(nameof(IsEditing), typeof(bool), typeof(EditVaultPassword), new PropertyMetadata(false));
        public static readonly DependencyProperty PasswordValueProperty = DependencyProperty.Register(nameof(PasswordValue), typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));
        public static readonly DependencyProperty OldPasswordProperty = DependencyProperty.Register(nameof(OldPassword), typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));
        /// <summary>
        /// Declared before SecondFactorValueProperty because static field initializers run in
        /// textual order; placed after it, the registration would receive a null callback.
        /// </summary>
        private static PropertyChangedCallback SecondFactorChangedCallback = new PropertyChangedCallback(SecondFactorPropertyChanged);
        /// <summary>
        /// The empty default is what OK treats as having no second factor.
        /// </summary>
        public static readonly DependencyProperty SecondFactorValueProperty = DependencyProperty.Register(nameof(SecondFactorValue), typeof(string), typeof(EditVaultPassword), new PropertyMetadata("", SecondFactorChangedCallback));
        public static readonly DependencyProperty EntryNameProperty = DependencyProperty.Register(nameof(EntryName), typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));
        public static readonly DependencyProperty SiteValueProperty = DependencyProperty.Register(nameof(SiteValue), typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));
        public static readonly DependencyProperty DescriptionValueProperty = DependencyProperty.Register(nameof(DescriptionValue), typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));
        public static readonly DependencyProperty UserNameValueProperty = DependencyProperty.Register(nameof(UserNameValue), typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));
        public static readonly DependencyProperty NoteValueProperty = DependencyProperty.Register(nameof(NoteValue), typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));
        public static readonly DependencyProperty ErrorTextProperty = DependencyProperty.Register(nameof(ErrorText), typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));
        public static readonly DependencyProperty IsOTPCopyableProperty = DependencyProperty.Register(nameof(IsOTPCopyable), typeof(bool), typeof(EditVaultPassword), new PropertyMetadata(false));
        public static readonly DependencyProperty IsNewOTPCopyableProperty = DependencyProperty.Register(nameof(IsNewOTPCopyable), typeof(bool), typeof(EditVaultPassword), new PropertyMetadata(false));
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(EditVaultPassword), new PropertyMetadata(false));
        /// <summary>
        /// Defaults to true; the constructor and OK overwrite it with a live connection check.
        /// </summary>
        public static readonly DependencyProperty IsOnlineProperty = DependencyProperty.Register(nameof(IsOnline), typeof(bool), typeof(EditVaultPassword), new PropertyMetadata(true));
        public static readonly DependencyProperty IsNewPasswordProperty = DependencyProperty.Register(nameof(IsNewPassword), typeof(bool), typeof(EditVaultPassword), new PropertyMetadata(false));

        /// <summary>
        /// Set by Cancel when the user declines to abandon changes; the Closing handler then
        /// refuses to close the window.
        /// </summary>
        private bool PreventClosing = false;
        /// <summary>
        /// Set only after OK has filled EditedAccount, so the Closing handler lets the close
        /// through without prompting.
        /// </summary>
        private bool OkPressed = false;
        private MainWindow MainWindow = null;

        /// <summary>
        /// Built from the caller's account and used as the baseline that AccountDetailsChanged
        /// compares the form against.
        /// </summary>
        public UnencryptedVaultAccount OriginalAccount { get; private set; } = null;
        /// <summary>
        /// Result for the caller: filled by OK, or replaced by an empty account when the dialog is
        /// cancelled or nothing changed.
        /// </summary>
        public UnencryptedVaultAccount EditedAccount { get; private set; } = null;
        /// <summary>
        /// Vaults and Leafs are loaded only when creating an entry, for the vault and leaf
        /// selectors; they stay empty when editing.
        /// </summary>
        public List<VaultData> Vaults { get; private set; } = [];
        public List<string> Leafs { get; private set; } = [];
        /// <summary>
        /// With isEditing false a new entry must be placed in a vault chosen in the form;
        /// startOnNote opens the note tab instead of focusing the password field.
        /// </summary>
        public EditVaultPassword(UnencryptedVaultAccount originalAccount, bool isEditing = true, bool isReadOnly = false, bool startOnNote = false) {
            MainWindow = (MainWindow)Application.Current.MainWindow;
            IsReadOnly = isReadOnly;
            // Checked here for display and again in OK, which refuses to save while offline.
            IsOnline = MainWindow.TechIDHost.CheckConnection(false);
            // A VaultPasswordId of zero marks an entry that has not been stored yet.
            IsNewPassword = originalAccount.VaultPasswordId == 0;
            // A non-shared account gets empty placeholder accounts and no InitializeComponent or
            // Closing handler; the Loaded handler then sets DialogResult to false, which closes
            // the window.
            if (!originalAccount.IsShared) {
                OriginalAccount = new();
                EditedAccount = new();
                MainWindow.LogMessage("EditVaultPassword: Somehow managed to get into a forbidden state.", BasicLogger.LogLevels.Unspecified);
                Loaded += EditVaultPassword_Loaded;
                return;
            }

            // Setup for post initialize handling
            Closing += EditVaultPassword_Closing;

            IsEditing = isEditing;

            OriginalAccount = new(originalAccount);
            if (!IsEditing) {
                // Create mode needs the list of target vaults and the known leaf paths, projected
                // from MainWindow.AccountLeafsVault.
                Vaults = MainWindow.VaultPasswords.ForceUpdateVaultData();
                Leafs = [.. MainWindow.AccountLeafsVault.Select(leaf => leaf.Path)];
            }
            // EditedAccount must exist before SecondFactorValue is set below, because that
            // assignment fires SecondFactorChanged, which writes into EditedAccount.
            EditedAccount = new(OriginalAccount);

            EntryName = OriginalAccount.Name;
            SiteValue = OriginalAccount.Site;
            DescriptionValue = OriginalAccount.Description;
            // User name, passwords, second factor and note are loaded only for stored entries; for
            // a new entry these fields keep their empty defaults.
            if (OriginalAccount.VaultPasswordId != 0) {
                UserNameValue = OriginalAccount.UserName;

                OldPassword = OriginalAccount.Password;
                SecondFactorValue = OriginalAccount.SecondFactor;

                NoteValue = OriginalAccount.Note;
            }
            // Called explicitly because the callback does not fire when the second factor stays at
            // its empty default.
            CheckOTPCopyable();
            CheckNewOTPCopyable();

            // Named controls such as Tabs and PasswordField exist only after InitializeComponent,
            // so focus handling follows it.
            InitializeComponent();
            Icon = ((App)Application.Current).IconImage;

            if (startOnNote) {
                Tabs.SelectedItem = NoteTab;
                NoteTextBox.Focus();
            } else {
                PasswordField.Focus();
            }
        }
        /// <summary>
        /// The parameterless form opens the dialog in create mode for a new shared entry.
        /// </summary>
        public EditVaultPassword() : this(new UnencryptedVaultAccount() { VaultPasswordId = 0, IsShared = true}, false) { }

        /// <summary>
        /// Keeps EditedAccount.SecondFactor in step with the field; CopyNewOTP reads EditedAccount
        /// rather than the field. Both copyable flags are recomputed each time.
        /// </summary>
        private void SecondFactorChanged(string? newValue, string? oldValue) {
            EditedAccount.SecondFactor = SecondFactorValue;
            CheckOTPCopyable();
            CheckNewOTPCopyable();
        }

        /// <summary>
        /// Attached only on the non-shared path: assigning DialogResult once the window is loaded
        /// closes it with false.
        /// </summary>
        private void EditVaultPassword_Loaded(object sender, RoutedEventArgs e) {
            DialogResult = false;
        }

        /// <summary>
        /// First moves focus to the clicked button, so that any binding that updates on lost focus
        /// commits before values are read. Read-only and unchanged forms then close with false.
        /// Being offline, mismatched passwords in PasswordField or an invalid OTP leave the window
        /// open. In create mode a vault must be chosen. Only then is EditedAccount filled and the
        /// dialog closed with true.
        /// </summary>
        private void OK(object sender, RoutedEventArgs e) {
            (sender as Button)?.Focus();
            if (IsReadOnly) {
                DialogResult = false;
                return;
            }
            // An unchanged form is handled like Cancel, and EditedAccount is emptied so the caller
            // gets nothing to save.
            if (!AccountDetailsChanged()) {
                PreventClosing = false;
                EditedAccount = new();
                DialogResult = false;
                return;
            }

            // The connection is checked again at save time; while offline the dialog stays open
            // with IsOnline now false.
            IsOnline = MainWindow.TechIDHost.CheckConnection(false);
            if (!IsOnline) {
                return;
            }

            if (!PasswordField.PasswordsMatch) { return; }

            // An empty second factor is accepted; any other value must pass ValidateOTPUri.
            if (SecondFactorValue != "" && !OTPAuth.ValidateOTPUri(SecondFactorValue)) {
                ErrorText = "OTP uri or secret is invalid.";
                return;
            }

            // The selected item must be VaultData whose Vault has a VaultId; the leaf falls back
            // to an empty string when none is selected.
            if (!IsEditing) {
                int? requestedVault = null;
                VaultData? selectedVault = VaultSelected.SelectedItem as VaultData;
                if (selectedVault != null) {
                    requestedVault = selectedVault.Vault?.VaultId;
                }
                if (!requestedVault.HasValue) {
                    ErrorText = "Please select a vault for storing this credential.";
                    return;
                }
                EditedAccount.VaultId = requestedVault.Value;
                EditedAccount.AccountLeaf = LeafSelected?.SelectedValue as string ?? "";
            }
            EditedAccount.Name = EntryName;
            EditedAccount.Site = SiteValue;
            EditedAccount.Description = DescriptionValue;

            // LastChanged uses local time.
            EditedAccount.LastChanged = DateTime.Now;

            EditedAccount.UserName = UserNameValue;
            EditedAccount.Note = NoteValue;

            // An empty password field keeps the stored password: an edit that changes only the
            // note writes OriginalAccount.Password back.
            if (!string.IsNullOrEmpty(PasswordValue)) {
                EditedAccount.Password = PasswordValue;
            } else {
                EditedAccount.Password = OriginalAccount.Password;
            }
            EditedAccount.SecondFactor = SecondFactorValue;

            // OkPressed is set before DialogResult, because that assignment closes the window and
            // runs the Closing handler.
            PreventClosing = false;
            OkPressed = true;
            DialogResult = true;
        }

        /// <summary>
        /// Returns true at the first field that differs from OriginalAccount. The password counts
        /// only when a non-empty new one differs from the stored one. Vault and leaf selections are
        /// not compared.
        /// </summary>
        private bool AccountDetailsChanged() {
            if (OriginalAccount.UserName != UserNameValue) { return true; }
            if (!string.IsNullOrEmpty(PasswordValue) && OriginalAccount.Password != PasswordValue) { return true; }
            if (OriginalAccount.SecondFactor != SecondFactorValue) { return true;}
            if (OriginalAccount.Name != EntryName) { return true; }
            if (OriginalAccount.Site != SiteValue) { return true; }
            if (OriginalAccount.Description != DescriptionValue) { return true; }
            if (OriginalAccount.Note != NoteValue) { return true; }

            return false;
        }

        /// <summary>
        /// Runs on every close, including closes started by assigning DialogResult.
        /// </summary>
        private void EditVaultPassword_Closing(object? sender, CancelEventArgs e) {
            // A result already set by OK or Cancel means the close was decided, so no prompt is
            // shown.
            if (OkPressed || DialogResult.HasValue) { return; }
            if (PreventClosing) {
                e.Cancel = true;
                return;
            }
            // N.B. We call Cancel with CancelButton just because it causes the dialog to close when it would otherwise be canceled.
            Cancel(CancelButton, new RoutedEventArgs());
            // Cancel sets PreventClosing when the user answers No, which keeps the window open;
            // otherwise it has already set DialogResult to false.
            e.Cancel = PreventClosing;
        }
        /// <summary>
        /// Prompts only when AccountDetailsChanged reports edits; an unchanged form closes at once
        /// with an emptied EditedAccount.
        /// </summary>
        private void Cancel(object sender, RoutedEventArgs e) {
            CancelButton.Focus();
            if (AccountDetailsChanged() && MessageBox.Show("Abandon changes to this credential?", "Cancel Edits?", MessageBoxButton.YesNo) == MessageBoxResult.No) { 
                PreventClosing = true;
                return;
            }
            PreventClosing = false;
            EditedAccount = new();
            DialogResult = false;
        }

        /// <summary>
        /// Replaces whatever is in the password field with a new suggestion from PasswordGenerator,
        /// called with 16.
        /// </summary>
        private void ButtonSuggest_Click(object sender, RoutedEventArgs e) {
            PasswordValue = PasswordGenerator.SuggestRandomPassword(16);
        }

        /// <summary>
        /// Appends rather than replaces, so repeated clicks extend the current password.
        /// </summary>
        private void ButtonPlus8_Click(object sender, RoutedEventArgs e) {
            PasswordValue += PasswordGenerator.SuggestRandomPassword(8);
        }

        /// <summary>
        /// Usage is posted only for stored entries, those with a non-zero Id; the code comes from
        /// EditedAccount, whose second factor follows the field through SecondFactorChanged.
        /// </summary>
        private void CopyNewOTP(object sender, RoutedEventArgs e) {
            if (OriginalAccount.Id != 0) {
                MainWindow.PostUsage(OriginalAccount, Consts.UsageType.CopyOTP);
            }
            Clipboard.SetDataObject(EditedAccount?.OTPCode);
        }
        private void CopyOldOTP(object sender, RoutedEventArgs e) {
            if (OriginalAccount.Id != 0) {
                MainWindow.PostUsage(OriginalAccount, Consts.UsageType.CopyOTP);
            }
            Clipboard.SetDataObject(OriginalAccount?.OTPCode);
        }

        /// <summary>
        /// Usage is posted only while the field still holds the stored secret, so copying an edited
        /// or newly typed secret is not recorded against the entry.
        /// </summary>
        private void CopyNewSecret(object sender, RoutedEventArgs e) {
            if (OriginalAccount.Id != 0 && OriginalAccount.SecondFactor == SecondFactorValue) {
                MainWindow.PostUsage(OriginalAccount, Consts.UsageType.CopyOTPSecret);
            }
            Clipboard.SetDataObject(SecondFactorValue);
        }
        /// <summary>
        /// Copies the stored secret, but like CopyNewSecret it posts usage only when the field is
        /// unchanged.
        /// </summary>
        private void CopyOldSecret(object sender, RoutedEventArgs e) {
            if (OriginalAccount.Id != 0 && OriginalAccount.SecondFactor == SecondFactorValue) {
                MainWindow.PostUsage(OriginalAccount, Consts.UsageType.CopyOTPSecret);
            }
            Clipboard.SetDataObject(OriginalAccount.SecondFactor);
        }
        /// <summary>
        /// Posts usage only when the password field equals the stored password; a freshly typed or
        /// generated password is copied without a record.
        /// </summary>
        private void CopyPassword(object sender, RoutedEventArgs e) {
            if (OriginalAccount.Id != 0 && PasswordValue == OldPassword) {
                MainWindow.PostUsage(OriginalAccount, Consts.UsageType.CopyPass);
            }
            Clipboard.SetDataObject(PasswordValue);
        }
        private void CopyOld(object sender, RoutedEventArgs e) {
            if (OriginalAccount.Id != 0) {
                MainWindow.PostUsage(OriginalAccount, Consts.UsageType.CopyPass);
            }
            Clipboard.SetDataObject(OldPassword);
        }
        /// <summary>
        /// Each assignment that changes the value runs SecondFactorChanged, so EditedAccount ends
        /// up holding whatever GrabQR returned.
        /// </summary>
        private void CaptureMFAQR(object sender, RoutedEventArgs e) {
            SecondFactorValue = "";                 // Workaround in case OTPField is not a field and the prop binding 
            SecondFactorValue = OTPAuth.GrabQR();   // refuses to update the property correctly.
        }

        /// <summary>
        /// Raised when the password is revealed; a view is recorded for stored entries only.
        /// </summary>
        private void ShowablePassword_PasswordViewed(object sender, EventArgs e) {
            if (OriginalAccount.Id != 0) {
                MainWindow.PostUsage(OriginalAccount, Consts.UsageType.ViewPass);
            }
        }

        /// <summary>
        /// These copy handlers put the field's current text on the clipboard and post no usage
        /// records.
        /// </summary>
        private void CopyName(object sender, RoutedEventArgs e) {
            Clipboard.SetDataObject(EntryName);
        }

        private void CopySite(object sender, RoutedEventArgs e) {
            Clipboard.SetDataObject(SiteValue);
        }

        private void CopyDescription(object sender, RoutedEventArgs e) {
            Clipboard.SetDataObject(DescriptionValue);
        }

        private void CopyUserName(object sender, RoutedEventArgs e) {
            Clipboard.SetDataObject(UserNameValue);
        }

        private void CopyNote(object sender, RoutedEventArgs e) {
            Clipboard.SetDataObject(NoteValue);
        }
    }
}
