/*
 * Covers the notes store on disk and the note model: a repository rooted at a unique temp folder
 * that Dispose removes after each test, its handling of ids, transcript and summary rules, and the
 * summary client talking to a local HttpListener. The summary test changes process-wide
 * environment variables, so its class sits in a collection that does not run in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Whisper;
using Xunit;

public class NotesTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "notes-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void NoteIsSavedListedFoundAndDeletedWithItsClips()
    {
        NoteRepository notes = new NoteRepository(root);
        Note older = notes.CreateNote();
        Note note = notes.CreateNote();
        NoteDraft clip = new NoteDraft { Id = "clip1", DateUtc = DateTime.UtcNow, DurationMilliseconds = 1500, Transcribed = true,
            Segments = new List<NoteSegment> { new NoteSegment { Text = " hello", EndMilliseconds = 700 }, new NoteSegment { Text = "world ", StartMilliseconds = 700 } } };
        // A 44-byte placeholder file is written at the repository's clip path so that the deletion
        // below has a clip file to remove.
        File.WriteAllBytes(notes.GetClipPath(note, clip), new byte[44]);
        note.Clips.Add(clip);
        note.UpdatedUtc = DateTime.UtcNow.AddMinutes(1);
        notes.SaveNote(note);

        IList<Note> list = notes.ListNotes();
        // The note was saved with UpdatedUtc a minute ahead, so the list comes back newest first,
        // even though it was created after "older".
        Assert.Equal(new[] { note.Id, older.Id }, new[] { list[0].Id, list[1].Id });
        Note found = notes.FindNote(note.Id);
        // The segment texts " hello" and "world " are trimmed and joined by a single space. The
        // note's Duration is the clip's 1500 ms.
        Assert.Equal("hello world", found.Transcript);
        Assert.Equal(TimeSpan.FromMilliseconds(1500), found.Duration);
        Assert.Equal(700, found.Clips[0].Segments[1].StartMilliseconds);

        // Deleting the note removes its clip file and its record, which leaves only the older
        // note.
        notes.DeleteNote(note.Id);
        Assert.False(File.Exists(notes.GetClipPath(note, clip)));
        Assert.Null(notes.FindNote(note.Id));
        Assert.Single(notes.ListNotes());
    }

    [Fact]
    public void IdsOutsideTheStoreAreNeitherReadNorDeleted()
    {
        NoteRepository notes = new NoteRepository(Path.Combine(root, "store"));
        Directory.CreateDirectory(Path.Combine(root, "kept"));
        // The id ".." would point at the root above the store, and DeleteNote must leave the
        // sibling "kept" folder in place.
        notes.DeleteNote("..");
        Assert.True(Directory.Exists(Path.Combine(root, "kept")));
    }

    [Fact]
    public void TranscriptNamesSpeakersAndSummaryFollowsTheTranscribedClips()
    {
        Note note = new Note();
        note.Clips.Add(new NoteDraft { Id = "a", Transcribed = true, Segments = new List<NoteSegment> {
            new NoteSegment { Speaker = 1, Text = "Hi." }, new NoteSegment { Speaker = 1, Text = "Bye." }, new NoteSegment { Speaker = 2, Text = "Yes." } } });
        note.Clips.Add(new NoteDraft { Id = "b", Segments = new List<NoteSegment> { new NoteSegment { Text = "later" } } });
        note.SpeakerLabels["2"] = "Ann";
        Assert.True(note.HasSpeakers);
        Assert.Equal("Hi. Bye.\nAnn: Yes.", note.Transcript);
        Assert.Equal("Hi. Bye.\nYes.", note.Clips[0].FormatTranscript(null));

        // The summary counts as current while the transcribed clips match its ClipIds. Marking
        // clip b transcribed makes the summary stale.
        note.Summary = new NoteSummary { ClipIds = new List<string> { "a" } };
        Assert.True(note.SummaryIsCurrent);
        note.Clips[1].Transcribed = true;
        Assert.False(note.SummaryIsCurrent);
    }
}

/// <summary>
/// Tests in this collection never run alongside other tests, because they set process-wide
/// environment variables.
/// </summary>
[CollectionDefinition("DeveloperModeEnvironment", DisableParallelization = true)]
public class DeveloperModeEnvironment
{
}

[Collection("DeveloperModeEnvironment")]
public class SummaryServiceTests
{
    [Fact]
    public async Task SummaryComesFromTheServerAndARefusalShowsItsText()
    {
        // A free loopback port is found by binding port 0 and releasing it, then reused for the
        // HttpListener.
        System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        HttpListener server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        string request = null;
        // The server answers exactly two requests: first a 200 with a summary, then a 403 with an
        // error. For each it records the Authorization header and the request body.
        Task serving = Task.Run(() =>
        {
            foreach (int status in new[] { 200, 403 })
            {
                HttpListenerContext context = server.GetContext();
                request = context.Request.Headers["Authorization"] + " " + new StreamReader(context.Request.InputStream).ReadToEnd();
                byte[] body = Encoding.UTF8.GetBytes(status == 200 ? "{\"Summary\":\"Short.\",\"Actions\":[\"Call Ann\"]}" : "{\"error\":\"No summaries left\"}");
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        // Two environment variables named through StringTable are set: one to another StringTable
        // value, the other to the local url, which sends the service to this server.
        Environment.SetEnvironmentVariable(Strings.StringTable.GetString547(), Strings.StringTable.GetString530());
        Environment.SetEnvironmentVariable(Strings.StringTable.GetString4571(), url);
        try
        {
            NoteSummary summary = await SummaryService.GenerateAsync("We met.", "token1", CancellationToken.None);
            Assert.Equal("Short.", summary.Summary);
            Assert.Equal(new[] { "Call Ann" }, summary.Actions);
            // The token goes out as a Bearer header, and the transcript as a JSON body.
            Assert.Equal("Bearer token1 {\"transcript\":\"We met.\"}", request);
            // On the 403 answer, the error field of the JSON body becomes the exception message.
            InvalidOperationException refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => SummaryService.GenerateAsync("We met.", "token1", CancellationToken.None));
            Assert.Equal("No summaries left", refusal.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable(Strings.StringTable.GetString547(), null);
            Environment.SetEnvironmentVariable(Strings.StringTable.GetString4571(), null);
            server.Close();
        }
        // The serving task is awaited after the server closes, so an exception in the handler
        // still fails the test.
        await serving;
    }
}
