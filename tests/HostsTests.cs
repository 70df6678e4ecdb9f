using System;
using System.IO;
using System.Linq;
using App;
using App.Licensing;
using DraraNex;
using Xunit;

// Runs through the Windows DLL stand-in (stubs/win32), which tests/run puts beside the tests.
public class HostsTests
{
    [Fact]
    public void EngineSearchPathPutsTheProcessFolderBeforeTheSystemFolder()
    {
        string system = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hosts-system")).FullName;
        string engine = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hosts-engine")).FullName;
        // The engine folder comes first, joined to the system folder by the path separator. When
        // the engine folder equals the system folder apart from a trailing separator, only the
        // system folder is returned.
        Assert.Equal(engine + Path.PathSeparator + system, CudaInstaller.BuildSearchPath(system, engine));
        Assert.Equal(system, CudaInstaller.BuildSearchPath(system, system + Path.DirectorySeparatorChar));
    }

    [Fact]
    public void MicrophonesListTheFirstAsDefaultWhenTheMapperDoesNotOpen()
    {
        Environment.SetEnvironmentVariable("DRARANEX_STUB_MICROPHONES", "Zeta mic;Mid mic;Alpha mic");
        try
        {
            var devices = WaveInRecorder.GetInputDevices();
            // The first listed device stays in front as the default, and the rest follow in name
            // order. Each Id keeps the device's position in the variable: Zeta 0, Alpha 2, Mid 1.
            Assert.Equal(new[] { "Zeta mic", "Alpha mic", "Mid mic" }, devices.Select(d => d.Name).ToArray());
            Assert.Equal(new uint[] { 0, 2, 1 }, devices.Select(d => d.Id).ToArray());
            Assert.Equal(new[] { true, false, false }, devices.Select(d => d.IsDefault).ToArray());
            // Under this stub setup, constructing a recorder for device 1 throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new WaveInRecorder(audio => { }, 1));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DRARANEX_STUB_MICROPHONES", null);
        }
    }
}
