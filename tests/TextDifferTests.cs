/*
 * Checks TextDiffer's edit lists and DiffLimits' size budget.
 */
using Whisper;
using Xunit;

public class TextDifferTests
{
    [Fact]
    public void CorrectionIsOneEditCountedFromTheEnd()
    {
        Assert.True(TextDiffer.TryComputeDiff("hello world", "hello there world", out DiffResult diff));
        Assert.Equal(new[] { 5 }, diff.EqualLengths);
        Assert.Equal(new[] { 0 }, diff.DeletedLengths);
        Assert.Equal(new[] { "there " }, diff.InsertedTexts);

        // The numbers fit a walk from the end: skip 1 (t), delete a, insert i, then move 5 left
        // from there, delete c and insert b, for 2 deleted in all.
        Assert.True(TextDiffer.TryComputeDiff("a cat sat", "a bat sit", out diff));
        Assert.Equal(new[] { "i", "b" }, diff.InsertedTexts);
        Assert.Equal(new[] { 1, 5 }, diff.EqualLengths);
        Assert.Equal(2, diff.TotalDeletedLength);
    }

    [Fact]
    public void RightToLeftTextIsNotDiffed()
    {
        // Hebrew letters make the diff refuse and leave the out value null.
        Assert.False(TextDiffer.TryComputeDiff("abc", "\u05D0\u05D1", out DiffResult diff));
        Assert.Null(diff);
    }

    /// <summary>
    /// At the boundary, 100 deleted with 28 inserted is within budget but with 27 is not, and a
    /// negative deleted count is not.
    /// </summary>
    [Theory]
    [InlineData(100, 28, true)]
    [InlineData(100, 27, false)]
    [InlineData(0, 96, true)]
    [InlineData(-1, 200, false)]
    public void LargeEditsGoToPaste(int deleted, int inserted, bool paste)
    {
        Assert.Equal(paste, DiffLimits.IsWithinBudget(deleted, inserted));
    }
}
