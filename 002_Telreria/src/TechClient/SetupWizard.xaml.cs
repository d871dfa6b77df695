/*
 * First-run wizard that walks the user through a fixed sequence of screens: pass phrase, its
 * confirmation, ClientGuid, user name, first and last name, optional email and phone, a keyboard
 * notice, and key setup. The answers are collected in public fields. The step field drives
 * everything: Next calls SaveScreenData to validate and store the current screen, advances step,
 * and SetupScreen redraws the shared controls for the new step; Previous saves without checking
 * and steps back. After the last step DialogResult is set, and ShowSetupWizard copies the fields
 * into a SetupWizardResult. Importing an exported key file fills most fields at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for SetupWizard.xaml
    /// </summary>
    public partial class SetupWizard : Window {
        /// <summary>
        /// In self-hosted builds the ClientGuid is prefilled from Consts, so that screen starts
        /// with a value. SetupKeys must exist before the first Next, because SaveScreenData writes
        /// the pass phrase into it.
        /// </summary>
        public SetupWizard() {
            if (Consts.SelfHosted) {
                ClientGuid = Consts.SelfHostGuid.ToString();
            }
            SetupKeys = new KeysAES();
            InitializeComponent();
            SetupScreen();
        }
        public KeysAES SetupKeys;
        /// <summary>
        /// Set only by a successful import; SetupScreen uses it to choose the wording of the final
        /// step.
        /// </summary>
        public bool Imported = false;
        /// <summary>
        /// Shows the wizard modally and packages its fields. Only a true dialog result counts as
        /// finished. False or null yields a result with Cancelled true and Failed left at its
        /// default of true.
        /// </summary>
        public static SetupWizardResult ShowSetupWizard() {
            SetupWizard setupWizard = new SetupWizard();
            bool? ret = setupWizard.ShowDialog();
            if (ret is not null && (bool)ret) {
                return new SetupWizardResult {
                    Failed = false,
                    Cancelled = false,
                    PassPhrase = setupWizard.PassPhrase,
                    ClientGuid = setupWizard.ClientGuid,
                    UserName = setupWizard.UserName,
                    FirstName = setupWizard.FirstName,
                    LastName = setupWizard.LastName,
                    PrivateKey = setupWizard.PrivateKey,
                    PublicKey = setupWizard.PublicKey,
                    Email = setupWizard.Email,
                    Phone = setupWizard.Phone,
                    TechName = setupWizard.TechName,
                    SetupKeys = setupWizard.SetupKeys
                };
            }
            else {
                return new SetupWizardResult { Cancelled = true };
            }
        }

        /// <summary>
        /// The defaults describe a failed, cancelled run. Failed and Cancelled are false only when
        /// ShowSetupWizard fills the result from a finished wizard.
        /// </summary>
        public class SetupWizardResult {
            public KeysAES SetupKeys;
            public bool Failed = true;
            public bool Cancelled = true;
            public string PassPhrase = "";
            public string ClientGuid = "";
            public string UserName = "";
            public string FirstName = "";
            public string LastName = "";
            public string PrivateKey = "";
            public string PublicKey = "";
            public string Email = "";
            public string Phone = "";
            public string TechName = "";
        }
        /// <summary>
        /// Order matters: navigation moves with step++ and step--, so the numeric sequence starting
        /// at 1 is the page order. A member added in between becomes a new page at that position.
        /// </summary>
        private enum Step {
            PassPhrase = 1,
            PassPhraseConfirm,
            ClientGUID,
            UserName,
            FirstName,
            LastName,
            Email,
            Phone,
            Keyboard,
            SaveKeys
        }
        private Step step = Step.PassPhrase;
        public string PassPhrase = "";
        /// <summary>
        /// Kept separately so that going back to the confirmation screen shows what was typed
        /// there.
        /// </summary>
        public string ConfirmPassPhrase = "";
        public string ClientGuid = "";
        public string UserName = "";
        public string FirstName = "";
        public string LastName = "";
        public string PrivateKey = "";
        public string PublicKey = "";
        public string Email = "";
        public string Phone = "";
        /// <summary>
        /// Filled only by an import; none of the wizard's screens sets it.
        /// </summary>
        public string TechName = "";

        /// <summary>
        /// Get the data from the entry boxes, depending on where we are in the wizard.
        /// </summary>
        /// <returns>False if there is bad data</returns>
        bool SaveScreenData() {
            switch (step) {
                case Step.PassPhrase:
                    PassPhrase = PasswordBoxInput.Password;
                    // The pass phrase goes into SetupKeys before the check so that
                    // VerifyPPIsUsable can judge it; it stays there even if it is rejected.
                    SetupKeys.PP = PassPhrase;
                    if (!SetupKeys.VerifyPPIsUsable(true)) {
                        ErrorText.Text = $"Bad PassPhrase. Try something else. (Minimum length: {8})";
                        return false;
                    }
                    break;
                case Step.PassPhraseConfirm:
                    ConfirmPassPhrase = PasswordBoxInput.Password;
                    // Compared with the value stored on the previous screen, so changing the first
                    // entry later forces a new match.
                    if (PassPhrase != ConfirmPassPhrase) {
                        ErrorText.Text = "PassPhrases do not match.";
                        return false;
                    }
                    break;
                case Step.ClientGUID:
                    ClientGuid = TextBoxInput.Text.Trim();
                    // Any exception from VerifyClientGuid is treated as invalid input, and its
                    // message is appended to the error text.
                    try {
                        TechIDHost.VerifyClientGuid(ClientGuid);
                    }
                    catch (Exception x) {
                        ErrorText.Text = "ClientGuid does not appear to be valid. " + x.Message;
                        return false;
                    }
                    break;
                case Step.UserName:
                    UserName = TextBoxInput.Text.Trim();
                    if (UserName == "") {
                        ErrorText.Text = "UserName can't be blank.";
                        return false;
                    }
                    if (!ActiveDirectoryUtility.IsValidActiveDirectoryName(UserName)) {
                        ErrorText.Text = "UserName can only contain digits, letters, and dots.";
                        return false;
                    }
                    break;
                case Step.FirstName:
                    FirstName = TextBoxInput.Text.Trim();
                    if (FirstName == "") {
                        ErrorText.Text = "FirstName can't be blank.";
                        return false;
                    }
                    // Char.IsLetterOrDigit accepts any Unicode letter, so accented letters pass,
                    // but spaces, hyphens and apostrophes do not.
                    if (!FirstName.All(c => Char.IsLetterOrDigit(c))) {
                        ErrorText.Text = "FirstName can only contain digits and letters.";
                        return false;
                    }
                    break;
                case Step.LastName:
                    LastName = TextBoxInput.Text.Trim();
                    if (LastName == "") {
                        ErrorText.Text = "LastName can't be blank.";
                        return false;
                    }
                    if (!LastName.All(c => Char.IsLetterOrDigit(c))) {
                        ErrorText.Text = "LastName can only contain digits and letters.";
                        return false;
                    }
                    break;
                case Step.Email:
                    Email = TextBoxInput.Text.Trim();
                    // Email is optional: an empty box is accepted with no further checks.
                    if (Email == "") {
                        return true;
                    }
                    if (!Email.Contains('@')) {
                        ErrorText.Text = "Email must contain @.";
                        return false;
                    }
                    // Only a minimal shape check: the address needs at least one @, and not at
                    // either end. For example, "a@b" passes and "@b" fails.
                    if (Email.StartsWith('@') || Email.EndsWith('@')) {
                        ErrorText.Text = "Email cannot start, or end, with @.";
                        return false;
                    }
                    break;
                case Step.Phone:
                    // Common separators are stripped before the check. For example, "+1 (555)
                    // 010-0000" is stored as "+15550100000". The + is accepted at any position.
                    Phone = TextBoxInput.Text.Trim().Replace("-", "").Replace("(", "").Replace(")", "").Replace(" ", "");
                    if (Phone == "") {
                        return true;
                    }
                    if (!Phone.All(x => Char.IsDigit(x) || x == '+')) {
                        ErrorText.Text = "Phone number can only contain digits or plus (+) .";
                        return false;
                    }
                    break;
                case Step.SaveKeys:
                    // A pair is generated only when import or an earlier pass has not already set
                    // both keys. Going back from this page and forward again therefore keeps the
                    // same pair, because Previous also calls SaveScreenData.
                    if (PrivateKey == "" || PublicKey == "") {
                        RSA rsa = new RSA();
                        rsa.CreateKey(2048);
                        PrivateKey = rsa.PrivateKey;
                        PublicKey = rsa.PublicKey;
                    }
                    break;
            }
            return true;
        }
        /// <summary>
        /// Redraws the one shared set of controls for the current step: prompt text, label, which
        /// input box is visible and its prefill from the stored field, button states and focus.
        /// ErrorText is cleared on every redraw, so a message lasts only until the next one.
        /// </summary>
        void SetupScreen() {
            ButtonNext.Content = "Next >>";
            ErrorText.Text = "";
            switch (step) {
                case Step.PassPhrase:
                    WelcomeText.Visibility = Visibility.Visible;
                    MessageText.Text = "Step 1 is to create a PassPhrase. This PassPhrase will be required anytime you start TechIDManager. You need to remember it.";
                    InputNameText.Content = "New PassPhrase:";
                    PasswordBoxInput.Password = PassPhrase;
                    PasswordBoxInput.Visibility = Visibility.Visible;
                    TextBoxInput.Visibility = Visibility.Hidden;
                    // The import button first appears on the ClientGuid screen, and later screens
                    // leave its visibility as it is.
                    ButtonImport.Visibility = Visibility.Hidden;
                    // Previous is disabled on the first page, so step can never go below
                    // PassPhrase.
                    ButtonPrevious.IsEnabled = false;
                    ButtonNext.IsEnabled = true;
                    PasswordBoxInput.Focus();
                    break;
                case Step.PassPhraseConfirm:
                    WelcomeText.Visibility = Visibility.Hidden;
                    MessageText.Text = "Let's make sure you still remember the PassPhrase. Please re-enter the same PassPhrase.";
                    InputNameText.Content = "Confirm PassPhrase:";
                    PasswordBoxInput.Password = ConfirmPassPhrase;
                    PasswordBoxInput.Visibility = Visibility.Visible;
                    TextBoxInput.Visibility = Visibility.Hidden;
                    ButtonImport.Visibility = Visibility.Hidden;
                    ButtonPrevious.IsEnabled = true;
                    ButtonNext.IsEnabled = true;
                    PasswordBoxInput.Focus();
                    break;
                case Step.ClientGUID:
                    MessageText.Text = "Step 2 is to connect you to the right company. Your company was assigned a ClientGuid by Telreria Software. Please enter that below. Your manager should know what it is. It should look like XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX.";
                    InputNameText.Content = "ClientGuid:";
                    TextBoxInput.Text = ClientGuid;
                    PasswordBoxInput.Visibility = Visibility.Hidden;
                    TextBoxInput.Visibility = Visibility.Visible;
                    // Import is offered here, so a user with an exported key file can fill the
                    // ClientGuid and the following screens in one go.
                    ButtonImport.Visibility = Visibility.Visible;
                    ButtonPrevious.IsEnabled = true;
                    ButtonNext.IsEnabled = true;
                    TextBoxInput.Focus();
                    break;
                case Step.UserName:
                    MessageText.Text = "Step 3 is to set your user name. This is a unique name to identify you within your company. Let's default it to your logon name, but you can change it now if you want. Once set, this it is how you will be identified forever, so pick well. We will get your first and last name next, and we already know your company name, so your user name doesn't have to include those.";
                    InputNameText.Content = "User Name:";
                    // Fill the box with the user's name.
                    if (UserName == "") {
                        UserName = Environment.UserName;
                    }
                    TextBoxInput.Text = UserName;
                    PasswordBoxInput.Visibility = Visibility.Hidden;
                    TextBoxInput.Visibility = Visibility.Visible;
                    ButtonPrevious.IsEnabled = true;
                    ButtonNext.IsEnabled = true;
                    TextBoxInput.Focus();
                    break;
                case Step.FirstName:
                    MessageText.Text = "Step 4 is to get some additional naming information. What is your first name?";
                    InputNameText.Content = "First Name:";
                    TextBoxInput.Text = FirstName;
                    PasswordBoxInput.Visibility = Visibility.Hidden;
                    TextBoxInput.Visibility = Visibility.Visible;
                    ButtonPrevious.IsEnabled = true;
                    ButtonNext.IsEnabled = true;
                    TextBoxInput.Focus();
                    break;
                case Step.LastName:
                    MessageText.Text = "Step 5 is to get some additional naming information. What is your last name?";
                    InputNameText.Content = "Last Name:";
                    TextBoxInput.Text = LastName;
                    PasswordBoxInput.Visibility = Visibility.Hidden;
                    TextBoxInput.Visibility = Visibility.Visible;
                    ButtonPrevious.IsEnabled = true;
                    ButtonNext.IsEnabled = true;
                    TextBoxInput.Focus();
                    break;
                case Step.Email:
                    MessageText.Text = "Step 6 is to get some contact information. What is your email (optional)?";
                    InputNameText.Content = "Email:";
                    TextBoxInput.Text = Email;
                    PasswordBoxInput.Visibility = Visibility.Hidden;
                    TextBoxInput.Visibility = Visibility.Visible;
                    ButtonPrevious.IsEnabled = true;
                    ButtonNext.IsEnabled = true;
                    TextBoxInput.Focus();
                    break;
                case Step.Phone:
                    MessageText.Text = "Step 7 is to get some more contact information. What is your phone number (optional)?";
                    InputNameText.Content = "Phone Number:";
                    TextBoxInput.Text = Phone;
                    PasswordBoxInput.Visibility = Visibility.Hidden;
                    TextBoxInput.Visibility = Visibility.Visible;
                    ButtonPrevious.IsEnabled = true;
                    ButtonNext.IsEnabled = true;
                    TextBoxInput.Focus();
                    break;
                case Step.Keyboard: {
                        // This page is reached only when the input language is not en-US; both
                        // navigation handlers skip it otherwise.
                        string inputLanguage = System.Windows.Input.InputLanguageManager.Current.CurrentInputLanguage.DisplayName;
                        MessageText.Text = "Step 8: You appear to be using a \"" + inputLanguage + "\" keyboard. TechIDManager defaults to a US keyboard." +
                            "To get the \"Send Both\" or other \"Send...\" buttons to work correctly, you need to go to the Settings tab and click \"Map Keyboard\" button.";
                        InputNameText.Content = "";
                        PasswordBoxInput.Visibility = Visibility.Hidden;
                        TextBoxInput.Visibility = Visibility.Hidden;
                        ButtonPrevious.IsEnabled = true;
                        ButtonNext.IsEnabled = true;
                        ButtonNext.Focus();
                    }
                    break;
                case Step.SaveKeys:
                    // The wording depends on Imported, which only ButtonImport_Click sets.
                    MessageText.Text = "The last step is to setup the encryption. " +
                        "A pair of Encryption Keys were " + 
                        (Imported ? "imported. Good job keeping them somewhere safe." :
                            "just made. You should go to the Settings page and export these to a safe location. " +
                            "If you lose these, then all your credentials will be lost. " +
                            "Seriously, export them somewhere safe.");
                    InputNameText.Content = "";
                    PasswordBoxInput.Visibility = Visibility.Hidden;
                    TextBoxInput.Visibility = Visibility.Hidden;
                    ButtonPrevious.IsEnabled = true;
                    ButtonNext.IsEnabled = true;
                    // Next becomes Finish here; the click that leaves this step ends the wizard.
                    ButtonNext.Content = "Finish";
                    ButtonNext.Focus();
                    break;
            }
        }

        /// <summary>
        /// Saves the current entry without requiring it to be valid, so nothing typed is lost. Any
        /// error message SaveScreenData writes is cleared again by SetupScreen.
        /// </summary>
        private void ButtonPrevious_Click(object sender, RoutedEventArgs e) {
            SaveScreenData();       // Discard the return value because we are going back.
            step--;
            // Keyboard is skipped for en-US in both directions, so in that case Previous on
            // SaveKeys lands on Phone.
            if (step == Step.Keyboard && InputLanguageManager.Current.CurrentInputLanguage.Name == "en-US") {
                step--;
            }
            SetupScreen();
        }

        private void ButtonNext_Click(object sender, RoutedEventArgs e) {
            // On invalid input step stays where it is, and the error text from SaveScreenData
            // remains visible.
            if (SaveScreenData()) {
                step++;
                if (step == Step.Keyboard && InputLanguageManager.Current.CurrentInputLanguage.Name == "en-US") {
                    step++;
                }
                SetupScreen();
            }
            // Leaving SaveKeys pushes step past the last member, so SetupScreen matches no case.
            // Setting DialogResult then closes the modal window, and ShowSetupWizard returns the
            // finished result.
            if (step > Step.SaveKeys) {
                DialogResult = true;
            }
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e) {
            // Setting DialogResult to false closes the window, and ShowSetupWizard then reports
            // Cancelled.
            DialogResult = false;
        }

        /// <summary>
        /// Imports an exported key file in order: pick the file, ask for its password, check the
        /// password with KeyCheck, then let SetupKeys.Import read the file. On success the imported
        /// values replace the wizard's fields, and the current screen is redrawn to show them.
        /// </summary>
        private void ButtonImport_Click(object sender, RoutedEventArgs e) {
            // FilterIndex is 1-based, so 2 preselects the "All files" filter. The suggested file
            // name is TechClientExport.txt on the desktop.
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog {
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*",
                FilterIndex = 2,
                RestoreDirectory = true,
                CheckFileExists = true,
                FileName = "TechClientExport.txt"
            };
            if (openFileDialog.ShowDialog() == true) {
                string fileName = openFileDialog.FileName;
                AuthResult authResult = GetPassPhrase.QueryNonAuthPassword("Enter password for the" + Environment.NewLine + "Exported Key File.", "Key File password");
                // Nothing happens when the password prompt returns no AuthResult.
                if (authResult is not null) {
                    string error = "";
                    if (string.IsNullOrEmpty(authResult.Password) || !CryptoEngineAES256.KeyCheck(authResult.Password, out error)) {
                        _ = MessageBox.Show("Bad password: " + (error ?? "Password was empty?"));
                        return;
                    }
                    if (SetupKeys.Import(fileName, authResult.Password, true)) {
                        ClientGuid = SetupKeys.ClientGuid;
                        // The user name comes from the imported TechName, and every imported value
                        // overwrites anything already typed on the matching screen.
                        UserName = SetupKeys.TechName;
                        FirstName = SetupKeys.FirstName;
                        LastName = SetupKeys.LastName;
                        PrivateKey = SetupKeys.PrivateKey;
                        PublicKey = SetupKeys.PublicKey;
                        Email = SetupKeys.Email;
                        Phone = SetupKeys.Phone;
                        TechName = SetupKeys.TechName;
                        Imported = true;
                        // Redraws the current screen so its box shows the imported value; later
                        // screens pick theirs up from the fields.
                        SetupScreen();
                    }
                    else {
                        _ = MessageBox.Show("Import failed");
                    }
                }
            }
        }
    }
}
