/*
 * Choice enums; each None alias shares value zero with Cancel.
 */
namespace Recall;

public enum CaptureKind { Cancel, FullScreen, Box, Point, Element, Interval, Video, Idea, Suggest, Music, SongPick, ClipWatch, Mp3Watch, Email, SiteWatch, Pointer, Url, Voice, YouTube, Reminder, Program, Screenshot, Window, None = Cancel }
public enum DeleteScope { Cancel, Chain, Memory, None = Cancel }
/// <summary>
/// Day is an alias for Daily, so both names compare equal.
/// </summary>
public enum ChainKind { Daily, Topic, Search, Mail, Style, DayParked, GmailThread, Music, Reminders, Saved, Session, TopTen, Day = Daily }
public enum DropMode { Cancel, Copy, Move, None = Cancel }
