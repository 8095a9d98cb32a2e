/*
 * Declares nested helper types for MainWindow: two four-edge integer rectangle structs, an
 * interface for stops keyed by a string that act on a window, enums of states, verbs and parcel
 * outcomes, and three string constants.
 */
namespace Recall;

public partial class MainWindow
{
    struct AiRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    enum CapKind
    {
        /// <summary>
        /// Being zero, NotUp is the value of an unset CapKind.
        /// </summary>
        NotUp = 0,
        Hid = 1,
        Kept = 2,
    }

    struct HoleRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    interface INavStop
    {
        string Key { get; }
        void Go(MainWindow w);
    }

    enum LearnVerb
    {
        Look = 0,
        Click = 1,
        Type = 2,
        Say = 3,
        Wait = 4,
        Tick = 5,
        Untick = 6,
        Drag = 7,
    }

    internal enum ParcelOutcome
    {
        Received = 0,
        Declined = 1,
        Retry = 2,
        Unopenable = 3,
        Busy = 4,
        // A network failure is held and offered again; any other failure to open is final.
        Offline = Retry,
        /// <summary>
        /// Hard equals Unopenable, so a switch cannot list both.
        /// </summary>
        Hard = Unopenable,
    }

    static class PlKind
    {
        public const string Music = "music";
        public const string Movie = "movie";
        public const string Any = "any";
    }
}
