namespace Recall;

/// A chain is a name. A block may belong to several chains.
public class Chain
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// New chains are Topic unless the loader says otherwise.
    /// </summary>
    public ChainKind Kind { get; set; } = ChainKind.Topic;
    /// <summary>
    /// Defaults to construction time, so a loaded chain must have this overwritten from storage.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    /// Member blocks (filled on load).
    public List<Block> Blocks { get; set; } = [];
}
