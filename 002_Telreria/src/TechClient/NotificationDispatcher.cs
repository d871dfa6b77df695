using System.Media;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Telreria.Unencrypted;

namespace Telreria.TechClient
{
    /// <summary>
    /// Alerts the tech to elevate requests in the ways chosen in Settings: flashing the taskbar
    /// button, a notification in the corner of the screen, a sound, or bringing the window
    /// forward. After an alert, further alerts wait for the snooze time.
    /// </summary>
    public class NotificationDispatcher
    {
        public static NotificationDispatcher Default { get; private set; }

        private const int ToastSeconds = 15;

        private readonly MainWindow mainWindow;
        private DateTime snoozedUntil = DateTime.MinValue;
        private Window? toast;

        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        private const uint FLASHW_STOP = 0;
        private const uint FLASHW_ALL = 3;
        private const uint FLASHW_TIMERNOFG = 12;

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        private NotificationDispatcher(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
        }

        public static void Initialize(MainWindow mainWindow)
        {
            Default = new NotificationDispatcher(mainWindow);
        }

        public void NotifyStartupPendingElevateRequestCount(int count)
        {
            Notify($"{count} elevate request{(count == 1 ? " is" : "s are")} waiting for approval.", null);
        }

        public void NotifyElevateRequestArrival(ElevateRequestRow request)
        {
            Notify($"Elevate request from {request.UserName} on {request.MachineName}: {request.Reason}", request);
        }

        /// <summary>
        /// No request is waiting any more: the alerts are taken down and the snooze ends.
        /// </summary>
        public void ClearElevateNotifications()
        {
            mainWindow.Dispatcher.Invoke(() =>
            {
                snoozedUntil = DateTime.MinValue;
                Flash(false);
                CloseToast();
            });
        }

        private void Notify(string message, ElevateRequestRow? request)
        {
            mainWindow.Dispatcher.Invoke(() =>
            {
                if (DateTime.Now < snoozedUntil)
                {
                    return;
                }
                snoozedUntil = DateTime.Now.AddSeconds(mainWindow.ElevateNotificationSnoozeSeconds);

                if (mainWindow.ElevateNotificationFlash) { Flash(true); }
                if (mainWindow.ElevateNotificationToast) { ShowToast(message, request); }
                if (mainWindow.ElevateNotificationSound) { SystemSounds.Exclamation.Play(); }
                if (mainWindow.ElevateNotificationPopup) { ShowRequest(request); }
            });
        }

        /// <summary>
        /// Brings the window forward on the elevate requests tab, with the request selected.
        /// </summary>
        private void ShowRequest(ElevateRequestRow? request)
        {
            CloseToast();
            mainWindow.BringToForeground();
            mainWindow.SwapToElevateRequestsTab();
            if (request != null)
            {
                mainWindow.ElevateRequests.ShowItemByKey(request.Id);
            }
        }

        /// <summary>
        /// Flashes the taskbar button until the window comes to the foreground.
        /// </summary>
        private void Flash(bool start)
        {
            var hwnd = new WindowInteropHelper(mainWindow).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }
            var info = new FLASHWINFO
            {
                hwnd = hwnd,
                dwFlags = start ? FLASHW_ALL | FLASHW_TIMERNOFG : FLASHW_STOP,
                uCount = uint.MaxValue,
            };
            info.cbSize = (uint)Marshal.SizeOf(info);
            FlashWindowEx(ref info);
        }

        /// <summary>
        /// A small window in the corner of the work area that does not take focus; clicking it
        /// shows the request, and it closes by itself after a while.
        /// </summary>
        private void ShowToast(string message, ElevateRequestRow? request)
        {
            CloseToast();

            var text = new TextBlock
            {
                Text = "TechIDManager" + Environment.NewLine + message,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.White,
                Margin = new Thickness(12),
            };
            var border = new Border { Child = text, Cursor = Cursors.Hand };
            border.SetResourceReference(Border.BackgroundProperty, "TechIDManager.Background");

            var window = new Window
            {
                Content = border,
                Width = 320,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
            };
            border.MouseLeftButtonUp += (_, _) => ShowRequest(request);
            window.Loaded += (_, _) =>
            {
                window.Left = SystemParameters.WorkArea.Right - window.ActualWidth - 8;
                window.Top = SystemParameters.WorkArea.Bottom - window.ActualHeight - 8;
            };

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ToastSeconds) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (toast == window) { CloseToast(); }
            };

            toast = window;
            window.Show();
            timer.Start();
        }

        private void CloseToast()
        {
            toast?.Close();
            toast = null;
        }
    }
}
