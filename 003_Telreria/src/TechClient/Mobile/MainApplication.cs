/*
 * Builds the MAUI app for Android, then hooks process-wide handlers so that unhandled exceptions
 * and unobserved task exceptions are logged through App.LogMessage before the app is returned.
 */
using System;
using Android.App;
using Android.Runtime;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Controls;
using System.Threading.Tasks;
using ZXing.Net.Maui.Controls;
using System.Web;

namespace Telreria.TechClient.Mobile;

[Application]
public class MainApplication : MauiApplication
{
    /// <summary>
    /// The Android runtime calls this (IntPtr, JniHandleOwnership) constructor to wrap an existing
    /// Java object.
    /// </summary>
    public MainApplication(IntPtr handle, JniHandleOwnership ownership)
        : base(handle, ownership) { }

    protected override MauiApp CreateMauiApp()
    {
        MauiApp app = MauiProgram.CreateMauiApp();

        // This handler only logs the exception; it cannot keep the process from terminating.
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            App.LogMessage($"UnhandledException: {e.ExceptionObject}", BasicLogger.LogLevels.Unspecified);
        };

        TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            App.LogMessage($"UnhandledException: {e.Exception}", BasicLogger.LogLevels.Unspecified);
            // Marking the exception observed stops the runtime from escalating it, so it is only
            // logged.
            e.SetObserved();
        };

        return app;
    }
}
