namespace Recall;

/// <summary>
/// Thread-safe singleton accessor for the store, used by all background services.
/// </summary>
public static class BgStore
{
    private static readonly object Gate = new();
    private static Store? _s;

    /// <summary>
    /// Store is created lazily under the lock, and the callback runs while holding it, so callers
    /// are serialized.
    /// </summary>
    public static T Use<T>(Func<Store, T> f) { lock (Gate) { _s ??= new Store(); return f(_s); } }
    public static void Use(Action<Store> f) { lock (Gate) { _s ??= new Store(); f(_s); } }
}
