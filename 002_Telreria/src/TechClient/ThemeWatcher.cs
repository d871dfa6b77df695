/*
 * Tracks whether Windows apps use the light or dark theme. WatchTheme subscribes to a WMI
 * RegistryValueChangeEvent for the AppsUseLightTheme value and calls MainWindow.UpdateTheme when
 * it fires, while GetWindowsTheme reads that value directly. WMI registry events cannot watch
 * HKEY_CURRENT_USER, so the query names the HKEY_USERS hive under the current user's SID, with the
 * key path's backslashes doubled for the WQL string literal. Watching starts in the constructor.
 */
using Microsoft.Win32;
using System.Globalization;
using System.Management;
using System.Security.Principal;
using System.Windows;

namespace Telreria.TechClient
{
    internal class ThemeWatcher
    {
        private MainWindow MainWindow;
        public enum WindowsTheme
        {
            Light,
            Dark
        }

        private const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const string RegistryValueName = "AppsUseLightTheme";

        public ThemeWatcher(MainWindow MainWindowIn)
        {
            MainWindow = MainWindowIn;
            WatchTheme();
        }
        public void WatchTheme()
        {
            // Get current logged in user SID
            // https://stackoverflow.com/questions/613201/is-there-a-better-way-to-determine-the-logged-in-windows-user-using-for-net-net
            var identity = WindowsIdentity.GetCurrent();

            // Register for registry change event
            // https://stackoverflow.com/questions/29722024/registry-valuechangeevent-works-randomly
            string query = string.Format(
                CultureInfo.InvariantCulture,
                "SELECT * FROM RegistryValueChangeEvent " +
                "WHERE Hive = 'HKEY_USERS' " +
                @"AND KeyPath = '{0}\\{1}' " +
                "AND ValueName = '{2}'",
                 identity.User?.Value,
                 RegistryKeyPath.Replace("\\", "\\\\"),
                 RegistryValueName);

            // If the watcher cannot be created or started, the exception is swallowed and the
            // theme is simply not watched.
            try
            {
                ManagementEventWatcher watcher = new(query);
                watcher.EventArrived += (sender, args) =>
                {
                    // Events arrive on a WMI thread, not the UI thread, so UpdateTheme is
                    // marshalled to the window's dispatcher.
                    MainWindow.Dispatcher.Invoke(() =>
                    {
                        MainWindow.UpdateTheme();
                    });
                };
                watcher.Start();
            }
            catch(Exception)
            {
                return;
            }
        }

        public WindowsTheme GetWindowsTheme()
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
            object? registryValueObject = key?.GetValue(RegistryValueName);
            // A missing key or value counts as Light. Otherwise any positive value means Light,
            // and 0 means Dark.
            if (registryValueObject == null)
            {
                return WindowsTheme.Light;
            }

            int registryValue = (int)registryValueObject;

            return registryValue > 0 ? WindowsTheme.Light : WindowsTheme.Dark;
        }
    }
}
