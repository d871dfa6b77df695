using System.Reflection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Fingerprint;
using Telreria;
using Telreria.TechClient.Mobile;

namespace PhoneHost;

/// <summary>
/// Does what the phone's OS does for the app, and no more: a UI thread with MAUI's dispatcher, the
/// app's folders, key store, clipboard, browser, named font sizes and fingerprint sensor; then it
/// starts the app as the OS would (MauiProgram.CreateMauiApp, the App, its window with AppShell),
/// shows the page the shell is on, and passes the window's lifecycle events.
/// The app keeps itself in statics (App.AppViewModel, Shell.Current): one phone per process.
/// </summary>
public sealed class Phone
{
    static Phone? started;

    public UiThread Ui { get; }
    public PhoneFileSystem FileSystem { get; }
    public PhoneSecureStorage SecureStorage { get; } = new();
    public PhoneClipboard Clipboard { get; } = new();
    public PhoneBrowser Browser { get; } = new();
    public PhoneFingerprint Fingerprint { get; } = new();
    public App App { get; private set; } = null!;
    public Window Window { get; private set; } = null!;
    public AppShell Shell { get; private set; } = null!;

    Phone(string root)
    {
        Ui = new UiThread();
        FileSystem = new PhoneFileSystem(root);
    }

    /// <summary>
    /// Starts the app once per process against the central host at <paramref name="centralHostAddress"/>,
    /// with its folders under a new temporary folder.
    /// </summary>
    public static Phone Start(string centralHostAddress)
    {
        if (started != null)
            throw new InvalidOperationException("The app keeps its state in statics: one phone per process.");
        var phone = new Phone(Directory.CreateTempSubdirectory("TechClientMobile.").FullName);

        // Device services first: Consts reads the app folders in its static initializer.
        DispatcherProvider.SetCurrent(phone.Ui);
        SetInternal(typeof(Microsoft.Maui.Storage.FileSystem), "SetCurrent", phone.FileSystem);
        SetInternal(typeof(Microsoft.Maui.Storage.SecureStorage), "SetDefault", phone.SecureStorage);
        SetInternal(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard), "SetDefault", phone.Clipboard);
        SetInternal(typeof(Microsoft.Maui.ApplicationModel.Browser), "SetDefault", phone.Browser);
#pragma warning disable CS0612
        DependencyService.RegisterSingleton<IFontNamedSizeService>(new PhoneFontSizes());
#pragma warning restore CS0612
        CrossFingerprint.Current = phone.Fingerprint;

        // The central host the app is pointed at, before App (and its view model) exists.
        Consts.CentralHostAddress = centralHostAddress;
        Consts.CommandLineSetCentralHost = true;

        phone.Ui.Invoke(() =>
        {
            var mauiApp = MauiProgram.CreateMauiApp();
            var context = new MauiContext(mauiApp.Services);
            phone.App = (App)mauiApp.Services.GetRequiredService<IApplication>();
            phone.Window = (Window)((IApplication)phone.App).CreateWindow(new ActivationState(context));
            phone.Window.Handler = new ContextOnlyHandler(context);
            phone.Shell = (AppShell)phone.Window.Page!;
            // The platform's shell renderer builds the page of the tab the shell is on, and again
            // whenever the shell goes somewhere else.
            phone.Shell.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Shell.CurrentState)) phone.ShowCurrentContent();
            };
            ((IWindow)phone.Window).Created();
            phone.ShowCurrentContent();
        });
        started = phone;
        phone.Activate();
        return phone;
    }

    static void SetInternal(Type type, string setter, object value)
    {
        var method = type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            ?? throw new MissingMethodException(type.FullName, setter);
        method.Invoke(null, [value]);
    }

    void ShowCurrentContent()
    {
        if (Shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            content.GetOrCreateContent();
    }

    /// <summary>Whether the app's window is in the foreground.</summary>
    public bool InForeground { get; private set; }

    /// <summary>The app comes to the foreground (nothing happens when it already is).</summary>
    public void Activate() => Ui.Invoke(() =>
    {
        if (InForeground) return;
        InForeground = true;
        ((IWindow)Window).Activated();
    });

    /// <summary>The app goes to the background (nothing happens when it already is).</summary>
    public void Deactivate() => Ui.Invoke(() =>
    {
        if (!InForeground) return;
        InForeground = false;
        ((IWindow)Window).Deactivated();
    });

    /// <summary>The page on screen.</summary>
    public Page? CurrentPage => Ui.Invoke(() => Shell.CurrentPage);

    /// <summary>Where the shell is, e.g. "//About".</summary>
    public string Location => Ui.Invoke(() => Shell.CurrentState?.Location?.ToString() ?? "");

    /// <summary>Runs <paramref name="action"/> on the UI thread.</summary>
    public void Run(Action action) => Ui.Invoke(action);

    public T Run<T>(Func<T> func) => Ui.Invoke(func);

    /// <summary>
    /// Waits (at most <paramref name="timeout"/>) until <paramref name="condition"/>, checked on the
    /// UI thread, holds.
    /// </summary>
    public bool WaitFor(Func<bool> condition, TimeSpan? timeout = null)
    {
        var end = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(20));
        while (DateTime.UtcNow < end)
        {
            if (Ui.Invoke(condition)) return true;
            Thread.Sleep(50);
        }
        return Ui.Invoke(condition);
    }

    /// <summary>
    /// A window handler that carries only the app's MauiContext: there is no platform view, but
    /// the shell needs the context to build its pages.
    /// </summary>
    sealed class ContextOnlyHandler(IMauiContext context) : IElementHandler
    {
        public IMauiContext? MauiContext { get; private set; } = context;
        public object? PlatformView => null;
        public IElement? VirtualView { get; private set; }
        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args = null) { }
        public void DisconnectHandler() => VirtualView = null;
    }
}
