namespace Recall;

public partial class MainWindow
{
    /// <summary>A chain in the chain picker: the chain, the name shown, its accent, how many blocks it
    /// holds and when its newest block arrived.</summary>
    public sealed record PickRow(Chain Chain, string Name, string Accent, int Count, DateTime? Newest)
    {
        public PickRow(Chain chain, int count, DateTime newest)
            : this(chain, chain.Title, ChainAccentHex(chain.Id), count, newest == default ? null : newest) { }
    }

    /// <summary>A person blocks were e-mailed to: their mail chain, the address, how many blocks went
    /// and when the last one went.</summary>
    public sealed record SentPerson(long ChainId, string Address, int Count, DateTime LastUtc);
}
