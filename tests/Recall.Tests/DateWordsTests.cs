using Recall;
using Xunit;

namespace Recall.Tests;

// DateRangeWords lives in Alt2Library_v2.cs; FileListIntent.Parse itself reads MainWindow.GrammarWords
// (a WPF type, not loadable on Linux), so its date rule is tested through Window/DateLabel.
public class DateWordsTests
{
    static readonly DateTime Wed = new(2026, 12, 9, 15, 0, 0);   // a Wednesday

    [Fact]
    public void LastMonthIsTheWholePreviousMonthHalfOpen()
    {
        var w = DateRangeWords.Parse("what did I pay for groceries last month", Wed)!;
        Assert.Equal((new DateTime(2026, 11, 1), new DateTime(2026, 12, 1), "November 2026"), (w.From, w.To, w.Label));
    }

    [Theory]
    [InlineData("photos from last week", 2026, 11, 30, 2026, 12, 7)]
    [InlineData("files from the past 2 weeks", 2026, 11, 25, 2026, 12, 10)]
    [InlineData("receipts in march 2024", 2024, 3, 1, 2024, 4, 1)]
    [InlineData("taxes 2023", 2023, 1, 1, 2024, 1, 1)]
    public void DatePhrasesGiveTheirWindow(string q, int y1, int m1, int d1, int y2, int m2, int d2)
    {
        var w = DateRangeWords.Parse(q, Wed)!;
        Assert.Equal((new DateTime(y1, m1, d1), new DateTime(y2, m2, d2)), (w.From, w.To));
    }

    [Theory]
    [InlineData("may I see it")]          // "may" alone is not a month
    [InlineData("invoice 2023-05-01")]    // part of a date, not a year
    [InlineData("  ")]
    public void NoDatePhraseGivesNull(string q) => Assert.Null(DateRangeWords.Parse(q, Wed));

    [Fact]
    public void ListingWindowsAndTheirLabels()
    {
        var week = FileListIntent.Window("excel files this week", Wed)!;
        Assert.Equal((new DateTime(2026, 12, 7), new DateTime(2026, 12, 14)), (week.From, week.To));
        // A bare month still ahead this year means last year's.
        var jul = FileListIntent.Window("epi photos from jul", new DateTime(2026, 3, 2))!;
        Assert.Equal("July 2025", FileListIntent.DateLabel(jul));
        Assert.Equal("Jul 3–9, 2024", FileListIntent.DateLabel(new DateRangeWords.Window(new(2024, 7, 3), new(2024, 7, 10), "")));
        Assert.Equal("2025", FileListIntent.DateLabel(new DateRangeWords.Window(new(2025, 1, 1), new(2026, 1, 1), "")));
    }
}
