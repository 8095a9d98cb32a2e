using System.Collections.Generic;

namespace Recall;

/// <summary>Per-video summary: word count, block count, points and key terms.</summary>
public sealed class SummaryResult
{
    /// <summary>
    /// Count of text blocks in the video; zero when nothing was summarised.
    /// </summary>
    public int BlockCount { get; init; }
    /// <summary>
    /// Never null by default; starts as an empty list.
    /// </summary>
    public List<string> Points { get; init; } = new();
    public int WordCount { get; init; }
    public List<string> KeyTerms { get; init; } = new();
}
