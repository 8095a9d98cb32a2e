namespace Recall;

/// Every app Total Recall opens is wrapped in a numbered, floating badge.
/// Copy/paste those badges out of a chain.
public class Block
{
    /// <summary>
    /// Reserved Proc names all start with a double underscore, so IsMachinery picks them out; a new
    /// machinery name must keep that prefix or it leaks into Apps rosters.
    /// </summary>
    public const string PortalProc = "__portal__";
    public const string YouTubeHitProc = "__ythit__";
    public const string ChainHitProc = "__chainhit__";
    /// <summary>
    /// Target values with a colon name a list or view rather than a folder.
    /// </summary>
    public const string FileListTarget = "files:list";
    public const string ChainMoreTarget = "chains:more";
    public const string ProducerProc = "__producer__";
    public const string AssemblerProc = "__assembler__";
    public const string VoiceProc = "__voice__";
    public const string ModelProc = "__model__";
    public const string SkillProc = "__skill__";
    public const string McpProc = "__mcp__";
    public const string StyleProc = "__style__";
    public const string MusicProc = "__music__";
    public const string DestinationProc = "__destination__";
    public const string FaceProc = "__face__";
    public const string LiveProc = "__live__";
    /// <summary>A playlist block (shown as a normal block, so no double-underscore prefix).</summary>
    public const string PlaylistProc = "playlist";

    /// Processes that were never an app the user opened — Live crew,
    /// producer, voice path. They stay out of every Apps roster and header.
    public static bool IsMachinery(string proc) =>
        proc != null && proc.StartsWith("__");

    /// <summary>
    /// Stays zero until the row is written; new blocks built in memory all share it.
    /// </summary>
    public long Id { get; set; }

    /// Absolute path of the app executable (what the launcher starts).
    public string ExePath { get; set; }

    /// Group key: app folder, or parent folder if it's named "App*".
    public string Target { get; set; }
    /// <summary>
    /// Nullable in practice despite the non-nullable type: it has no initializer, unlike Title and
    /// Proc.
    /// </summary>
    public string Origin { get; set; }

    public string Title { get; set; } = "";
    public string AppName { get; set; } = "";
    public string Proc { get; set; } = "";

    /// Quiet machine backup of the most recent non-empty window title
    /// Flow captured for this app. Never shown in UI.
    public string WindowTitle { get; set; } = "";
    public string OcrText { get; set; } = "";

    /// PNG file name in thumbs\ (forward slashes), no directory.
    public string? ScreenshotPath { get; set; }

    /// <summary>
    /// Both stamps default to construction time; set AddedUtc explicitly when a captured block is
    /// built later than its capture.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    /// When the block was CAPTURED, not when the database wrote the row.
    public DateTime AddedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Derived on every read and never stored; both stamps must hold UTC or the local value shifts
    /// twice.
    /// </summary>
    public DateTime CreatedLocal => CreatedUtc.ToLocalTime();

    public DateTime AddedLocal => AddedUtc.ToLocalTime();

    /// Optional per-card label that overrides Title for fuzzy matching only.
    public string? SearchLabel { get; set; }

    /// Live window handle captured at creation. Never persisted (the row is
    /// a reincarnation across restart). Lets PreCapture foreground a block
    /// whose previous-instance PE was dropped during reseat.
    public nint Hwnd { get; set; } = 0;

    /// <summary>A block that carries a file on disk (its target is an existing local file).</summary>
    public bool IsEntry => !IsMachinery(Proc) && !string.IsNullOrEmpty(Target) && System.IO.File.Exists(Target);
}
