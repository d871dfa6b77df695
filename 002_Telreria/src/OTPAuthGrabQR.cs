using System;
using System.Linq;
using System.Runtime.InteropServices;
using ZXing;
using ZXing.Common;

namespace Telreria
{
    /// <summary>
    /// The desktop's part of OTPAuth (the class itself is shared with the phone): reading an MFA
    /// QR code off the screen for the "capture MFA QR" buttons.
    /// </summary>
    public partial class OTPAuth
    {
        /// <summary>
        /// The text of an MFA QR code shown anywhere on the screens (an otpauth:// link, or a
        /// bare secret); "" when there is none, or off Windows, where the screen can't be read.
        /// </summary>
        public static string GrabQR()
        {
            if (!OperatingSystem.IsWindows()) { return ""; }
            try
            {
                var (pixels, width, height) = ScreenCapture.VirtualScreen();
                return ReadOTPQR(pixels, width, height);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Reads the QR codes in a 32-bit image as GDI gives it (B, G, R and an unused byte) and
        /// returns the first that holds an otpauth:// link, else the first that holds a valid
        /// secret, else "".
        /// </summary>
        internal static string ReadOTPQR(byte[] bgr32, int width, int height)
        {
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = false,
                Options = new DecodingOptions
                {
                    PossibleFormats = new[] { BarcodeFormat.QR_CODE },
                    TryHarder = true,
                },
            };
            var source = new RGBLuminanceSource(bgr32, width, height, RGBLuminanceSource.BitmapFormat.BGR32);
            var texts = (reader.DecodeMultiple(source) ?? Array.Empty<Result>())
                .Select(result => result.Text?.Trim() ?? "")
                .Where(text => text.Length > 0 && TryCreateAuth(text) != null)
                .ToList();
            return texts.FirstOrDefault(text => text.StartsWith(OTPHeader, StringComparison.InvariantCultureIgnoreCase))
                ?? texts.FirstOrDefault()
                ?? "";
        }

        /// <summary>
        /// Copies the whole virtual screen (every monitor) with GDI.
        /// </summary>
        private static class ScreenCapture
        {
            private const int SM_XVIRTUALSCREEN = 76;
            private const int SM_YVIRTUALSCREEN = 77;
            private const int SM_CXVIRTUALSCREEN = 78;
            private const int SM_CYVIRTUALSCREEN = 79;
            private const uint SRCCOPY = 0x00CC0020;
            private const uint CAPTUREBLT = 0x40000000;
            private const uint DIB_RGB_COLORS = 0;
            private const uint BI_RGB = 0;

            [StructLayout(LayoutKind.Sequential)]
            private struct BITMAPINFOHEADER
            {
                public uint biSize;
                public int biWidth;
                public int biHeight;
                public ushort biPlanes;
                public ushort biBitCount;
                public uint biCompression;
                public uint biSizeImage;
                public int biXPelsPerMeter;
                public int biYPelsPerMeter;
                public uint biClrUsed;
                public uint biClrImportant;
            }

            [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
            [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
            [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
            [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
            [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);
            [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
            [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr src, int srcX, int srcY, uint rop);
            [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr hdc, IntPtr bitmap, uint start, uint lines, [Out] byte[] bits, ref BITMAPINFOHEADER info, uint usage);
            [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
            [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);

            public static (byte[] Pixels, int Width, int Height) VirtualScreen()
            {
                int x = GetSystemMetrics(SM_XVIRTUALSCREEN);
                int y = GetSystemMetrics(SM_YVIRTUALSCREEN);
                int width = GetSystemMetrics(SM_CXVIRTUALSCREEN);
                int height = GetSystemMetrics(SM_CYVIRTUALSCREEN);
                if (width <= 0 || height <= 0) { throw new InvalidOperationException("No screen."); }

                IntPtr screen = GetDC(IntPtr.Zero);
                IntPtr memory = CreateCompatibleDC(screen);
                IntPtr bitmap = CreateCompatibleBitmap(screen, width, height);
                try
                {
                    IntPtr old = SelectObject(memory, bitmap);
                    bool copied = BitBlt(memory, 0, 0, width, height, screen, x, y, SRCCOPY | CAPTUREBLT);
                    SelectObject(memory, old);
                    if (!copied) { throw new InvalidOperationException("The screen could not be copied."); }

                    // A negative height asks for the rows top-down, 4 bytes a pixel (B, G, R, unused).
                    var info = new BITMAPINFOHEADER
                    {
                        biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                        biWidth = width,
                        biHeight = -height,
                        biPlanes = 1,
                        biBitCount = 32,
                        biCompression = BI_RGB,
                    };
                    var pixels = new byte[width * height * 4];
                    if (GetDIBits(memory, bitmap, 0, (uint)height, pixels, ref info, DIB_RGB_COLORS) == 0)
                    {
                        throw new InvalidOperationException("The screen could not be read.");
                    }
                    return (pixels, width, height);
                }
                finally
                {
                    DeleteObject(bitmap);
                    DeleteDC(memory);
                    ReleaseDC(IntPtr.Zero, screen);
                }
            }
        }
    }
}
