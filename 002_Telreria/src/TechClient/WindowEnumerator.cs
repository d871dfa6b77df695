using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Telreria.TechClient
{
    /// <summary>
    /// The titles of the top-level windows on the desktop, for "Search Windows": an account
    /// matches when a window title contains one of its search words. Windows of this process are
    /// left out.
    /// </summary>
    public class WindowEnumerator
    {
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        public class WindowInfo
        {
            public IntPtr Handle;
            public uint ProcessId;
            public bool Visible;
            public string Title = "";
        }

        public List<WindowInfo> Windows { get; } = new List<WindowInfo>();

        /// <summary>
        /// Lower-case, trimmed, distinct titles of the windows found; empty titles are dropped.
        /// </summary>
        public List<string> CanonTitles { get; } = new List<string>();

        /// <param name="includeHidden">also list windows that are not visible</param>
        public WindowEnumerator(bool includeHidden)
        {
            uint ownProcess = (uint)Environment.ProcessId;
            EnumWindows((hWnd, lParam) =>
            {
                bool visible = IsWindowVisible(hWnd);
                GetWindowThreadProcessId(hWnd, out uint processId);
                if ((visible || includeHidden) && processId != ownProcess)
                {
                    int length = GetWindowTextLength(hWnd);
                    var title = new StringBuilder(length + 1);
                    GetWindowText(hWnd, title, title.Capacity);
                    Windows.Add(new WindowInfo { Handle = hWnd, ProcessId = processId, Visible = visible, Title = title.ToString() });
                }
                return true;
            }, IntPtr.Zero);

            foreach (var window in Windows)
            {
                var canon = window.Title.ToLower().Trim();
                if (canon != "" && !CanonTitles.Contains(canon))
                {
                    CanonTitles.Add(canon);
                }
            }
        }

        /// <summary>
        /// One line per window found: handle, process id and name, visibility, title.
        /// </summary>
        public override string ToString()
        {
            var text = new StringBuilder();
            foreach (var window in Windows)
            {
                string processName;
                try
                {
                    processName = Process.GetProcessById((int)window.ProcessId).ProcessName;
                }
                catch (Exception)
                {
                    processName = "?";
                }
                text.AppendLine($"0x{window.Handle.ToInt64():X8}\t{window.ProcessId}\t{processName}\t{(window.Visible ? "visible" : "hidden")}\t{window.Title}");
            }
            return text.ToString();
        }
    }
}
