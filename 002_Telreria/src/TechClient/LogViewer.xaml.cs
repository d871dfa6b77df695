/*
 * Shows log messages in a window, keeping only the levels whose check boxes are ticked. The check
 * box states are copied into plain fields whenever one changes, so LogWatcher can filter without
 * touching the controls. Accepted messages go into a size-capped buffer guarded by a lock, and the
 * whole buffer is copied into the text box on the UI thread. Closing only hides the window, so the
 * same instance keeps receiving messages.
 */
#region using

using System;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Threading;

#endregion

namespace Telreria.TechClient
{
    public partial class LogViewer : Window
    {
        #region custom events


        #endregion

        #region custom data 

        /// <summary>
        /// Shared between the logging caller and the UI thread; every access takes a lock on it.
        /// </summary>
        StringBuilder log = new StringBuilder();

        /// <summary>
        /// Cached copies of the level check boxes, refreshed by CheckBox_Changed.
        /// </summary>
        public bool cb_Verbose_IsChecked = false;
        public bool cb_Trace_IsChecked = false;
        public bool cb_Debug_IsChecked = false;
        public bool cb_Unspecified_IsChecked = false;
        public bool cb_Info_IsChecked = false;
        public bool cb_Warning_IsChecked = false;
        public bool cb_Error_IsChecked = false;
        public bool cb_Fatal_IsChecked = false;

        #endregion

        #region constructor / loader

        public LogViewer()
        {
            this.InitializeComponent();

            Icon = ((App)App.Current).IconImage;
            // Copies the initial check box states into the fields once the controls exist.
            CheckBox_Changed(this, new RoutedEventArgs());
        }

        public void LogWatcher(string message, BasicLogger.LogLevels level)
        {
            if ((level == BasicLogger.LogLevels.Unspecified && cb_Unspecified_IsChecked) ||
                (level == BasicLogger.LogLevels.Verbose && cb_Verbose_IsChecked) ||
                (level == BasicLogger.LogLevels.Trace && cb_Trace_IsChecked) ||
                (level == BasicLogger.LogLevels.Debug && cb_Debug_IsChecked) ||
                (level == BasicLogger.LogLevels.Info && cb_Info_IsChecked) ||
                (level == BasicLogger.LogLevels.Warning && cb_Warning_IsChecked) ||
                (level == BasicLogger.LogLevels.Error && cb_Error_IsChecked) ||
                (level == BasicLogger.LogLevels.Fatal && cb_Fatal_IsChecked))
            {
                // Messages arriving while the window is hidden are dropped, not buffered.
                if (IsVisible)
                {
                    lock (log)
                    {
                        log.Append($"{level}({DateTime.Now}): {message}{Environment.NewLine}");
                        // Keeps only the newest 300000 characters; at 300120 the first 120 are
                        // removed.
                        if (log.Length > 300000)
                        {
                            log.Remove(0, log.Length - 300000);
                        }
                    }
                    // Invoke blocks the logging thread until the text box shows the whole buffer.
                    Application.Current.Dispatcher.Invoke(() => {
                        lock (log)
                        {
                            LogOutputTextBox.Text = log.ToString();
                        }
                    });
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }
        /// <summary>
        /// Cancelling the close keeps this instance alive for later showing.
        /// </summary>
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }


        private void CheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // A check box that doesn't exist yet or has an undetermined state counts as unchecked.
            cb_Verbose_IsChecked = cb_Verbose?.IsChecked ?? false;
            cb_Trace_IsChecked = cb_Trace?.IsChecked ?? false;
            cb_Debug_IsChecked = cb_Debug?.IsChecked ?? false;
            cb_Unspecified_IsChecked = cb_Unspecified?.IsChecked ?? false;
            cb_Info_IsChecked = cb_Info?.IsChecked ?? false;
            cb_Warning_IsChecked = cb_Warning?.IsChecked ?? false;
            cb_Error_IsChecked = cb_Error?.IsChecked ?? false;
            cb_Fatal_IsChecked = cb_Fatal?.IsChecked ?? false;
        }

        #endregion
    }
}
