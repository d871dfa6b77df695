using Telreria.TechClient;
using Xunit;

namespace Telreria.Tests;

/// <summary>
/// The desktop's local options file.
/// </summary>
[Collection("desktop folder")]
public class OptionsTests
{
    public OptionsTests()
    {
        TestHome.Clean();
        KeysAES.CreateTelreriaDirectory();
    }

    [Fact]
    public void Options_are_saved_and_read_back()
    {
        // As MainWindow and SettingsControl set them: values first, the last call saves.
        var options = new Options();
        options.SetOptionInt("SendDelay", 5, autoSave: false);
        options.SetOptionDouble("MainWindow_Width", 812.5, autoSave: false);
        options.SetOption("Tech_User_DisplayIndex", 3, autoSave: false);
        options.SetOptionString("BrowserExtensionEnabled", "Yes", persistToFile: true);

        var read = new Options();
        Assert.Equal(5, read.GetOptionInt("SendDelay"));
        Assert.Equal(812.5, read.GetOptionDouble("MainWindow_Width"));
        Assert.Equal(3, read.GetOptionInt("Tech_User_DisplayIndex"));
        Assert.True(read.IsOptionStringYesOrEmpty("BrowserExtensionEnabled"));
    }

    [Fact]
    public void A_corrupt_options_file_reads_as_no_options()
    {
        File.WriteAllText(Consts.PathForOptionsFile, "{ not json");

        var read = new Options();
        Assert.False(read.HasOption("SendDelay"));
        Assert.Equal("", read.GetOptionString("BrowserExtensionEnabled"));
    }
}
