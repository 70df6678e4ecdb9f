/*
 * Runs the built DraraNex.exe in child processes and checks what each mode writes to standard
 * output and its exit code. Start feeds its input, closes standard input, and collects all output
 * as bytes, because worker replies are binary. The worker test first learns the worker switch by
 * letting PcmMediaReader spawn the program and reading that child's command line from /proc.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Dictation;
using Dictation2;
using Xunit;

// The command-line modes Main starts, each run as the built program in its own process under mono.
public class StartTests
{
    private static readonly string Program = Path.Combine(Path.GetDirectoryName(typeof(WorkerEntry).Assembly.Location), "DraraNex.exe");

    private static byte[] Start(string arguments, string input, out int exitCode)
    {
        var info = new ProcessStartInfo("mono", "\"" + Program + "\" " + arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (Process process = Process.Start(info))
        using (var output = new MemoryStream())
        {
            process.StandardInput.Write(input);
            // Closing input gives the child end-of-input, so a mode that reads to the end can
            // finish.
            process.StandardInput.Close();
            // Output is drained before waiting, so a child that fills the pipe cannot stall; the
            // child then gets 60 s to exit.
            process.StandardOutput.BaseStream.CopyTo(output);
            Assert.True(process.WaitForExit(60000));
            exitCode = process.ExitCode;
            return output.ToArray();
        }
    }

    [Fact]
    public void BridgeAnswersOneLineAndRefusesUnknownRequests()
    {
        int exitCode;
        Assert.Equal("{\"version\":1,\"error\":\"aRX\"}\n", Encoding.UTF8.GetString(Start("jI", "{\"ji\":\"aRw\"}\n", out exitCode)));
        Assert.Equal(0, exitCode);
        // A request keyed by action instead of ji, or with an unknown ji value, gets the single
        // line jK and exit code 1.
        foreach (string request in new[] { "{\"action\":\"aRw\"}\n", "{\"ji\":\"unknown\"}\n" })
        {
            Assert.Equal("jK\n", Encoding.UTF8.GetString(Start("jI", request, out exitCode)));
            Assert.Equal(1, exitCode);
        }
    }

    [Fact]
    public void WorkerAnswersOneErrorMessageWithItsExitCode()
    {
        string media = Path.GetTempFileName();
        // The switch is the one PcmMediaReader starts this executable with, read from the worker's
        // command line once the child has replaced the forked copy of this process with the program.
        string[] workerLine = null;
        // OpenWith fails on the empty temp file, but the spawn callback has recorded the child's
        // arguments first.
        Assert.Throws<MediaException>(() => PcmMediaReader.OpenWith(media, CancellationToken.None, Program, null, 60000, 60000,
            pid => SpinWait.SpinUntil(() => (workerLine = File.ReadAllText("/proc/" + pid + "/cmdline").Split('\0')).Contains(Program), 10000)));
        // The /proc command line ends in a NUL, so the split leaves empty parts; the switch is the
        // last non-empty one.
        string workerSwitch = workerLine.Last(part => part.Length > 0);
        int exitCode;
        // Unparseable input exits with 3, and a well-formed request for the empty file exits with
        // 2.
        foreach (var request in new[] { Tuple.Create("not a request\n", 3), Tuple.Create(WorkerProtocol.EncodeRequest(media) + "\n", 2) })
        {
            byte[] output = Start(workerSwitch, request.Item1, out exitCode);
            Assert.Equal(request.Item2, exitCode);
            // Each reply starts with a 16-byte header: the first Int32 is the message type and the
            // Int32 at offset 12 is the payload length, so the total length is 16 plus that value.
            Assert.Equal(WorkerProtocol.MessageError, BitConverter.ToInt32(output, 0));
            Assert.Equal(16 + BitConverter.ToInt32(output, 12), output.Length);
        }
    }

    [Fact]
    public void UpdateHandOffRefusesAnUnsignedManifest()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string install = Path.Combine(folder, "install");
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(folder, "package.zip"), "not a package");
        string failures = Path.Combine(Path.GetDirectoryName(Program), "update-failure.txt");
        // The log may hold text from earlier runs, so only text past this length is checked.
        long before = File.Exists(failures) ? new FileInfo(failures).Length : 0;
        int exitCode;
        Start("--update-ownership 1 \"" + Path.Combine(folder, "package.zip") + "\" \"" + install + "\" unsigned", "", out exitCode);
        // A refused package still exits 0; the refusal shows only as an empty install folder and a
        // logged InvalidDataException.
        Assert.Equal(0, exitCode);
        Assert.Empty(Directory.GetFileSystemEntries(install));
        Assert.StartsWith("System.IO.InvalidDataException: abm", File.ReadAllText(failures).Substring((int)before));
    }
}
