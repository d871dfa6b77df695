/*
 * Dialog that turns one stored credential into a one-time share link. The constructor keeps the
 * credential parts the caller passes in. Share_Click validates the share name and the days, hours
 * and minutes fields, then posts everything through MainWindow's TechIDHost. On success it builds
 * the share URL, puts it on the clipboard and switches the window into a confirmation view. A
 * second click on the same button closes the dialog with DialogResult true, while Cancel closes it
 * with false; ShareName can still be read by the caller afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for OneTimeShareControl.xaml
    /// </summary>
    public partial class OneTimeShareControl : Window
    {
        /// <summary>
        /// Only stores the values; nothing is sent until Share_Click. Focus is set after
        /// InitializeComponent because ShareNameEntry exists only once the XAML has loaded.
        /// </summary>
        public OneTimeShareControl(MainWindow MainWindow, ClearingClipboard clearingClipboard, string UserName,
                string Password, string SecondFactor, string DomainName, string Description, Guid SourceGuid, string ShareType)
        {
            this.MainWindow = MainWindow;
            this.clearingClipboard = clearingClipboard;
            this.UserName = UserName;
            this.Password = Password;
            this.SecondFactor = SecondFactor;
            this.DomainName = DomainName;
            this.SourceGuid = SourceGuid;
            this.ShareType = ShareType;
            this.Description = Description;
            InitializeComponent();

            SetFocus();
        }
        MainWindow MainWindow;
        ClearingClipboard clearingClipboard;
        public string ShareName { get; private set; } = "";
        private string UserName = "";
        private string Password = "";
        private string SecondFactor = "";
        private string DomainName = "";
        private string Description = "";
        private string ShareType = "";
        private Guid SourceGuid = Guid.Empty;
        /// <summary>
        /// Set after a successful post; from then on the Share button acts as Close.
        /// </summary>
        private bool shared = false;

        /// <summary>
        /// Moving the mouse over the window puts the cursor back in the share name box.
        /// </summary>
        private void OneTimeShareControl_MouseEnter(object sender, MouseEventArgs e)
        {
            SetFocus();
        }
        void SetFocus()
        {
            ShareNameEntry.Focus();
        }

        private void Share_Click(object sender, RoutedEventArgs e)
        {
            // This is the second click after a successful share: the URL is already on the
            // clipboard, so the dialog just closes and reports success.
            if (shared) {
                DialogResult = true;
                Close();
                return; }
            try {
                // Each check below appends its message, so every bad field is reported at once,
                // and a non-empty ErrorText afterwards means stop.
                ErrorText.Text = "";
                ShareName = ShareNameEntry.Text.Trim();
                // Add share.
                if (string.IsNullOrEmpty(ShareName)) {
                    ErrorText.Text += "Enter a Share Name.";
                }

                if (!int.TryParse(days.Text, out int daysN)) {
                    ErrorText.Text += "Days is not valid. ";
                }
                if (!int.TryParse(hours.Text, out int hoursN)) {
                    ErrorText.Text += "Hours is not valid. ";
                }
                if (!int.TryParse(minutes.Text, out int minutesN)) {
                    ErrorText.Text += "Minutes is not valid. ";
                }
                // A field that fails to parse leaves its value at 0, but its message already
                // blocks the post. Example: 1 day, 2 hours and 30 minutes gives 1440 + 120 + 30 =
                // 1590 minutes.
                TimeSpan totalTimeSpan = TimeSpan.FromMinutes((daysN * 1440) + (hoursN * 60) + minutesN);
                if (totalTimeSpan.TotalMinutes < 0) {
                    ErrorText.Text += "Total validity period is not valid";
                }
                if (ErrorText.Text.Length > 0) {
                    return;
                }
                var result = MainWindow.TechIDHost.tech.PostOneTimeShare(MainWindow.Keys.RSAWrapper, UserName, Password, SecondFactor, ShareName, ShareType, DomainName, Description, SourceGuid, (int)totalTimeSpan.TotalMinutes);
                if (result is not null && result.Success) {
                    // The trailing slash is trimmed so that joining with "/tech/onetimeshare/"
                    // gives exactly one slash before result.Data.
                    var path = MainWindow.TechIDHost.BaseAddress?.ToString().TrimEnd('/') + "/tech/onetimeshare/" + result.Data;
                    clearingClipboard.SetClipboardWithAutoclear(path, 0, Consts.GetWhat.ShareURL);
                    shared = true;
                    DescriptionText.Text = "Share URL copied to the clipboard. This url will only work once.";
                    ShareButton.Content = "Close";
                    ShareNameEntry.Text = path;
                    NameText.Text = "Share URL";
                    CancelButton.Visibility = Visibility.Hidden;
                    ErrorText.Text = "";
                }
            }
            catch (Exception x) {
                ErrorText.Text = "Error sharing please try again later. (" + x.Message + ")";
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
