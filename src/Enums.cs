namespace Recall;

/// <summary>
/// Cancel comes first so that default(CaptureKind) means cancelled.
/// </summary>
public enum CaptureKind { Cancel, FullScreen, Box, Point, Element, Interval, Video, Idea, Suggest, Music, SongPick, ClipWatch, Mp3Watch, Email, SiteWatch, Pointer, Url, Voice, YouTube, Reminder, Program }
public enum DeleteScope { Cancel, Chain, Memory }
public enum ChainKind { Daily, Topic, Search, Mail }
public enum DropMode { Cancel, Copy, Move }
