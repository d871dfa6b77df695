using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Telreria.TechClient
{
    /// <summary>
    /// Carries text (a link given on the command line) from a second instance of the client to the
    /// running one, as WM_COPYDATA to a hidden message-only window named per user.
    /// </summary>
    public static class WindowMessager
    {
        private const int WM_COPYDATA = 0x004A;
        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

        private static HwndSource? listener;
        // Held here because the window keeps its hooks only weakly.
        private static HwndSourceHook? hook;

        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string? lpszClass, string lpszWindow);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        private static string WindowName => "TechIDClient-Messages-" + Environment.UserName;

        /// <summary>
        /// Receives the texts sent by SendMessage and hands each to MainWindow.OnMessageReceived
        /// on the window's thread.
        /// </summary>
        public static void ListenForMessages(MainWindow mainWindow)
        {
            if (listener != null)
            {
                return;
            }
            listener = new HwndSource(new HwndSourceParameters(WindowName)
            {
                ParentWindow = HWND_MESSAGE,
                WindowStyle = 0,
            });
            hook = (IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                if (msg == WM_COPYDATA)
                {
                    var data = Marshal.PtrToStructure<COPYDATASTRUCT>(lParam);
                    var text = Marshal.PtrToStringUni(data.lpData, data.cbData / 2);
                    mainWindow.OnMessageReceived(text);
                    handled = true;
                    return new IntPtr(1);
                }
                return IntPtr.Zero;
            };
            listener.AddHook(hook);
        }

        /// <summary>
        /// Sends the text to the running instance of this user; false when none listens.
        /// </summary>
        public static bool SendMessage(string text)
        {
            var target = FindWindowEx(HWND_MESSAGE, IntPtr.Zero, null, WindowName);
            if (target == IntPtr.Zero)
            {
                return false;
            }
            var buffer = Marshal.StringToHGlobalUni(text);
            try
            {
                var data = new COPYDATASTRUCT { dwData = IntPtr.Zero, cbData = text.Length * 2, lpData = buffer };
                return SendMessage(target, WM_COPYDATA, IntPtr.Zero, ref data) != IntPtr.Zero;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
