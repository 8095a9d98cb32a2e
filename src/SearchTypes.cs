namespace Recall;

/// <summary>A day span read from a search phrase ("yesterday", "last week"…): both ends are whole
/// local days, End included; Label is how the answer names it.</summary>
public sealed record DateRange(DateTime Start, DateTime End, string Label, bool SingleDay);

/// <summary>One web search result: title, address, a short snippet and which engine gave it.</summary>
public sealed record WebHit(string Title, string Url, string Snippet, string Source);
