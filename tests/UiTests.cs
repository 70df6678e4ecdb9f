/*
 * Tests export rewriting, file writing, callback queueing, control scaling, manifest time windows,
 * saved settings and wage lookup. Export tests write a one-segment transcript through
 * ExportJob.EncodeAndWrite, using a fingerprint taken before the file exists. They then relabel
 * speakers to see whether the file is rewritten in place or written elsewhere. Scaling tests check
 * that repeated scale changes start from the captured design values rather than compounding.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using App;
using App.Controls;
using Dictation;
using Whisper;
using Xunit;

public class UiTests
{
    private static string TempDirectory()
    {
        string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    private static ExportJob Exported(string path)
    {
        var document = new Transcript { Metadata = new RecordingInfo() };
        document.Segments.Add(new App.Controls.TranscriptSegment { Text = "hello", SpeakerNumber = 1 });
        var job = new ExportJob { Document = document, Export = new SubtitleOptions() };
        // The write result goes into Delivered, from which PrimaryPath reads.
        job.Delivered.Add(ExportJob.EncodeAndWrite(ChannelFlags.Flag1, FileFingerprint.Capture(path), document, job.Export, CancellationToken.None));
        return job;
    }

    [Fact]
    public void RelabelledExportIsRewrittenInPlaceUnlessTheUserChangedIt()
    {
        string path = Path.Combine(TempDirectory(), "talk.txt");
        ExportJob job = Exported(path);
        Assert.Equal(Path.GetFullPath(path), job.PrimaryPath);

        // Relabelling an untouched export rewrites the same file.
        job.ApplySpeakerLabels(new Dictionary<int, string> { { 1, "Ann" } });
        Assert.Equal(Path.GetFullPath(path), job.PrimaryPath);

        // After the user edits the file, a rewrite goes to another path and the edit is kept.
        File.AppendAllText(path, "edited");
        job.ApplySpeakerLabels(null);
        Assert.NotEqual(Path.GetFullPath(path), job.PrimaryPath);
        Assert.EndsWith("edited", File.ReadAllText(path));
    }

    [Fact]
    public void DeletedExportIsRewrittenAtItsOwnPath()
    {
        string path = Path.Combine(TempDirectory(), "talk.txt");
        ExportJob job = Exported(path);
        // After deletion, the rewrite returns to the original path and recreates the file.
        File.Delete(path);
        job.ApplySpeakerLabels(null);
        Assert.Equal(Path.GetFullPath(path), job.PrimaryPath);
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void WriterTakesAnAlternatePathWhenTheFileAppearedSinceCapture()
    {
        string path = Path.Combine(TempDirectory(), "out.srt");
        // Captured while the file is absent, so a file created afterwards must not be overwritten.
        FileFingerprint absent = FileFingerprint.Capture(path, false);
        File.WriteAllText(path, "user");
        string written = FileWriter.Write(absent, new byte[] { 1, 2 }, CancellationToken.None);
        Assert.NotEqual(Path.GetFullPath(path), written);
        Assert.Equal("user", File.ReadAllText(path));
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(written));
    }

    [Fact]
    public void CallbackQueuedWhileAnotherRunsWaitsForIt()
    {
        var queue = new EditHistory();
        var order = new List<int>();
        // Enqueue runs callbacks before it returns, yet the inner callback queued during the outer
        // one waits until the outer has added 1.
        queue.Enqueue(() => { queue.Enqueue(() => order.Add(2)); order.Add(1); });
        Assert.Equal(new[] { 1, 2 }, order);
    }

    [Fact]
    public void ScalersWorkFromTheDesignValuesEachTime()
    {
        using (var root = new Panel { Bounds = new Rectangle(5, 5, 200, 100), Padding = new Padding(10) })
        {
            var child = new Label { Bounds = new Rectangle(10, 20, 40, 30), Font = new Font(FontFamily.GenericSansSerif, 10f) };
            root.Controls.Add(child);
            var layout = new LayoutScaler();
            var fonts = new FontScaler();
            layout.Capture(root);
            fonts.Capture(root);
            layout.Apply(root, 2f);
            // Capturing again while scaled by 2 keeps the first design values, so the final sizes
            // are design times 1.5: the child's 40x30 becomes 60x45, not 120x90.
            layout.Capture(root);
            // Fonts likewise end at 10 times 1.5, which is 15.
            fonts.Apply(root, 2f);
            fonts.Apply(root, 1.5f);
            layout.Apply(root, 1.5f);
            // The root keeps its location and only its size and padding scale, while the child's
            // location scales as well.
            Assert.Equal(new Rectangle(5, 5, 300, 150), root.Bounds);
            Assert.Equal(new Rectangle(15, 30, 60, 45), child.Bounds);
            Assert.Equal(new Padding(15), root.Padding);
            Assert.Equal(15f, child.Font.Size);
        }
    }

    [Fact]
    public void WindowTakesTheDisplayScaleOfItsScreenWhenItLoads()
    {
        using (var form = new Form())
        using (var scaler = new DpiScaler(form, new Size(400, 200), new Size(300, 150), 14))
        {
            float applied = 0F;
            scaler.ScaleApplied += scale => applied = scale;
            // Showing the form makes the scaler raise ScaleApplied with the scale computed for the
            // form's screen.
            form.Show();
            Assert.Equal(DpiScaling.ComputeScale(Screen.FromControl(form).WorkingArea), applied);
            Assert.Equal(DpiScaling.ScaleSize(new Size(400, 200), applied), form.ClientSize);
        }
    }

    [Fact]
    public void ManifestOutsideItsWindowIsRejected()
    {
        var manifest = new Dictionary<string, object> { { "issuedAt", 1000L }, { "expiresAt", 2000 } };
        // issuedAt is a long and expiresAt an int, so both numeric types are read; 1500 lies
        // inside the window.
        ManifestClock.ValidateManifest(manifest, 1500);
        Assert.Throws<InvalidDataException>(() => ManifestClock.ValidateManifest(manifest, 999));
        // For notices, expiry is exclusive: exactly 2000 fails, and a manifest with neither field
        // fails too.
        Assert.Throws<InvalidDataException>(() => ManifestClock.ValidateNotice(manifest, 2000));
        Assert.Throws<InvalidDataException>(() => ManifestClock.ValidateNotice(new Dictionary<string, object>(), 1500));
    }

    [Fact]
    public void UnknownSavedSensitivityFallsBackToTheDefault()
    {
        string path = Path.Combine(TempDirectory(), "sensitivity");
        File.WriteAllText(path, "2");
        Assert.Equal(TranscriptSource.Source2, SensitivityFile.Load(path));
        // A saved value with no matching setting falls back to Source0.
        File.WriteAllText(path, "7");
        Assert.Equal(TranscriptSource.Source0, SensitivityFile.Load(path));
    }

    [Fact]
    public void CountryWageAndCurrencyComeFromTheTableUnlessCustom()
    {
        // Lower-case de finds the table's DE entry.
        var estimate = new WageEstimator { Country = "de" };
        Assert.Equal("EUR", estimate.Currency);
        Assert.Equal(CountryWageInfo.ByCountry["DE"].HourlyWage, estimate.HourlyWage);
        estimate.CustomHourlyWage = 3m;
        Assert.Equal(3m, estimate.HourlyWage);
    }
}
