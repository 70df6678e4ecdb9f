/*
 * Checks that a duration over a day folds the days into hours: 1 day 2 h 5 m 9 s gives 26h 5m 9s.
 */
using System;
using Dictation;
using Xunit;

public class ReportTests
{
    [Fact]
    public void DurationNamesEachUnit()
    {
        Assert.Equal("26h 5m 9s", ReportBuilder.FormatDuration(new TimeSpan(1, 2, 5, 9)));
    }
}
