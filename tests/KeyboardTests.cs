using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Controls;
using App.Licensing;
using Dictation;
using DraraNex;
using Strings;
using Whisper;
using Xunit;

public class KeyboardTests
{
    private static AppSettings Settings(ShortcutMode mode, KeySequence sequence)
    {
        string language = StringTable.IK();
        return new AppSettings(mode, sequence, 5000, language, TranscriptionMode.Local, language, false, true, false);
    }

    [Fact]
    public void ShortcutSurvivesTheSettingsFile()
    {
        KeySequence sequence = new KeySequence(new[] { new KeyStroke(RecordingOptions.Option1 | RecordingOptions.Option2, 0x44), new KeyStroke(RecordingOptions.None, 0xA3) });
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            Settings(ShortcutMode.Toggle, sequence).Save(path);
            AppSettings loaded = AppSettings.Load(path);
            Assert.Equal("3:68,0:163", loaded.ShortcutSequence.Serialize());
            Assert.Equal(5000, loaded.SilenceTimeoutMilliseconds);
            Assert.False(loaded.PremiumFinalCorrectionEnabled);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ToggleDescriptionFormatsTheKeys()
    {
        AppSettings settings = Settings(ShortcutMode.Toggle, new KeySequence(new KeyStroke(RecordingOptions.Option1, 0x44)));
        Assert.Equal(string.Format(Localizer.Translate(StringTable.GetString866(), StringTable.GetString867()), "Ctrl+D"), settings.DescribeShortcut());
    }

    [Theory]
    [InlineData("")]
    [InlineData("1:68,")]
    [InlineData("16:68")]
    [InlineData("0:0")]
    [InlineData("0:255")]
    public void MalformedSequencesAreRejected(string text)
    {
        KeySequence sequence;
        Assert.False(KeySequence.TryParse(text, out sequence));
        Assert.Null(sequence);
    }

    [Fact]
    public void RecorderNeedsAModifierOrASecondTap()
    {
        ShortcutRecorder recorder = new ShortcutRecorder();
        Assert.False(recorder.KeyDown(0xA2));
        Assert.True(recorder.KeyUp(0xA2));
        Assert.Null(recorder.GetShortcut());
        Assert.NotNull(recorder.GetInvalidReason());
        recorder.KeyDown(0xA2);
        recorder.KeyUp(0xA2);
        Assert.True(recorder.IsComplete);
        Assert.Equal("0:162,0:162", recorder.GetShortcut().Serialize());

        recorder.Reset();
        recorder.KeyDown(0xA2);
        Assert.True(recorder.KeyDown(0x44));
        Assert.False(recorder.IsComplete);
        Assert.Equal("1:68", recorder.GetShortcut().Serialize());
        Assert.False(recorder.KeyUp(0xA2));
    }

    [Fact]
    public void DoubleTapTogglesOnceWithinTheGap()
    {
        KeyboardShortcutHotkey hotkey = new KeyboardShortcutHotkey(AppSettings.CreateDefault());
        List<RecordingQuality> raised = new List<RecordingQuality>();
        hotkey.ActionRequested += raised.Add;
        hotkey.HandleKey(0xA2, true, 0);
        hotkey.HandleKey(0xA2, true, 30);
        hotkey.HandleKey(0xA2, false, 60);
        hotkey.HandleKey(0xA2, true, 1000);
        hotkey.HandleKey(0xA2, false, 1050);
        Assert.Empty(raised);
        hotkey.HandleKey(0xA2, true, 1200);
        Assert.Equal(new[] { RecordingQuality.Quality3 }, raised.ToArray());
    }

    [Fact]
    public void GenericModifierCodeMatchesEitherSide()
    {
        KeyStroke shift = new KeyStroke(RecordingOptions.None, 0x10);
        KeyboardShortcutHotkey hotkey = new KeyboardShortcutHotkey(Settings(ShortcutMode.Toggle, new KeySequence(new[] { shift, shift })));
        int raised = 0;
        hotkey.ActionRequested += quality => raised++;
        hotkey.HandleKey(0xA0, true, 0);
        hotkey.HandleKey(0xA0, false, 10);
        hotkey.HandleKey(0xA1, true, 20);
        Assert.Equal(1, raised);
    }

    [Fact]
    public void HoldStartsOnTheChordAndStopsOnRelease()
    {
        KeyboardShortcutHotkey hotkey = new KeyboardShortcutHotkey(Settings(ShortcutMode.Hold, new KeySequence(new KeyStroke(RecordingOptions.Option1, 0x44))));
        List<RecordingQuality> raised = new List<RecordingQuality>();
        hotkey.ActionRequested += raised.Add;
        hotkey.HandleKey(0x44, true, 0);
        hotkey.HandleKey(0x44, false, 10);
        hotkey.HandleKey(0xA2, true, 20);
        hotkey.HandleKey(0x44, true, 30);
        hotkey.HandleKey(0xA2, false, 40);
        Assert.Equal(new[] { RecordingQuality.Quality1, RecordingQuality.Quality2 }, raised.ToArray());
    }

    [Fact]
    public void TrailingCommandIsSplitOff()
    {
        string text;
        string command;
        Assert.True(CommandPhraseParser.Parse("Hello world, Stop dictation.", out text, out command));
        Assert.Equal("Hello world", text);
        Assert.Equal("stop dictation", command);
        Assert.False(CommandPhraseParser.Parse("Nonstop dictation", out text, out command));
        Assert.Equal("Nonstop dictation", text);
        Assert.Null(command);

        Assert.True(CommandPhraseParser.Matches("hello world", "Hello world. Stop dictation", out command));
        Assert.Equal("stop dictation", command);
        Assert.False(CommandPhraseParser.Matches("hello world", "hello there", out command));
    }

    [Fact]
    public void WordsAreSegmentedWithSpansAndKeys()
    {
        List<WordToken> tokens = WordBreaker.Segment("Don't stop, \u6771\u4eac!");
        Assert.Equal(new[] { "dont", "stop", "\u6771", "\u4eac" }, tokens.Select(t => t.Key));
        Assert.Equal(new[] { 0, 6, 12, 13 }, tokens.Select(t => t.Start));
        Assert.Equal(new[] { 5, 10, 13, 14 }, tokens.Select(t => t.End));
        Assert.True(WordBreaker.IsFuzzyMatch("colour", "color"));
        Assert.False(WordBreaker.IsFuzzyMatch("cat", "cut"));
        Assert.False(WordBreaker.IsFuzzyMatch("dictation", "direction"));
    }

    private sealed class EditBox : IAudioSource
    {
        public string Text;
        public int Caret;
        private int selectionStart;
        private int selectionEnd;
        public IntPtr Identity { get { return new IntPtr(7); } }
        public bool IsFocused { get { return true; } }
        public string NormalizeLineBreaks(string text) { return text; }
        public bool TryReadTextAndSelection(out SegmentInfo info) { info = new SegmentInfo { Content = Text, SelectionStart = Caret, SelectionEnd = Caret }; return true; }
        public bool SetSelection(int start, int end) { selectionStart = start; selectionEnd = end; return true; }
        public bool ReplaceSelection(string text) { Text = Text.Substring(0, selectionStart) + text + Text.Substring(selectionEnd); Caret = selectionStart + text.Length; return true; }
    }

    [Fact]
    public void CorrectionReplacesTheTextBeforeTheCaretOrWhereItLastEnded()
    {
        TextReplacer replacer = new TextReplacer();
        EditBox box = new EditBox { Text = "Dear Sir, helo wrld", Caret = 19 };
        string detail;
        Assert.True(replacer.TryReplace(box, "helo wrld", "hello world", out detail));
        Assert.Equal("Dear Sir, hello world", box.Text);
        box.Caret = 0;
        Assert.True(replacer.TryReplace(box, "hello world", "hello world.", out detail));
        Assert.Equal("Dear Sir, hello world.", box.Text);
        replacer.Reset();
        box.Caret = 0;
        Assert.False(replacer.TryReplace(box, "world.", "world!", out detail));
        Assert.Equal("Dear Sir, hello world.", box.Text);
    }

    [Fact]
    public void HeldEditComesOutOneBehind()
    {
        InputBuffer buffer = new InputBuffer();
        bool isSegment;
        string text;
        Assert.False(buffer.Hold(true, "first", out isSegment, out text));
        Assert.True(buffer.Hold(false, "second", out isSegment, out text));
        Assert.True(isSegment);
        Assert.Equal("first", text);
        Assert.True(buffer.TryTake(out isSegment, out text));
        Assert.Equal("second", text);
        Assert.False(buffer.TryTake(out isSegment, out text));
    }
}
