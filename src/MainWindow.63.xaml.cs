using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using NAudio.Wave;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>
    /// Being a record struct, two values are equal only when all seven fields match, the three
    /// brushes included.
    /// </summary>
    private readonly record struct Gathered(
        BlockVM Vm, int At, long Group,
        System.Windows.Media.Brush Core, System.Windows.Media.Brush Halo, System.Windows.Media.Brush Edge,
        bool Tucked);

    // The phone's mixing console, one per device. All of it is window state: which second is open,
    // whether its dismissal is remembered, whether the song on the phone still is.
    private sealed class MixState
    {
        /// <summary>
        /// Every instance starts with this same key until it is given its own.
        /// </summary>
        public string Key = "music:mix";   // the tab id
        public Block? List;
        public long Chain;                 // the tab this console was opened from, 0 while closed
        public long From;                  // the song playlist it mixes from, once one is chosen
        /// <summary>
        /// Starts empty rather than null, so it can be read before any suggestion is made.
        /// </summary>
        public string Suggested = "";
        public bool SuggestedDefault;           // that suggestion is this playlist's own
        public bool Dismissed;                  // closed and not to be reopened
        public bool Fresh;                      // its from is the one we meant, not a leftover
        public bool AwaitingSongs;              // the writer carries no song list, and should
        public bool Gone;                       // the phone has dropped this song
        public bool Mounted;                    // was on the phone, now it is not
        /// <summary>
        /// A set, so adding a tab that is already recorded changes nothing.
        /// </summary>
        public HashSet<long> FromSecond = [];
        public long PlaysChain;                 // the tab the cross-reference was measured from
    }

    private sealed class SongIndex
    {
        /// <summary>
        /// Defaults to DateTime.MinValue until it is set.
        /// </summary>
        public DateTime At;
        public List<PhoneSong> Songs = [];
        /// <summary>
        /// Keyed by id, so each id holds one target. Writing through the indexer replaces an
        /// earlier one, while Add throws on a repeated id.
        /// </summary>
        public Dictionary<long, string> TargetOf = []; // the list's own copies
        public List<PhoneArtist> Artists = [];   // one row per artist, folder art
        public List<PhoneAlbum> Albums = [];     // one row per album, its own art
    }

    // What a quick add leaves behind so one message can undo it: the list it touched, how many it
    // added, how many were already there, and the twin it involved.
    private sealed record PhoneAdded(Block List, int Added, int Already, Block Twin);

    /// <summary>
    /// Record equality compares Songs by reference, so two homes holding equal but separate lists
    /// are not equal.
    /// </summary>
    private sealed record ArtistHome(string Key, string Name, string Artist,
                                     List<Block> Songs, Block List, long Chain);

    // One song on the phone, with its folder and this machine's art flag already worked out.
    // Everything the poll used to compute per row per call (folder slug, art check, match
    // words) is now done once per library change and reused by every later poll until then.
    private sealed partial record PhoneSong(
        long Id, string Song, string Artist, string Album, string Target, string Ext,
        bool HasArt, string SongFold, string ArtistFold, string AKey,
        string[] SongWords, string[] ArtistWords, string[] AlbumWords, int Copies);

    // An artist as the phone's home page lists it: one tile per artist, never one per copy.
    private sealed partial record PhoneArtist(
        string Key, string Name, string[] Words, int Count, long ArtId);

    /// <summary>
    /// Words is an array, so record equality compares it by reference, not by its contents.
    /// </summary>
    private sealed partial record PhoneAlbum(
        string AKey, string Artist, string Name, string[] Words, int Count, long ArtId);
}
