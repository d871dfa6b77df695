using Telreria;
using Xunit;
using ZXing;
using ZXing.QrCode;

namespace Telreria.Tests;

/// <summary>
/// The "capture MFA QR" buttons: OTPAuth.GrabQR copies the screen (Windows only) and reads the
/// MFA QR code in it. These give the reader a screen image as GDI returns it.
/// </summary>
public class OTPQRTests
{
    const int Scale = 4;

    /// <summary>
    /// A white 32-bit screen (B, G, R and an unused byte left 0, as GDI leaves it) with the
    /// QR codes of <paramref name="texts"/> side by side.
    /// </summary>
    static (byte[] Pixels, int Width, int Height) Screen(params string[] texts)
    {
        var codes = texts.Select(t => new QRCodeWriter().encode(t, BarcodeFormat.QR_CODE, 0, 0)).ToList();
        int width = codes.Sum(c => c.Width * Scale) + 40 * (codes.Count + 1);
        int height = codes.Max(c => c.Height * Scale) + 80;
        var pixels = new byte[width * height * 4];
        for (int i = 0; i < pixels.Length; i += 4) { pixels[i] = pixels[i + 1] = pixels[i + 2] = 255; }

        int left = 40;
        foreach (var code in codes)
        {
            for (int y = 0; y < code.Height * Scale; y++)
                for (int x = 0; x < code.Width * Scale; x++)
                    if (code[x / Scale, y / Scale])
                    {
                        int at = ((40 + y) * width + left + x) * 4;
                        pixels[at] = pixels[at + 1] = pixels[at + 2] = 0;
                    }
            left += code.Width * Scale + 40;
        }
        return (pixels, width, height);
    }

    const string Link = "otpauth://totp/Example:ada@example.com?secret=JBSWY3DPEHPK3PXP&issuer=Example";

    [Fact]
    public void The_MFA_code_is_read_from_among_other_QR_codes()
    {
        var (pixels, width, height) = Screen("https://example.com/download", Link);
        Assert.Equal(Link, OTPAuth.ReadOTPQR(pixels, width, height));
    }

    [Fact]
    public void A_screen_without_an_MFA_code_gives_nothing()
    {
        var (pixels, width, height) = Screen("https://example.com/download");
        Assert.Equal("", OTPAuth.ReadOTPQR(pixels, width, height));
    }
}
