/*
 * Holds the app-wide logger and view model as statics shared by the shell and pages, builds the
 * main window and wires its activation events to the view model, and offers helpers for logging
 * and main-thread dispatch.
 */
using Telreria.TechClient.Mobile.ViewModels;

namespace Telreria.TechClient.Mobile
{
    public partial class App : Application
    {
        public App()
        {
            try
            {
                // Log deleted since this constructor operates before the rest of the overridable CreateWindow constructor,
                // so the ability to track if a previous run crashed is no longer available.
                BasicLogger.DeleteLogFile();
                BindingContext = AppViewModel;
                InitializeComponent();
            }
            catch (Exception ex)
            {
                // Startup failures are logged and swallowed rather than rethrown.
                BasicLogger.Log($"Exception in App constructor: {ex}", BasicLogger.LogLevels.Error);
            }
        }

        /// <summary>
        /// Static initializers run before the constructor, so the logger and view model already
        /// exist when the constructor uses them.
        /// </summary>
        public static BasicLogger BasicLogger = new("TechClientMobile", "", BasicLogger.LogLevels.Info, Consts.PathForLogs, false, true);
        public static AppViewModel AppViewModel = new AppViewModel();
        public static Window? Window { get; private set; }
        protected override Window CreateWindow(IActivationState? activationState)
        {
            Window = new Window(new AppShell());
            Window.Activated += AppViewModel.Window_Activated;
            Window.Deactivated += AppViewModel.Window_Deactivated;
            return Window;
        }

        public static void LogMessage(string msg, BasicLogger.LogLevels logLevel = BasicLogger.LogLevels.Unspecified)
        {
            BasicLogger?.Log(msg, logLevel);
        }

        public static void CheckAndInvoke(Action act)
        {
            // On the main thread the action runs at once; otherwise it is queued and the caller
            // returns without waiting for it.
            if (MainThread.IsMainThread)
            {
                act();
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(act);
            }
        }
    }


    public class OppositeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Inverts a bool; a null value counts as true and so yields false.
            return !(bool)(value ?? true);
        }

        public object? ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Nothing converts back; null is returned for any input.
            return null;
        }
    }
}
