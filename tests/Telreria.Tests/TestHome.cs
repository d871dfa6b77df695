using System.Runtime.CompilerServices;
using Xunit;

namespace Telreria.Tests;

/// <summary>
/// The desktop keeps its keys and options under Consts.TelreriaSoftwarePath, in the user's home.
/// Before any test code touches Consts, HOME is pointed at a temp folder of this test process, so
/// no test reads or writes the real home folder.
/// </summary>
static class TestHome
{
    public static readonly string Root = Directory.CreateTempSubdirectory("telreria-home").FullName;

    [ModuleInitializer]
    internal static void PointHomeAtTempFolder()
    {
        Environment.SetEnvironmentVariable("HOME", Root);
    }

    /// <summary>
    /// Empties the desktop's folder, after checking it really is under the temp home.
    /// </summary>
    public static void Clean()
    {
        string path = Consts.TelreriaSoftwarePath;
        if (!path.StartsWith(Root + Path.DirectorySeparatorChar))
            throw new InvalidOperationException($"Consts.TelreriaSoftwarePath '{path}' is not under the test home '{Root}'.");
        if (Directory.Exists(path)) Directory.Delete(path, true);
    }
}

/// <summary>
/// Tests that use the desktop folder, or the process-wide host address and hooks, run one at a
/// time; the temp home is removed after the last of them.
/// </summary>
[CollectionDefinition("desktop folder", DisableParallelization = true)]
public class DesktopFolderCollection : ICollectionFixture<DesktopFolderCollection>, IDisposable
{
    public void Dispose() => Directory.Delete(TestHome.Root, true);
}
