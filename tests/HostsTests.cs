using System.IO;
using App.Licensing;
using Xunit;

// Runs through the Windows DLL stand-in (stubs/win32), which tests/run puts beside the tests.
public class HostsTests
{
    [Fact]
    public void EngineSearchPathPutsTheProcessFolderBeforeTheSystemFolder()
    {
        string system = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hosts-system")).FullName;
        string engine = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hosts-engine")).FullName;
        Assert.Equal(engine + Path.PathSeparator + system, CudaInstaller.BuildSearchPath(system, engine));
        Assert.Equal(system, CudaInstaller.BuildSearchPath(system, system + Path.DirectorySeparatorChar));
    }
}
