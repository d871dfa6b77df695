/*
 * A WPF window that can still be resized but has no minimize or maximize buttons. Once
 * SourceInitialized reports that the native handle exists, it reads the Win32 window style and
 * writes it back with both button bits cleared.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Telreria.TechClient;

public class NoMinMaxWindow : Window
{
    const int GWL_STYLE = -16;
    const int WS_MINIMIZEBOX = 0x00020000;
    const int WS_MAXIMIZEBOX = 0x00010000;

    [DllImport("user32.dll")]
    static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    public NoMinMaxWindow()
    {
        ResizeMode = ResizeMode.CanResize;
        SourceInitialized += NoMinMaxWindow_SourceInitialized;
    }

    private void NoMinMaxWindow_SourceInitialized(object sender, EventArgs e)
    {
        RemoveMinMaxButtons();
    }

    private void RemoveMinMaxButtons()
    {
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        // The handle is zero until the native window has been created, and there would be no style
        // to change yet.
        if (hwnd == IntPtr.Zero)
            return;

        int style = GetWindowLong(hwnd, GWL_STYLE);
        // Each button bit is cleared with AND-NOT, so every other style bit, including the
        // resizable border, stays as it was.
        SetWindowLong(hwnd, GWL_STYLE, style & ~WS_MINIMIZEBOX & ~WS_MAXIMIZEBOX);
    }
}
