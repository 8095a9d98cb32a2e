namespace Recall;

/// <summary>One image carried by a generated email: its title, subtitle, source path and URL.</summary>
public sealed record MailBlock(string Title, string Sub, string ImagePath, string Url);
