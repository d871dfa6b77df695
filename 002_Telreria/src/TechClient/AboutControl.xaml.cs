/*
 * Backs the about tab: it holds a small view model with the current year and the version constant,
 * and it handles buttons that open a web page or a mail link, copy the log or show the log viewer.
 * The main window is cast in a field initializer, so the control must be created after
 * Application.Current.MainWindow holds a MainWindow.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Telreria.TechClient
{
    /// <summary>
    /// Control for Help tab in MainWindow. Shows application and OS version.
    /// Has button to send email to support
    /// Another button sends to techidmanager website.
    /// </summary>
    public partial class AboutControl : UserControl
    {
        public AboutControl()
        {
            // ACVM raises no change notification, so it is set before InitializeComponent so that
            // it is already in place when the markup loads.
            ACVM = new AboutControlViewModel();
            InitializeComponent();
        }
        public class AboutControlViewModel : ViewModelBase
        {
            public string Year { get => year; set => SetProperty(ref year, value); }
            public string Version { get => version; set => SetProperty(ref version, value); }
            /// <summary>
            /// The year is read once, when the view model is created, and is not updated
            /// afterwards.
            /// </summary>
            private string year = DateTime.Now.ToString("yyyy");
            private string version = Consts.Version;
        }
        public AboutControlViewModel ACVM { get; private set; }
        private readonly MainWindow MainWindow = (MainWindow)Application.Current.MainWindow;
        private void Website_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute must be true on .NET Core for the shell to open a URL in the
                // default handler; otherwise Process.Start tries to run the string as an
                // executable.
                Process.Start(new ProcessStartInfo("https://www.credentialvault.example") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception when opening techidmanager website: " + ex.Message + ".");
            }
        }
        private void Email_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("mailto:support@credentialvault.example") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception when sending email: " + ex.Message + ".");
            }
        }
        private void CopyLog_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The second argument keeps the text on the clipboard after the application exits,
                // and a null logger copies "unknown". Any clipboard exception is ignored.
                Clipboard.SetDataObject(MainWindow.basicLogger?.GetLogContents() ?? "unknown", true);
            }
            catch (Exception)
            { }
        }
        private void ShowLog_Button_Click(object sender, RoutedEventArgs e) => MainWindow.ShowLogViewer();
    }
}
