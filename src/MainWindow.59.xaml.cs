/*
 * Holds the static lookup tables and shared resources that MainWindow's behaviour reads from. They
 * include regular expressions for video links, folder paths, money amounts, dates, mail headers
 * and media file names, word lists and categories for sorting photos, chains and search text,
 * extension lists, and brushes and colours. It also sets up two HTTP clients with short timeouts
 * and a handful of durations, mutable flags and reflection handles. There are no methods: every
 * member is static and built once, in textual order, when the class is first touched. A bad colour
 * string or regex pattern here therefore fails the whole type's initialisation, not one feature.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace Recall;

public partial class MainWindow : Window
{
    // ==================== YOUTUBE TO MP3 ====================

    static readonly HttpClient ThumbHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };

    // A bare 11-character YouTube video id.
    static readonly System.Text.RegularExpressions.Regex YtIdOnly = new(
        @"^[A-Za-z0-9_-]{11}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    // The video id read from a watch, youtu.be, shorts or embed link.
    static readonly System.Text.RegularExpressions.Regex YtId = new(
        @"(?:youtu\.be/|[?&]v=|/shorts/|/embed/)([A-Za-z0-9_-]{11})",
        System.Text.RegularExpressions.RegexOptions.Compiled);

// One environment for every player WebView2: a video may start playing without a click.
static readonly CoreWebView2EnvironmentOptions YtPlayerEnvOptions = new()
{
    AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required",
};

    // ---- Trail filters. Seven top-level kinds.
    static readonly (string Key, string Glyph, string Title, string Sub)[] TrailKindDefs =
    {
        ("chain", "⛓",  "Chains",   "chains you opened lately, with LOAD TO"),
        ("site",  "🌐", "Sites",    "web pages you looked at"),
        ("program","🖥", "Programs", "apps and screens you worked in"),
        ("email", "✉",  "Emails",   "emails you opened"),
        ("file",  "📄", "Files",    "documents and pictures you opened"),
        ("video", "🎬", "Videos",   "movies and clips you watched"),
        ("list",  "🎵", "Music",    "music chains you played"),
    };

    /// <summary>
    /// A single shared empty id set to pass where a set is required but nothing should match;
    /// readonly fixes only the reference, so anything added to it would be seen by every caller
    /// that uses it.
    /// </summary>
    static readonly HashSet<long> NoIds = new();

    /// <summary>
    /// Five pill brushes built in one declaration from RGB triples: a red for the hover state of a
    /// remove mark, a pale blue fill with a mid-blue edge for the on state, and two light greys for
    /// the off state's fill and edge.
    /// </summary>
    static readonly Brush NeverXHover = PillBrush(192, 57, 43), PillOnFill = PillBrush(220, 232, 250),
        PillOnEdge = PillBrush(91, 143, 214), PillOffFill = PillBrush(239, 243, 249), PillOffEdge = PillBrush(211, 220, 232);

    // ==================== SHARED TABLES ====================

    static readonly HashSet<string> AiWriteRoutes = new(StringComparer.Ordinal)
    {
        "/activate", "/agent/chain", "/agent/add", "/agent/remove",
    };

    static readonly Regex AiFolderRx = new(
        @"(?:[A-Za-z]:\\+|(?<![A-Za-z])[A-Za-z]:/+|\\\\+)(?:[^\\/:*?""<>|\r\n]+[\\/]+)+|(?<![\w.:/])/[A-Za-z]/(?:[^/\s""<>|]+/)+",
        RegexOptions.Compiled);

    /// <summary>
    /// Case-insensitive whole-word test for money questions; "how much" and "add up" must appear as
    /// those exact two-word phrases, and the optional s groups let "total"/"totals",
    /// "cost"/"costs", "receipt"/"receipts" and "expense"/"expenses" all hit.
    /// </summary>
    static readonly Regex MoneyWords = new(
        @"\b(total(s)?|spent|spend|paid|cost(s)?|how much|add up|sum|receipts?|expenses?)\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Assembly-wide switch that starts off; being a plain static field, flipping it affects every
    /// window at once.
    /// </summary>
    internal static bool CallSignEnabled = false;

    /// <summary>
    /// A gold colour parsed from hex once at type load; the cast is needed because
    /// ColorConverter.ConvertFromString returns object.
    /// </summary>
    static readonly Color LandGold = (Color)ColorConverter.ConvertFromString("#F2B544");

    /// <summary>
    /// Three accent colours, the same count as the three groups in CaptureGroups.
    /// </summary>
    static readonly string[] CaptureAccents = { "#2D6CDF", "#E1662B", "#7C3AED" };

    /// <summary>
    /// The capture menu's layout: three titled groups with 6, 5 and 3 rows. Each row carries a
    /// glyph, a label, a short hint, the CaptureKind to run and two flags. The third group's
    /// subtitle is an empty string. Of the two flags, only the idea row sets the second, and only
    /// the song-pick row sets the first.
    /// </summary>
    static readonly (string Title, string Sub, CaptureRow[] Rows)[] CaptureGroups =
    {
        ("📸  ONE SHOT", "click one — it's captured, done", new[]
        {
            new CaptureRow("🖥", "Full screen", "grab everything · opens the site", CaptureKind.FullScreen, false, false),
            new CaptureRow("⬚", "Partial screen", "drag any size · opens the site", CaptureKind.Box, false, false),
            new CaptureRow("📄", "File", "click a file in Explorer", CaptureKind.Point, false, false),
            new CaptureRow("🌐", "Website grab", "grab part of a page", CaptureKind.Element, false, false),
            new CaptureRow("✉", "Email", "an email or an address", CaptureKind.Email, false, false),
            new CaptureRow("▶", "YouTube video", "click any video · pick its chain", CaptureKind.YouTube, false, false),
        }),
        ("🔴  KEEPS RUNNING", "■ STOP on the pull tab or the capture list ends it", new[]
        {
            new CaptureRow("⏱", "Timed screenshots", "every few seconds until you stop", CaptureKind.Interval, false, false),
            new CaptureRow("🎥", "Record the screen", "video + audio until you stop", CaptureKind.Video, false, false),
            new CaptureRow("▶", "YouTube clip", "browse to it · I'll ask start & end", CaptureKind.ClipWatch, false, false),
            new CaptureRow("▶", "YouTube → Music", "browse to a video · it plays here, joins 🎵 Music", CaptureKind.Mp3Watch, false, false),
            new CaptureRow("🎯", "ZalveMex Capture", "right-click anywhere for the menu", CaptureKind.Pointer, false, false),
        }),
        ("🎙  SAY IT  ·  ⌨  TYPE IT", "", new[]
        {
            new CaptureRow("🎙", "Voice note", "speak it → transcribed & searchable", CaptureKind.Voice, false, false),
            new CaptureRow("💡", "Idea / note / reminder", "type it in the capture card", CaptureKind.Idea, false, true),
            new CaptureRow("🎵", "Songs from YouTube", "click songs, each joins 🎵 Music", CaptureKind.SongPick, true, false),
        }),
    };

    /// <summary>
    /// Ten chain categories, each a glyph, a display name and its trigger words. Plural forms are
    /// listed beside singulars ("song", "songs"), so any lookup against these words needs both
    /// spellings present rather than stemming. The Music row also takes the PlaylistProc constant
    /// as one of its words.
    /// </summary>
    static readonly (string Glyph, string Name, string[] Words)[] ChainCategories =
    {
        ("🎵", "Music", new[] { "music", "song", "songs", "album", "albums", PlaylistProc, "playlists", "band", "bands", "mp3", "spotify", "lyrics" }),
        ("🎬", "Movies", new[] { "movie", "movies", "film", "films", "cinema", "video", "videos", "reel", "reels", "show", "shows", "series", "episode", "episodes", "trailer", "trailers" }),
        ("🚗", "Vehicles", new[] { "car", "cars", "vehicle", "vehicles", "truck", "trucks", "civic", "auto", "motor", "bike", "bikes", "jeep", "honda", "toyota", "ford", "engine" }),
        ("💰", "Finance", new[] { "tax", "taxes", "finance", "finances", "financial", "invoice", "invoices", "budget", "budgets", "money", "bank", "banking", "accounting", "expense", "expenses", "receipt", "receipts", "business", "income" }),
        ("📷", "Photos", new[] { "photo", "photos", "picture", "pictures", "image", "images", "gallery", "pics", "camera" }),
        ("🏠", "Home", new[] { "house", "home", "property", "reno", "renovation", "mortgage", "land" }),
        ("✈", "Travel", new[] { "travel", "trip", "trips", "vacation", "flight", "flights", "hotel", "holiday", "holidays" }),
        ("🍽", "Food", new[] { "recipe", "recipes", "food", "meal", "meals", "cooking", "dinner", "restaurant", "restaurants" }),
        ("💼", "Work", new[] { "work", "project", "projects", "job", "jobs", "client", "clients", "meeting", "meetings", "task", "tasks" }),
        ("❤", "Health", new[] { "health", "medical", "doctor", "fitness", "gym", "workout", "workouts", "diet" }),
    };

    /// <summary>
    /// Characters used to cut text into tokens: whitespace is only the plain space, and path
    /// separators, dot, comma, brackets, quotes and a few symbols all end a token, so
    /// "my_song-2.mp3" breaks into "my", "song", "2" and "mp3".
    /// </summary>
    static char[] _tokenSplit = " -_/\\.,()[]{}+&:;\"'".ToCharArray();

    /// <summary>
    /// Six pale background tints kept as hex strings, to be converted where they are used.
    /// </summary>
    static readonly string[] ColumnTints = { "#F1EEE6", "#E8EFF5", "#F4ECE7", "#E9F1E9", "#F0EAF4", "#F5EEE4" };

    /// <summary>
    /// Nine outside chat services, each with a key, a display name, a provider, a start URL, two
    /// hex colours, a glyph and a flag. Only the first entry sets the flag, and its start URL comes
    /// from the ClaudeNewChat constant rather than a literal.
    /// </summary>
    static readonly OutsideAi[] OutsideAis =
    {
        new OutsideAi("claude", "Claude", "Anthropic", ClaudeNewChat, "#E08A66", "#B4532F", "✳", true),
        new OutsideAi("chatgpt", "ChatGPT", "OpenAI", "https://chatgpt.com/", "#19C37D", "#0B7A5F", "⬡", false),
        new OutsideAi("gemini", "Gemini", "Google", "https://gemini.google.com/app", "#4285F4", "#A26BD6", "✦", false),
        new OutsideAi("copilot", "Copilot", "Microsoft", "https://copilot.microsoft.com/", "#1A8CE8", "#C2389A", "◆", false),
        new OutsideAi("grok", "Grok", "xAI", "https://grok.com/", "#3A3A3A", "#0B0B0B", "X", false),
        new OutsideAi("perplexity", "Perplexity", "Perplexity AI", "https://www.perplexity.ai/", "#2BA3B0", "#13525A", "✲", false),
        new OutsideAi("mistral", "Le Chat", "Mistral AI", "https://chat.mistral.ai/chat", "#FF8205", "#E0400A", "M", false),
        new OutsideAi("deepseek", "DeepSeek", "DeepSeek", "https://chat.deepseek.com/", "#5B7BFF", "#2E47C9", "◈", false),
        new OutsideAi("meta", "Meta AI", "Meta", "https://www.meta.ai/", "#1877F2", "#9B3FD1", "∞", false),
    };

    /// <summary>
    /// Solid red built directly from RGB bytes, with full opacity since Color.FromRgb sets alpha to
    /// 255.
    /// </summary>
    static readonly Color AlertRed = Color.FromRgb(229, 27, 35);

    /// <summary>
    /// Five bundled help videos, each given as file name, title, subtitle and a length number. The
    /// second and fifth entries take their length from the LaneArrowGap and FilmSecs constants, and
    /// the fifth takes its file name from FilmFile.
    /// </summary>
    static readonly HelpClip[] ShippedHelpClips =
    {
        new HelpClip("zalvemex-in-60-seconds.mp4", "ZalveMex in 60 seconds", "the whole idea, start to finish", 60),
        new HelpClip("search-a-word.mp4", "Search: type a word, see your photos", "one word finds every picture of it", LaneArrowGap),
        new HelpClip("find-that-photo.mp4", "Find that trophy fish photo", "search, rest on a tile to zoom, click to open", 29),
        new HelpClip("the-librarian.mp4", "The Librarian reads your photos", "it sorts your pictures while you're away", 19.8),
        new HelpClip(FilmFile, "Choose what ZalveMex remembers", "tick folders once — then any file is one word away", FilmSecs),
    };

    /// <summary>
    /// Extensions treated as playable help video; all lower case with the leading dot.
    /// </summary>
    static readonly string[] HelpVideoExts = { ".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mkv", ".webm" };

    /// <summary>
    /// Finds tour markers such as "[tour:search]", capturing the key after the colon. \w+ stops the
    /// key at the first non-word character, and no IgnoreCase option is set, so "[Tour:x]" is not
    /// found.
    /// </summary>
    static readonly Regex TourKeyRx = new(@"\[tour:(\w+)\]");

    // Sample documents for the demo film.
    static readonly Dictionary<string, string> FilmPdfText = new()
    {
        ["recipe"] = "Grandma's Lasagna\nServes 8 · about 1 hour 30 minutes, the way she made it every Sunday.\n\nINGREDIENTS\n- 12 lasagna noodles\n- 1 lb ground beef and 1 lb Italian sausage\n- 2 cups ricotta, 1 egg, a handful of parsley\n- 3 cups shredded mozzarella\n- 1 jar marinara and a can of crushed tomatoes\n\nMETHOD\n1. Brown the meat; stir in the sauce and simmer 20 minutes.\n2. Mix the ricotta, egg and parsley.\n3. Layer noodles, ricotta, sauce and mozzarella — three times.\n4. Bake at 375°F for 45 minutes, covered for the first 25.",
        ["receipt"] = "Grocery Receipt\nFreshCo · October 12 · 4:52 PM\n\nLasagna noodles: $3.49\nRicotta, 475 g: $5.99\nMozzarella, 680 g: $7.49\nMarinara sauce: $4.29\nItalian sausage: $8.99\nTotal: $30.25",
        ["manual"] = "Dishwasher Manual\nModel DW-300 · quick start guide\n\nLOADING\n- Plates face the centre, glasses on the top rack\n- Keep the spray arms free to turn\n\nCLEANING THE FILTER\n1. Twist the filter out from the floor of the tub.\n2. Rinse it under warm water once a month.",
        ["tax"] = "2025 Tax Slip\nStatement of employment income\n\nEmployer: Maple Construction Ltd.\nEmployment income: $64,200.00\nIncome tax deducted: $11,830.00\nPension contributions: $3,640.00",
    };

    /// <summary>
    /// Matches a whole path segment that looks machine-made: a backslash followed by twelve or more
    /// hex characters, or by six or more digits. The lookahead requires the segment to end at the
    /// next backslash or at the end of the string. Thus "\a1b2c3d4e5f6\" matches, while
    /// "\photos2024\" does not because the letters break both runs.
    /// </summary>
    static readonly Regex JunkHashRx = new(@"\\[0-9A-Fa-f]{12,}(?=\\|$)|\\\d{6,}(?=\\|$)", RegexOptions.Compiled);

    /// <summary>
    /// Violet brush made through MakeFrozen, so it is read-only once created.
    /// </summary>
    static readonly Brush KiloBrush = MakeFrozen(Color.FromRgb(124, 58, 237));

    /// <summary>
    /// Gold highlight brush built from hex by Ui.Brush.
    /// </summary>
    static readonly Brush PickGold = Ui.Brush("#F7C548");

    /// <summary>
    /// Flags labels for actions that delete, send or sign out, case-insensitively. Word boundaries
    /// keep "clear" from hitting "cleared", but the ✕ and 🗑 symbols sit outside the \b group and
    /// match anywhere. Note that plain "email" counts, so a label like "Email" is treated as risky.
    /// </summary>
    static readonly Regex RiskyLabel = new(
        @"\b(delete|remove|trash|send|email|e-mail|erase|forget|purge|uninstall|sign out|log out|clear|empty)\b|✕|🗑",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Spoken ordinals for six tiles; index 0 is "first", so a tile at position n uses TileWords[n
    /// - 1] and a seventh tile has no word.
    /// </summary>
    static readonly string[] TileWords = { "first", "second", "third", "fourth", "fifth", "sixth" };

    /// <summary>
    /// Maps instruction words to a LearnVerb. Longer phrases sit ahead of shorter ones they
    /// contain: "untick" comes before "tick", "search for" before "search", and "click on" before
    /// "click". A scan in array order therefore meets the longer phrase first. Several different
    /// words share one verb: "search" counts as Type, "open" and "load" count as Click, and "find"
    /// counts as Look.
    /// </summary>
    static readonly (string[] Words, LearnVerb Verb)[] LearnVerbs =
    {
        (new[] { "say", "tell", "note", "explain" }, LearnVerb.Say),
        (new[] { "wait", "pause" }, LearnVerb.Wait),
        (new[] { "untick", "uncheck", "un-tick" }, LearnVerb.Untick),
        (new[] { "tick", "check" }, LearnVerb.Tick),
        (new[] { "drag", "move" }, LearnVerb.Drag),
        (new[] { "type", "enter", "write" }, LearnVerb.Type),
        (new[] { "search for", "search" }, LearnVerb.Type),
        (new[] { "click on", "click", "press", "tap", "hit", "open", "choose", "pick", "select", "go to", "load" }, LearnVerb.Click),
        (new[] { "point at", "point to", "point", "show me", "show", "look at", "look", "see", "hover over", "hover on", "hover", "highlight", "find" }, LearnVerb.Look),
    };

    /// <summary>
    /// Six gradient pairs, each a start and end hex colour, to be picked by index.
    /// </summary>
    static readonly (string From, string To)[] LearnPalette =
    {
        ("#E6497A", "#8B3FD8"), ("#F59E0B", "#DC2626"), ("#10B981", "#0369A1"),
        ("#6366F1", "#0EA5E9"), ("#F472B6", "#F97316"), ("#14B8A6", "#7C3AED"),
    };

    /// <summary>
    /// Eight hex colours for the Librarian's palette.
    /// </summary>
    static readonly string[] LibPalette = { "#2D6CDF", "#7C3AED", "#E1662B", "#0F9D7A", "#C2410C", "#5B3FE0", "#D9A441", "#0E7490" };

    /// <summary>
    /// Twenty seconds during which a Librarian delete can still be undone.
    /// </summary>
    static readonly TimeSpan LibDeleteUndoFor = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The fifteen shelves counted as photo shelves. The document shelves used in LibVocab
    /// (ShReceipts, ShPapers, ShNotes) are absent, so receipts and papers never count as photos by
    /// this set.
    /// </summary>
    static readonly HashSet<string> LibPhotoShelves = new()
    {
        ShDogs, ShCats, ShAnimals, ShPeople, ShKids, ShParty, ShFood, ShCars, ShTravel, ShScenery, ShGarden, ShHome, ShBooks, ShArt, ShSports,
    };

    // The Librarian's picture vocabulary: prompt, label, place phrase, shelf, and kind
    // (S subject, P place, D document, X screen or graphic).
    static readonly LibLabel[] LibVocab =
    {
        new LibLabel("a dog", "a dog", "", ShDogs, 'S'),
        new LibLabel("a puppy", "a puppy", "", ShDogs, 'S'),
        new LibLabel("a dog lying on a couch", "a dog on the couch", "", ShDogs, 'S'),
        new LibLabel("a cat", "a cat", "", ShCats, 'S'),
        new LibLabel("a kitten", "a kitten", "", ShCats, 'S'),
        new LibLabel("a bird", "a bird", "", ShAnimals, 'S'),
        new LibLabel("a horse", "a horse", "", ShAnimals, 'S'),
        new LibLabel("people riding horses", "people riding horses", "", ShAnimals, 'S'),
        new LibLabel("cows in a field", "cows", "", ShAnimals, 'S'),
        new LibLabel("chickens", "chickens", "", ShAnimals, 'S'),
        new LibLabel("fish in an aquarium", "fish in a tank", "", ShAnimals, 'S'),
        new LibLabel("a fish someone caught", "a fish someone caught", "", ShAnimals, 'S'),
        new LibLabel("a deer", "a deer", "", ShAnimals, 'S'),
        new LibLabel("a baby", "a baby", "", ShKids, 'S'),
        new LibLabel("a toddler", "a toddler", "", ShKids, 'S'),
        new LibLabel("children playing", "kids playing", "", ShKids, 'S'),
        new LibLabel("a family portrait", "a family photo", "", ShPeople, 'S'),
        new LibLabel("a group of friends", "a group of friends", "", ShPeople, 'S'),
        new LibLabel("a selfie", "a selfie", "", ShPeople, 'S'),
        new LibLabel("a portrait of a woman", "a woman", "", ShPeople, 'S'),
        new LibLabel("a portrait of a man", "a man", "", ShPeople, 'S'),
        new LibLabel("an elderly couple", "an older couple", "", ShPeople, 'S'),
        new LibLabel("a crowd of people", "a crowd", "", ShPeople, 'S'),
        new LibLabel("a wedding", "a wedding", "", ShParty, 'S'),
        new LibLabel("a birthday cake with candles", "a birthday cake", "", ShParty, 'S'),
        new LibLabel("a birthday party", "a birthday party", "", ShParty, 'S'),
        new LibLabel("a party with balloons", "a party", "", ShParty, 'S'),
        new LibLabel("a decorated christmas tree", "a Christmas tree", "", ShParty, 'S'),
        new LibLabel("christmas presents", "Christmas presents", "", ShParty, 'S'),
        new LibLabel("halloween pumpkins", "Halloween pumpkins", "", ShParty, 'S'),
        new LibLabel("fireworks", "fireworks", "", ShParty, 'S'),
        new LibLabel("a graduation", "a graduation", "", ShParty, 'S'),
        new LibLabel("a concert on stage", "a concert", "", ShParty, 'S'),
        new LibLabel("a plate of food", "a plate of food", "", ShFood, 'S'),
        new LibLabel("a pizza", "a pizza", "", ShFood, 'S'),
        new LibLabel("a burger and fries", "a burger", "", ShFood, 'S'),
        new LibLabel("sushi", "sushi", "", ShFood, 'S'),
        new LibLabel("a dessert", "a dessert", "", ShFood, 'S'),
        new LibLabel("a cake", "a cake", "", ShFood, 'S'),
        new LibLabel("a cup of coffee", "a cup of coffee", "", ShFood, 'S'),
        new LibLabel("glasses of wine", "drinks", "", ShFood, 'S'),
        new LibLabel("a barbecue grill with food", "a barbecue", "", ShFood, 'S'),
        new LibLabel("fresh vegetables", "vegetables", "", ShFood, 'S'),
        new LibLabel("home baking", "home baking", "", ShFood, 'S'),
        new LibLabel("a car", "a car", "", ShCars, 'S'),
        new LibLabel("a car dashboard", "a car dashboard", "", ShCars, 'S'),
        new LibLabel("a pickup truck", "a truck", "", ShCars, 'S'),
        new LibLabel("a motorcycle", "a motorcycle", "", ShCars, 'S'),
        new LibLabel("a car engine", "a car engine", "", ShCars, 'S'),
        new LibLabel("a tractor", "a tractor", "", ShCars, 'S'),
        new LibLabel("a boat", "a boat", "", ShTravel, 'S'),
        new LibLabel("an airplane", "an airplane", "", ShTravel, 'S'),
        new LibLabel("an airport", "an airport", "at an airport", ShTravel, 'P'),
        new LibLabel("a hotel room", "a hotel room", "in a hotel room", ShTravel, 'P'),
        new LibLabel("a famous landmark", "a landmark", "", ShTravel, 'S'),
        new LibLabel("a cruise ship", "a cruise ship", "", ShTravel, 'S'),
        new LibLabel("a camping tent", "a tent", "", ShTravel, 'S'),
        new LibLabel("a road trip", "a road trip", "on the road", ShTravel, 'P'),
        new LibLabel("flowers", "flowers", "", ShGarden, 'S'),
        new LibLabel("a garden", "a garden", "in a garden", ShGarden, 'P'),
        new LibLabel("a houseplant", "a houseplant", "", ShGarden, 'S'),
        new LibLabel("a vegetable garden", "a vegetable garden", "in the vegetable garden", ShGarden, 'P'),
        new LibLabel("a backyard", "a backyard", "in the backyard", ShHome, 'P'),
        new LibLabel("a house", "a house", "", ShHome, 'S'),
        new LibLabel("a kitchen", "a kitchen", "in a kitchen", ShHome, 'P'),
        new LibLabel("a living room", "a living room", "in a living room", ShHome, 'P'),
        new LibLabel("a bedroom", "a bedroom", "in a bedroom", ShHome, 'P'),
        new LibLabel("a bathroom", "a bathroom", "in a bathroom", ShHome, 'P'),
        new LibLabel("home renovation work", "renovation work", "", ShHome, 'S'),
        new LibLabel("furniture", "furniture", "", ShHome, 'S'),
        new LibLabel("tools on a workbench", "tools", "", ShHome, 'S'),
        new LibLabel("a woodworking project", "a woodworking project", "", ShHome, 'S'),
        new LibLabel("a fireplace", "a fireplace", "", ShHome, 'S'),
        new LibLabel("a snow covered driveway", "a snowy driveway", "", ShHome, 'S'),
        new LibLabel("a receipt", "a receipt", "", ShReceipts, 'D'),
        new LibLabel("an invoice", "an invoice", "", ShReceipts, 'D'),
        new LibLabel("a restaurant bill", "a restaurant bill", "", ShReceipts, 'D'),
        new LibLabel("a printed document", "a printed document", "", ShPapers, 'D'),
        new LibLabel("a letter", "a letter", "", ShPapers, 'D'),
        new LibLabel("a form being filled out", "a form", "", ShPapers, 'D'),
        new LibLabel("an id card", "an ID card", "", ShPapers, 'D'),
        new LibLabel("a business card", "a business card", "", ShPapers, 'D'),
        new LibLabel("a whiteboard", "a whiteboard", "", ShNotes, 'D'),
        new LibLabel("a handwritten note", "a handwritten note", "", ShNotes, 'D'),
        new LibLabel("sticky notes", "sticky notes", "", ShNotes, 'D'),
        new LibLabel("a notebook page", "a notebook page", "", ShNotes, 'D'),
        new LibLabel("a book", "a book", "", ShBooks, 'S'),
        new LibLabel("a bookshelf", "a bookshelf", "", ShBooks, 'S'),
        new LibLabel("a painting", "a painting", "", ShArt, 'S'),
        new LibLabel("a child's drawing", "a child's drawing", "", ShArt, 'S'),
        new LibLabel("a pencil sketch", "a sketch", "", ShArt, 'S'),
        new LibLabel("a craft project", "a craft project", "", ShArt, 'S'),
        new LibLabel("a quilt", "a quilt", "", ShArt, 'S'),
        new LibLabel("people playing sports", "people playing a game", "", ShSports, 'S'),
        new LibLabel("a hockey game", "hockey", "", ShSports, 'S'),
        new LibLabel("a soccer game", "soccer", "", ShSports, 'S'),
        new LibLabel("a golf course", "golf", "on the golf course", ShSports, 'P'),
        new LibLabel("a bicycle", "a bicycle", "", ShSports, 'S'),
        new LibLabel("a gym workout", "a workout", "", ShSports, 'S'),
        new LibLabel("skiing", "skiing", "", ShSports, 'S'),
        new LibLabel("a stadium", "a stadium", "at a stadium", ShSports, 'P'),
        new LibLabel("a beach", "a beach", "on a beach", ShScenery, 'P'),
        new LibLabel("the ocean", "the ocean", "by the ocean", ShScenery, 'P'),
        new LibLabel("mountains", "mountains", "in the mountains", ShScenery, 'P'),
        new LibLabel("a lake", "a lake", "by a lake", ShScenery, 'P'),
        new LibLabel("a sunset", "a sunset", "at sunset", ShScenery, 'P'),
        new LibLabel("a forest", "a forest", "in a forest", ShScenery, 'P'),
        new LibLabel("a snowy landscape", "snow", "in the snow", ShScenery, 'P'),
        new LibLabel("a city skyline", "a city skyline", "in the city", ShScenery, 'P'),
        new LibLabel("a waterfall", "a waterfall", "by a waterfall", ShScenery, 'P'),
        new LibLabel("a park", "a park", "in a park", ShScenery, 'P'),
        new LibLabel("a river", "a river", "by a river", ShScenery, 'P'),
        new LibLabel("the night sky", "the night sky", "at night", ShScenery, 'P'),
        new LibLabel("farm fields", "farm fields", "in the countryside", ShScenery, 'P'),
        new LibLabel("a cloudy sky", "the sky", "under a big sky", ShScenery, 'P'),
        new LibLabel("a street", "a street", "on a street", "", 'P'),
        new LibLabel("a restaurant", "a restaurant", "at a restaurant", "", 'P'),
        new LibLabel("an office", "an office", "in an office", "", 'P'),
        new LibLabel("a store", "a store", "in a store", "", 'P'),
        new LibLabel("a church", "a church", "at a church", "", 'P'),
        new LibLabel("a classroom", "a classroom", "in a classroom", "", 'P'),
        new LibLabel("a hospital room", "a hospital room", "in a hospital", "", 'P'),
        new LibLabel("a barn", "a barn", "by the barn", "", 'P'),
        new LibLabel("a swimming pool", "a swimming pool", "by the pool", "", 'P'),
        new LibLabel("the planet earth seen from space", "the Earth from space", "", "", 'S'),
        new LibLabel("a planet in space", "a planet", "", "", 'S'),
        new LibLabel("the moon", "the moon", "", ShScenery, 'S'),
        new LibLabel("stars and galaxies in outer space", "stars in space", "", "", 'S'),
        new LibLabel("a globe of the world", "a globe", "", "", 'S'),
        new LibLabel("a rocket launch", "a rocket launch", "", "", 'S'),
        new LibLabel("an astronaut", "an astronaut", "", "", 'S'),
        new LibLabel("a satellite photo of the land", "a satellite view", "", "", 'S'),
        new LibLabel("an aerial view from a drone", "an aerial view", "from above", ShScenery, 'P'),
        new LibLabel("a rainbow", "a rainbow", "", ShScenery, 'S'),
        new LibLabel("a storm with lightning", "a storm", "in a storm", ShScenery, 'P'),
        new LibLabel("a tree", "a tree", "", ShScenery, 'S'),
        new LibLabel("a desert", "a desert", "in the desert", ShScenery, 'P'),
        new LibLabel("an island", "an island", "on an island", ShScenery, 'P'),
        new LibLabel("a bear", "a bear", "", ShAnimals, 'S'),
        new LibLabel("a butterfly", "a butterfly", "", ShAnimals, 'S'),
        new LibLabel("an insect", "an insect", "", ShAnimals, 'S'),
        new LibLabel("a snake", "a snake", "", ShAnimals, 'S'),
        new LibLabel("a wild animal at the zoo", "an animal at the zoo", "at the zoo", ShAnimals, 'S'),
        new LibLabel("a train", "a train", "", ShTravel, 'S'),
        new LibLabel("a bus", "a bus", "", "", 'S'),
        new LibLabel("a bridge", "a bridge", "", ShTravel, 'S'),
        new LibLabel("a castle", "a castle", "", ShTravel, 'S'),
        new LibLabel("a statue", "a statue", "", ShTravel, 'S'),
        new LibLabel("a flag", "a flag", "", "", 'S'),
        new LibLabel("money and coins", "money", "", "", 'S'),
        new LibLabel("a watch", "a watch", "", "", 'S'),
        new LibLabel("a guitar", "a guitar", "", "", 'S'),
        new LibLabel("a camera", "a camera", "", "", 'S'),
        new LibLabel("a skull", "a skull", "", "", 'S'),
        new LibLabel("a building", "a building", "", "", 'S'),
        new LibLabel("a sign", "a sign", "", "", 'S'),
        new LibLabel("a toy", "a toy", "", "", 'S'),
        new LibLabel("a stuffed animal", "a stuffed animal", "", "", 'S'),
        new LibLabel("clothing", "clothes", "", "", 'S'),
        new LibLabel("shoes", "shoes", "", "", 'S'),
        new LibLabel("jewelry", "jewelry", "", "", 'S'),
        new LibLabel("a phone", "a phone", "", "", 'S'),
        new LibLabel("a computer", "a computer", "", "", 'S'),
        new LibLabel("a television", "a TV", "", "", 'S'),
        new LibLabel("a musical instrument", "a musical instrument", "", "", 'S'),
        new LibLabel("a product for sale", "a product", "", "", 'S'),
        new LibLabel("a web page", "a web page", "", "", 'X'),
        new LibLabel("a screenshot of a phone app", "a phone screenshot", "", "", 'X'),
        new LibLabel("a computer screen", "a screen", "", "", 'X'),
        new LibLabel("a software window", "an app window", "", "", 'X'),
        new LibLabel("an icon", "an icon", "", "", 'X'),
        new LibLabel("a logo", "a logo", "", "", 'X'),
        new LibLabel("an album cover", "an album cover", "", "", 'X'),
        new LibLabel("a movie poster", "a movie poster", "", "", 'X'),
        new LibLabel("a meme", "a meme", "", "", 'X'),
        new LibLabel("clip art", "clip art", "", "", 'X'),
        new LibLabel("a cartoon", "a cartoon", "", "", 'X'),
        new LibLabel("a digital illustration", "an illustration", "", "", 'X'),
        new LibLabel("a watercolor illustration", "a watercolor illustration", "", "", 'X'),
        new LibLabel("a t-shirt design", "a t-shirt design", "", "", 'X'),
        new LibLabel("a sticker design", "a sticker design", "", "", 'X'),
        new LibLabel("a greeting card design", "a card design", "", "", 'X'),
        new LibLabel("text on a plain background", "a page of text", "", "", 'X'),
        new LibLabel("an inspirational quote", "a quote graphic", "", "", 'X'),
        new LibLabel("a chart", "a chart", "", "", 'X'),
        new LibLabel("a map", "a map", "", "", 'X'),
        new LibLabel("a diagram", "a diagram", "", "", 'X'),
        new LibLabel("a floor plan", "a floor plan", "", "", 'X'),
        new LibLabel("a spreadsheet", "a spreadsheet", "", "", 'X'),
        new LibLabel("a QR code", "a QR code", "", "", 'X'),
        new LibLabel("a video game", "a video game", "", "", 'X'),
        new LibLabel("a seamless pattern", "a pattern", "", "", 'X'),
    };

    /// <summary>
    /// Dollar amounts with cents. An optional space is allowed after the sign, and whole dollars
    /// are either comma-grouped threes or a plain digit run. "$1,234.56" gives group 1 "1,234" and
    /// group 2 "56", "$ 12.99" gives "12" and "99", and "$12" with no cents does not match. The \b
    /// after the cents rejects a third decimal digit.
    /// </summary>
    static readonly Regex LibMoney = new(@"\$\s?(\d{1,3}(?:,\d{3})+|\d+)\.(\d{2})\b", RegexOptions.Compiled);

    /// <summary>
    /// Whole-word, case-insensitive terms that mark text as an account statement rather than a
    /// receipt.
    /// </summary>
    static readonly Regex LibStatementWords = new(
        @"\b(statement|balance|minimum payment|payment due|amount due|credit limit|account number|available credit|interest|apr|due date)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Whole-word receipt terms, including the short tax codes; "change" and "cash" are included,
    /// so ordinary prose with those words also hits.
    /// </summary>
    static readonly Regex LibReceiptWords = new(
        @"\b(subtotal|sub-total|tax|hst|gst|pst|change|cash|receipt|qty|thank you)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Three date shapes. The first is a month name or abbreviation, with an optional dot, then a
    /// one- or two-digit day and optionally a comma and four-digit year. The second is d/d with a
    /// two- to four-digit year, and the third is the four-two-two dash form. IgnoreCase lets the
    /// month be written in any case.
    /// </summary>
    static readonly Regex LibDate = new(
        @"\b(?:(?:jan|feb|mar|apr|may|jun|jul|aug|sep|sept|oct|nov|dec)[a-z]*\.?\s+\d{1,2}(?:,?\s+\d{4})?|\d{1,2}/\d{1,2}/\d{2,4}|\d{4}-\d{2}-\d{2})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Reads a "[seen: ...]" tag, capturing everything up to the closing bracket; IgnoreCase
    /// accepts "[Seen:" too, and the capture keeps any trailing spaces before the bracket.
    /// </summary>
    static readonly Regex LibSeen = new(@"\[seen:\s*([^\]]+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Captures the text after an eye symbol up to the next bracket or eye, so "👁 a beach [x]"
    /// yields "a beach " with its trailing space.
    /// </summary>
    static readonly Regex LibEye = new(@"👁\s*([^\[\]👁]+)", RegexOptions.Compiled);

    /// <summary>
    /// Matches a stock caption opening at the start of text, such as "This photo shows " or "In the
    /// image depicts ". The trailing \s+ is part of the match, so "This photo shows a dog" leaves
    /// "a dog" once the match is cut away.
    /// </summary>
    static readonly Regex LibCaptionLead = new(
        @"^(in\s+)?(the|this)\s+(image|photo|picture|photograph)\s+(depicts|features|shows|captures|displays|presents|showcases|portrays|illustrates|reveals|is\s+of|contains)\s+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// True for anything path-like: a slash, backslash or colon anywhere, or a common image
    /// extension after a dot, as in "IMG_1234.jpg".
    /// </summary>
    static readonly Regex LibPathish = new(
        @"[\\/:]|\.(jpe?g|png|gif|webp|bmp|heic|tiff?)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Case-insensitive words that carry no meaning in a picture's file name: camera prefixes, edit
    /// markers, app names, extensions and a few short function words.
    /// </summary>
    static readonly HashSet<string> LibNameNoise = new(StringComparer.OrdinalIgnoreCase)
    {
        "img", "dsc", "dscn", "pxl", "mvimg", "photo", "photos", "image", "images", "picture", "pictures", "pic", "pics",
        "screenshot", "screen", "shot", "copy", "final", "edit", "edited", "untitled", "download", "downloads", "file",
        "new", "scan", "scanned", "whatsapp", "signal", "telegram", "jpeg", "jpg", "png", "gif", "webp", "heic", "bmp",
        "snapshot", "wallpaper", "background", "thumbnail", "thumb", "resized", "small", "large", "medium", "original",
        "version", "camera", "capture", "clip", "frame", "export", "exported", "the", "and", "with", "from", "for",
        "chain", "created", "music", "lists", "daily", "feed",
    };

    /// <summary>
    /// Case-sensitive test for camera-style titles. It accepts "Photo" followed by a capitalised
    /// three-letter word, a day and a comma, an IMG, PXL, DSC or MVIMG prefix, or eight digits, a
    /// separator, then six digits. Because IgnoreCase is not set, "img_" or "pxl-" in lower case
    /// fail.
    /// </summary>
    static readonly Regex LibCameraTitle = new(
        @"^(Photo\s+[A-Z][a-z]{2}\s+\d{1,2},|IMG[_-]|PXL[_-]|DSC|MVIMG|\d{8}[_-]\d{6})",
        RegexOptions.Compiled);

    /// <summary>
    /// Words the app itself writes into its own titles. The set uses Ordinal, so unlike
    /// LibNameNoise only exact lower-case spellings match.
    /// </summary>
    static readonly HashSet<string> LibHouseWords = new(StringComparer.Ordinal)
    {
        "new", "file", "files", "appeared", "chain", "chains", "filed", "daily", "photo", "photos", "image", "images",
        "picture", "pictures", "screenshot", "screenshots", "captured", "capture", "block", "blocks", "zalvemex",
        "imported", "folder", "the", "and",
    };

    /// <summary>
    /// Ten strong ribbon colours as RGB values.
    /// </summary>
    static readonly Color[] ListRibbonColors =
    {
        Color.FromRgb(255, 60, 172), Color.FromRgb(37, 99, 235), Color.FromRgb(245, 165, 36), Color.FromRgb(22, 163, 74),
        Color.FromRgb(139, 92, 246), Color.FromRgb(225, 29, 43), Color.FromRgb(6, 182, 212), Color.FromRgb(249, 115, 22),
        Color.FromRgb(132, 204, 22), Color.FromRgb(160, 82, 45),
    };

    /// <summary>
    /// Caches a triple of brushes per int key so each ribbon's brushes are built once; nothing is
    /// ever removed from this static dictionary.
    /// </summary>
    static Dictionary<int, (Brush, Brush, Brush)> _ribbonCache = new();

    /// <summary>
    /// Still-image extensions, including camera raw formats as well as phone formats.
    /// </summary>
    static readonly string[] PhotoExt = { ".jpg", ".jpeg", ".png", ".heic", ".heif", ".gif", ".webp", ".bmp", ".tif", ".tiff", ".cr2", ".nef", ".arw", ".dng" };
    /// <summary>
    /// Video extensions; this list has .mts and .3gp, which VideoExts and JudgeVideo do not.
    /// </summary>
    static readonly string[] VideoExt = { ".mp4", ".m4v", ".mov", ".webm", ".avi", ".mkv", ".wmv", ".mts", ".3gp" };
    /// <summary>
    /// Audio extensions, the same eight as SongExts and JudgeAudio in a different order; each list
    /// is separate, so editing one leaves the others unchanged.
    /// </summary>
    static readonly string[] AudioExt = { ".mp3", ".wav", ".m4a", ".flac", ".ogg", ".aac", ".wma", ".opus" };
    /// <summary>
    /// Document, spreadsheet, slide and plain-text extensions.
    /// </summary>
    static readonly string[] DocExt = { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".csv", ".ppt", ".pptx", ".txt", ".md", ".rtf", ".odt", ".one" };
    /// <summary>
    /// Design, CAD, 3D-print and cutter project extensions.
    /// </summary>
    static readonly string[] DesignExt = { ".lbrn", ".lbrn2", ".svg", ".dxf", ".ai", ".psd", ".eps", ".stl", ".3mf", ".skp", ".dwg" };
    /// <summary>
    /// Source, script, markup and config extensions; .xml and .json sort here rather than under
    /// documents.
    /// </summary>
    static readonly string[] CodeExt = { ".cs", ".js", ".ts", ".py", ".html", ".css", ".json", ".xaml", ".ps1", ".sh", ".sql", ".xml", ".yml", ".yaml" };
    /// <summary>
    /// Compressed archives plus disk images and installers, all grouped together.
    /// </summary>
    static readonly string[] ArchiveExt = { ".zip", ".7z", ".rar", ".tar", ".gz", ".iso", ".apk", ".exe", ".msi" };

    /// <summary>
    /// Case-insensitive whole-word test for people in a caption. "faces?" takes face or faces, the
    /// grand group covers four family forms, and "group of" must appear as a phrase. For example,
    /// "two kids smiling" matches on "kids".
    /// </summary>
    static readonly Regex PeopleRx = new(
        @"\b(person|people|man|woman|men|women|boy|girl|kid|kids|child|children|family|couple|wedding|birthday|portrait|selfie|faces?|smiling|group of|friends|baby|grand(ma|pa|mother|father)|mom|dad|husband|wife|bride|groom)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Strips one reply or forward prefix at the start of a subject. A space must follow the colon,
    /// so "Re:x" is left alone, and "Re: Fwd: x" matches only the first prefix.
    /// </summary>
    static readonly Regex MailRx = new(@"^(re|fw|fwd|aw|tr):\s", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Splits a From header into an optional display name and an address. The name may be quoted,
    /// and the quotes stay outside the name group. The address may be in angle brackets or bare and
    /// must contain one @ with no spaces. A bare address gives an empty name, and the $ anchor
    /// rejects trailing text after the address.
    /// </summary>
    static readonly Regex FromRx = new(
        @"^\s*(?:""?(?<name>[^""<]*?)""?\s*)?<?(?<addr>[^<>\s@]+@[^<>\s]+)>?\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Ten-second window.
    /// </summary>
    static readonly TimeSpan MoveHintWindow = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Two-minute rest period.
    /// </summary>
    static readonly TimeSpan MoveHintRest = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Six-hour gap.
    /// </summary>
    static readonly TimeSpan MusicAskAfter = TimeSpan.FromHours(6);

    /// <summary>
    /// One shared Random, created once so that repeated shuffles don't reseed it.
    /// </summary>
    static Random _shuffleRng = new();

    /// <summary>
    /// Diagonal gradient from top-left to bottom-right: pink, orange at 55 percent, then gold,
    /// frozen once and shared.
    /// </summary>
    static readonly Brush PlayerGrad = Frozen(new LinearGradientBrush(new GradientStopCollection
    {
        new GradientStop(Color.FromRgb(255, 60, 172), 0),
        new GradientStop(Color.FromRgb(255, 122, 69), 0.55),
        new GradientStop(Color.FromRgb(255, 201, 74), 1),
    }, new Point(0, 0), new Point(1, 1)));

    /// <summary>
    /// Diagonal purple-to-pink-to-orange gradient; the middle stop's offset is the ScoutStrong
    /// constant, so moving that value moves where pink sits.
    /// </summary>
    static readonly Brush LabelGrad = Frozen(new LinearGradientBrush(new GradientStopCollection
    {
        new GradientStop(Color.FromRgb(123, 47, 247), 0),
        new GradientStop(Color.FromRgb(255, 60, 172), ScoutStrong),
        new GradientStop(Color.FromRgb(255, 154, 60), 1),
    }, new Point(0, 0), new Point(1, 1)));

    /// <summary>
    /// Finds bracketed video tags in a title, with the whitespace before them. Accepted tags
    /// include "(Official Music Video)", "[HD]", "(Lyrics)" and "(Remastered)" with or without a
    /// four-digit number. "Song (Official Video)" loses " (Official Video)", while an unbracketed
    /// "Official Video" is not matched.
    /// </summary>
    static readonly Regex VideoNoise = new(
        @"\s*[\(\[](official\s*(music\s*)?video|official\s*audio|official\s*lyric\s*video|lyric\s*video|lyrics|visualizer|audio|hd|hq|4k|remastered(\s*\d{4})?)[\)\]]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Lower-case folder names too general to say anything about the music inside them.
    /// </summary>
    static readonly string[] GenericFolders =
    {
        "music", "my music", "mp3", "mp3s", "songs", "audio", "downloads", "download", "desktop", "documents", "my documents",
        "itunes", "itunes media", "media", "unknown artist", "unknown album", "various artists", "compilations", "new folder",
        "playlists", "users", "public", "onedrive", "google drive",
    };

    /// <summary>
    /// Matches a copy counter like "(2)" only at the very end of the string.
    /// </summary>
    static readonly Regex CopyMark = new(@"\(\d+\)$", RegexOptions.Compiled);

    /// <summary>
    /// Reads "Artist - Song" from a name. An optional leading track number with its separator is
    /// skipped, and the artist is the shortest 2 to 60 characters free of dashes that is followed
    /// by a spaced hyphen, en dash or em dash. For "03 - Artist Name - Song Title", group a is
    /// "Artist Name" and group s is "Song Title". A name without spaces around its dash does not
    /// match.
    /// </summary>
    static readonly Regex ArtistDashSong = new(
        @"^\s*(?:\d+\s*[-._)\]]*\s*)?(?<a>[^-–—]{2,60}?)\s+[-–—]\s+(?<s>.+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Song file extensions, matching the eight in AudioExt.
    /// </summary>
    static readonly string[] SongExts = { ".mp3", ".wav", ".m4a", ".flac", ".ogg", ".aac", ".wma", ".opus" };

    /// <summary>
    /// Starts off.
    /// </summary>
    static bool KeepUnnamedNewChains = false;
    /// <summary>
    /// Starts off.
    /// </summary>
    static bool MixAskOnPlayer = false;

    /// <summary>
    /// One lock object shared by all windows; readonly keeps the reference fixed so every lock on
    /// it uses the same monitor.
    /// </summary>
    static readonly object _songIndexGate = new();

    /// <summary>
    /// The same three RGB colours as PlayerGrad's stops, kept as plain Colors.
    /// </summary>
    static readonly Color[] PulseInk = { Color.FromRgb(255, 60, 172), Color.FromRgb(255, 122, 69), Color.FromRgb(255, 201, 74) };

    /// <summary>
    /// Assembly-wide switch that starts off.
    /// </summary>
    internal static bool PeerSendEnabled = false;

    /// <summary>
    /// Accepted title formats in order: full month name with day and year, with and without a
    /// comma, then the short month name, then the year-month-day dash form.
    /// </summary>
    static readonly string[] DayTitleFormats = { "MMMM d yyyy", "MMMM d, yyyy", "MMM d yyyy", "yyyy-MM-dd" };

    /// <summary>
    /// Mutable float starting at 0.036.
    /// </summary>
    static float PicBestFloor = 0.036f;

    // Redirects are not followed, so the scout sees where a link points.
    static readonly HttpClient ScoutRedirectHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
    {
        // The timeout covers the whole request; when it passes, HttpClient cancels the request
        // with TaskCanceledException.
        Timeout = TimeSpan.FromSeconds(8),
    };

    /// <summary>
    /// Dark ink for main text.
    /// </summary>
    static readonly Brush ScoutInk = Ui.Brush("#1B2235");
    /// <summary>
    /// Muted grey-blue for secondary text.
    /// </summary>
    static readonly Brush ScoutSoft = Ui.Brush("#6E7A92");

    /// <summary>
    /// Starts on.
    /// </summary>
    static bool SubjectWordsGate = true;

    /// <summary>
    /// Case-insensitive words that mark a query or title as music; the list also includes the
    /// PlaylistProc constant.
    /// </summary>
    static readonly HashSet<string> MusicKindWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "music", "song", "songs", "hits", "hit", "track", "tracks", "audio", "album", "albums", PlaylistProc, "playlists", "mix", "mixes",
    };

    /// <summary>
    /// Case-insensitive words that mark a query or title as video.
    /// </summary>
    static readonly HashSet<string> VideoKindWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "movie", "movies", "film", "films", "video", "videos", "clip", "clips",
    };

    /// <summary>
    /// Video extensions, the same seven as JudgeVideo in a different order.
    /// </summary>
    static readonly string[] VideoExts = { ".mp4", ".mov", ".mkv", ".webm", ".avi", ".m4v", ".wmv" };

    /// <summary>
    /// Case-insensitive class names to be set aside.
    /// </summary>
    static readonly HashSet<string> JunkClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "entity", "partial", "topical", "sentence", "kind", "typo",
    };

    /// <summary>
    /// Audio extensions.
    /// </summary>
    static readonly string[] JudgeAudio = { ".mp3", ".m4a", ".wav", ".flac", ".ogg", ".aac", ".wma", ".opus" };
    /// <summary>
    /// Video extensions.
    /// </summary>
    static readonly string[] JudgeVideo = { ".mp4", ".mov", ".mkv", ".webm", ".avi", ".m4v", ".wmv" };

    /// <summary>
    /// Fixed search queries. Short ones such as "cry", "def" and "tom" are prefixes of longer
    /// entries ("crypto", "def leppard", "tom petty") and sit next to full titles and money and
    /// date questions. This makes the list useful for checking how partial words rank against whole
    /// phrases.
    /// </summary>
    static readonly string[] ProbeQueries =
    {
        "when doves cry", "cry", "crypto", "cry baby cry", "dog", "my dog", "german shepherd", "birthday cake", "tom petty",
        "prince music", "pink floyd final cut", "2012 civic", "grocery costs", "dorian", "receipt", "zx10r", "taxes 2025",
        "rosalind finances", "beach sunset", "red car", "def leppard", "def", "hotel california", "avril lavigne", "nickelback", "tom",
    };

    /// <summary>
    /// Reflection handle on the dispatcher operation's private delegate field; GetField returns
    /// null if the loaded WPF has no field by that name, so every use must check for null.
    /// </summary>
    static readonly FieldInfo? OpMethodField = typeof(DispatcherOperation).GetField("_method", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Private field holding the operation's arguments, nullable for the same reason.
    /// </summary>
    static readonly FieldInfo? OpArgsField = typeof(DispatcherOperation).GetField("_args", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// A field-like event keeps its delegate in a private field of the same name, so this reads the
    /// timer's Tick handlers without raising the event.
    /// </summary>
    static readonly FieldInfo? TimerTickField = typeof(DispatcherTimer).GetField("Tick", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Four-hour gap.
    /// </summary>
    static readonly TimeSpan UpdAskEvery = TimeSpan.FromHours(4);

    /// <summary>
    /// Maps process names to readable names; OrdinalIgnoreCase means a process reported as "code"
    /// still finds the "Code" key.
    /// </summary>
    static readonly Dictionary<string, string> FriendlyProgram = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WINWORD"] = "Word",
        ["EXCEL"] = "Excel",
        ["POWERPNT"] = "PowerPoint",
        ["OUTLOOK"] = "Outlook",
        ["ONENOTE"] = "OneNote",
        ["Code"] = "VS Code",
        ["devenv"] = "Visual Studio",
        ["chrome"] = "Chrome",
        ["msedge"] = "Edge",
        ["firefox"] = "Firefox",
        ["notepad"] = "Notepad",
        ["notepad++"] = "Notepad++",
        ["Acrobat"] = "Acrobat",
        ["AcroRd32"] = "Acrobat Reader",
    };

    /// <summary>
    /// One-hour cooldown.
    /// </summary>
    static readonly TimeSpan ProcCooldown = TimeSpan.FromHours(1);

    /// <summary>
    /// Mutable id set, replaced rather than readonly.
    /// </summary>
    static HashSet<long> _citeLand = new();
    /// <summary>
    /// Starts as an empty array rather than null, so it can be enumerated before anything is
    /// assigned.
    /// </summary>
    static string[] _citeLandWords = Array.Empty<string>();

    /// <summary>
    /// Case-insensitive display names of three chat apps.
    /// </summary>
    static readonly HashSet<string> AiChatApps = new(StringComparer.OrdinalIgnoreCase) { "Claude", "ChatGPT", "Copilot" };

    /// <summary>
    /// Case-insensitive Windows shell and system process names, such as the taskbar host, settings,
    /// sign-in and consent prompts.
    /// </summary>
    static readonly HashSet<string> OsChrome = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer", "systemsettings", "taskmgr", "lockapp", "logonui", "searchhost", "startmenuexperiencehost",
        "shellexperiencehost", "textinputhost", "sihost", "control", "rundll32", "dllhost", "consent",
        "credentialuihost", "securityhealthsystray",
    };

    static readonly string[] ProtectedStreamHosts =
    {
        "netflix.com", "disneyplus.com", "primevideo.com", "max.com", "hbomax.com", "hulu.com", "crave.ca", "tv.apple.com",
        "paramountplus.com", "peacocktv.com", "crunchyroll.com", "starz.com", "showtime.com",
    };

    /// <summary>
    /// Case-insensitive words that name a kind of file rather than its subject.
    /// </summary>
    static readonly HashSet<string> KindWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "movie", "movies", "film", "films", "video", "videos", "clip", "clips", "music", "song", "songs", "audio", "album",
        "albums", "photo", "photos", "picture", "pictures", "image", "images", "pic", "pics", "document", "documents",
        "doc", "docs", "file", "files", "spreadsheet", "spreadsheets",
    };

    /// <summary>
    /// Filler words in questions that ask for a count or amount, case-insensitive.
    /// </summary>
    static readonly HashSet<string> AskScaffoldWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "count", "counts", "many", "much", "each", "every", "number", "amount", "anything", "something", "everything",
        "please", "tell", "give",
    };

    /// <summary>
    /// Words dropped when building a title. They include file extensions written without a dot, and
    /// "don" and "dont": TitleSplit cuts on the apostrophe, so "don't" arrives as "don" and "t".
    /// </summary>
    static readonly HashSet<string> TitleStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "new", "chain", "chains", "test", "note", "notes", "idea", "ideas", "the", "and", "for", "with", "this", "that",
        "from", "don", "dont", "you", "your", "have", "not", "are", "was", "get", "got", "add", "capture", "grab", "block",
        "blocks", "stuff", "things", "list", "today", "pdf", "pdfs", "doc", "docs", "docx", "xls", "xlsx", "csv", "txt",
        "jpg", "jpeg", "png", "gif", "bmp", "heic", "mp3", "mp4", "mov", "avi", "mkv", "wav", "zip", "rar", "exe", "msi",
        "json", "xml", "html", "htm", "ppt", "pptx", "msg", "eml", "file", "files", "folder", "folders", "download",
        "downloads", "desktop", "users",
    };

    /// <summary>
    /// Title split characters: space, punctuation, brackets, slashes, quotes and a few symbols;
    /// unlike _tokenSplit it includes '!', '?', '#' and '@'.
    /// </summary>
    static readonly char[] TitleSplit = { ' ', '-', '_', '.', ',', '/', '\\', '(', ')', '[', ']', ':', ';', '&', '+', '\'', '"', '!', '?', '#', '@' };

    /// <summary>
    /// Case-insensitive tokens that carry no meaning in window or file titles: extensions, browser
    /// and shell program names, and generic interface words.
    /// </summary>
    static readonly HashSet<string> ExtensionNoise = new(StringComparer.OrdinalIgnoreCase)
    {
        "dat", "mp4", "mp3", "jpg", "jpeg", "png", "gif", "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "txt", "csv",
        "zip", "rar", "exe", "msi", "mkv", "avi", "mov", "wav", "flac", "webp", "svg", "html", "htm", "json", "xml", "log",
        "tmp", "bak", "part", "file", "files", "folder", "download", "downloads", "chrome", "google", "explorer",
        "applicationframehost", "firefox", "edge", "msedge", "brave", "opera", "vivaldi", "browser", "notepad", "outlook",
        "word", "excel", "windows", "microsoft", "taskbar", "desktop", "settings", "control", "panel",
        "shellexperiencehost", "searchhost", "service", "services", "application", "applications", "program", "programs",
        "document", "documents", "picture", "pictures", "image", "images", "video", "videos", "photo", "photos", "page",
        "pages", "site", "sites", "link", "links", "data", "info", "item", "items", "home", "search", "menu", "view",
        "open", "save", "print", "share", "activity", "history", "untitled",
    };

    /// <summary>
    /// Finds an address-shaped run anywhere in text: a local part, @, a domain with at least one
    /// dot, and a final part of two or more letters. It is not anchored and has no options, so it
    /// is interpreted rather than compiled and is case-sensitive only where it doesn't matter.
    /// </summary>
    static readonly Regex EmailRx = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");

    /// <summary>
    /// Image extensions; shorter than PhotoExt and without raw camera formats.
    /// </summary>
    static readonly string[] ImageExts = { ".png", ".jpg", ".jpeg", ".heic", ".gif", ".bmp", ".webp" };

    /// <summary>
    /// Fixed path under Program Files; an install anywhere else is not found through it.
    /// </summary>
    static readonly string TailscaleExe = @"C:\Program Files\Tailscale\tailscale.exe";
    /// <summary>
    /// Fixed path for the matching tray app, with the same fixed location.
    /// </summary>
    static readonly string TailscaleGui = @"C:\Program Files\Tailscale\tailscale-ipn.exe";

    /// <summary>
    /// Starts from the entries of CountWords.Spelled and then sets "a" and "an" to 1, so "a dog"
    /// counts as one. The initializer uses the indexer, so it overwrites those keys if they already
    /// exist instead of throwing.
    /// </summary>
    static readonly Dictionary<string, int> NumWords = new(CountWords.Spelled) { ["a"] = 1, ["an"] = 1 };

    /// <summary>
    /// Case-insensitive function words (articles, prepositions, pronouns, auxiliaries, question
    /// words), shared across the assembly.
    /// </summary>
    internal static readonly HashSet<string> GrammarWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "and", "or", "but", "if", "so", "of", "in", "on", "at", "to", "from", "with", "about", "into",
        "onto", "over", "under", "out", "off", "per", "via", "up", "down", "i", "me", "my", "mine", "you", "your", "yours",
        "we", "us", "our", "ours", "they", "them", "their", "theirs", "he", "she", "his", "her", "hers", "it", "its", "is",
        "are", "was", "were", "be", "been", "being", "am", "do", "does", "did", "done", "have", "has", "had", "will",
        "would", "could", "should", "can", "may", "might", "must", "what", "when", "where", "who", "whom", "why", "how",
        "which", "that", "this", "these", "those", "there", "here", "not", "no", "yes",
    };

    /// <summary>
    /// Starts off.
    /// </summary>
    static bool QuestionsEnabled = false;

    /// <summary>
    /// DateTime.MinValue is earlier than any real time, so a "now is past this" check passes until
    /// something moves the value forward.
    /// </summary>
    static DateTime _turboBackoffUntil = DateTime.MinValue;

    /// <summary>
    /// Eight chain colours turned into brushes once and kept as an array, indexed by position.
    /// </summary>
    static readonly Brush[] ChainPalette = new[] { "#5AA7E8", "#58B368", "#E8A75A", "#B07FD6", "#E8707E", "#4FC3C3", "#D6B34F", "#8A93E8" }
        .Select(c =>
        {
            // ConvertFromString returns object, hence the cast; a malformed hex string here would
            // throw during type initialisation.
            Brush b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(c));
            // A frozen brush is read-only and can be used from any thread without the dispatcher's
            // owner check.
            b.Freeze();
            // Returned as Brush so the array element type is Brush, not SolidColorBrush.
            return b;
        })
        .ToArray();

    /// <summary>
    /// Gold brush from hex.
    /// </summary>
    static readonly Brush DiskRunBrush = Ui.Brush("#D9A441");

    /// <summary>
    /// Ten categories, each a name, a hex colour and trigger words. Some words sit in more than one
    /// category: "order" in Shopping and Receipts, "invoice" and "payment" in Financials and
    /// Receipts, "project" and "task" in Work and Projects. The lists also hold a "$" symbol and
    /// the two-word "how to".
    /// </summary>
    static readonly Category[] Categories =
    {
        new Category("Financials", "#1E8E5A", new[] { "financial", "finance", "invoice", "budget", "payment", "bank", "tax", "statement", "balance", "spreadsheet", "excel", "accounting", "salary", "expense", "cost", "price", "$" }),
        new Category("Work", "#2D6CDF", new[] { "work", "meeting", "deadline", "report", "client", "office", "task", "project", "standup", "jira" }),
        new Category("Family", "#D9568B", new[] { "family", "mom", "dad", "son", "daughter", "kids", "home", "birthday", "anniversary" }),
        new Category("Health", "#179B97", new[] { "health", "doctor", "medical", "appointment", "prescription", "fitness", "gym", "diet", "clinic", "pharmacy" }),
        new Category("Travel", "#E08A1E", new[] { "travel", "flight", "hotel", "booking", "trip", "vacation", "itinerary", "airbnb", "airline", "reservation" }),
        new Category("Shopping", "#7E57C2", new[] { "shopping", "amazon", "order", "cart", "buy", "product", "purchase", "store", "checkout", "ebay" }),
        new Category("Receipts", "#C9971C", new[] { "receipt", "order", "invoice", "payment", "total", "paid", "subtotal", "confirmation" }),
        new Category("Projects", "#3F51B5", new[] { "project", "plan", "milestone", "task", "design", "build", "roadmap", "spec", "ticket" }),
        new Category("People", "#0E94B5", new[] { "contact", "email", "phone", "message", "chat", "slack", "teams", "discord", "call" }),
        new Category("Learning", "#E0613E", new[] { "learn", "course", "tutorial", "research", "article", "study", "documentation", "guide", "how to" }),
    };

    /// <summary>
    /// Static set of dock panels; the set holds references to the panels until they are removed.
    /// </summary>
    static HashSet<DockPanel> _rowsAwaitingLoad = new();

    /// <summary>
    /// Lavender brush parsed with BrushConverter; the cast is needed since ConvertFromString
    /// returns object.
    /// </summary>
    static readonly Brush RailDropBrush = (Brush)new BrushConverter().ConvertFromString("#B9A1E8");
    /// <summary>
    /// Deep purple ink.
    /// </summary>
    static readonly Brush RailInkBase = (Brush)new BrushConverter().ConvertFromString("#5E3FA0");
    /// <summary>
    /// Near-black ink.
    /// </summary>
    static readonly Brush RailInkDark = (Brush)new BrushConverter().ConvertFromString("#1F1B2E");
    /// <summary>
    /// The built-in white brush, which WPF already supplies frozen.
    /// </summary>
    static readonly Brush RailInkLight = Brushes.White;

    /// <summary>
    /// Seven file kinds, given as lower-case names.
    /// </summary>
    static readonly string[] MeaningfulKinds = { "photo", "video", "audio", "document", "text", "spreadsheet", "slides" };

    /// <summary>
    /// Starts false.
    /// </summary>
    static bool ReminderBadgeShown = false;

    /// <summary>
    /// Six named prompts, each an instruction that refers to "the notes" as its input.
    /// </summary>
    static readonly (string Name, string Prompt)[] DefaultSkills =
    {
        ("Counter-arguments", "Find the strongest counter-arguments to the claims in the notes. List each with a one-line rebuttal a narrator could address on camera."),
        ("Deep research", "Provide deep factual research and important context on the topic in the notes: key facts, figures, history, dates, and the nuances a good video should include."),
        ("Fact-check", "Fact-check the claims in the notes. Flag anything dubious, correct outright errors, and separate what is well-established from what is contested."),
        ("Summarize", "Summarize the notes into the five most important points a viewer must walk away knowing."),
        ("Explain simply (ELI5)", "Explain the topic in the notes in simple, plain language anyone could follow, using one clear everyday analogy."),
        ("Hooks & angles", "Suggest five attention-grabbing opening hooks and three fresh angles for a video built from the notes."),
    };

    /// <summary>
    /// Six narration styles, each a name, a tone prompt and a pace word; the pace words used are
    /// "medium", "fast", "cinematic" and "slow".
    /// </summary>
    static readonly (string Name, string Prompt, string Pace)[] DefaultStyles =
    {
        ("Deadpan News", "Dry, sarcastic news commentary. Deadpan delivery of absurd but true facts. Witty, cutting, never shrill.", "medium"),
        ("Punchy Commentary", "Fast, biting, sarcastic commentary. Short punchy sentences, high energy, quick turns.", "fast"),
        ("Documentary", "Calm, authoritative documentary narration. Measured, vivid, factual. Let moments breathe.", "cinematic"),
        ("Explainer", "Clear, friendly explainer. Plain warm language, approachable, no jargon.", "medium"),
        ("Hype", "High-energy, exciting narration that builds momentum. Bold and propulsive without being cheesy.", "fast"),
        ("Serious Analysis", "Serious, sober, analytical tone. Careful and weighty. No jokes.", "slow"),
    };

    /// <summary>
    /// Ten tool-server entries, each a display name and a one-sentence description.
    /// </summary>
    static readonly (string Name, string Blurb)[] McpCatalog =
    {
        ("Web Search (Brave)", "Live web search. Lets an AI find current information and real sources beyond its training data."),
        ("Fetch", "Fetch and read the contents of any URL — turn a web page into clean text the AI can use."),
        ("Puppeteer / Screenshots", "Drive a headless browser: navigate pages and capture screenshots — visual research and b-roll."),
        ("Filesystem", "Scoped read/write access to a chosen folder of files on your computer."),
        ("GitHub", "Search repositories, read code and issues, and open pull requests."),
        ("Memory", "A persistent knowledge graph the AI can store facts in and recall across sessions."),
        ("Google Drive", "Search and read your Google Drive documents."),
        ("Slack", "Read channels and post messages on your behalf."),
        ("Databases (SQLite / Postgres)", "Query a database in natural language and get answers back."),
        ("Sequential Thinking", "A structured reasoning scratchpad for complex, multi-step problems."),
    };

    /// <summary>
    /// Splits search terms on spaces, tabs, common punctuation and both quote marks; hyphens and
    /// slashes stay inside a term.
    /// </summary>
    static readonly char[] TermSplitChars = { ' ', '\t', ',', '.', ';', ':', '"', '\'' };

    /// <summary>
    /// Yellow run background whose alpha byte comes from the SeamDwellMs constant.
    /// </summary>
    static readonly Brush MatchRunBg = Frozen(Color.FromArgb((byte)SeamDwellMs, 255, 221, 0));
    /// <summary>
    /// Yellow at alpha 85 of 255, about one third opaque, for a see-through fill.
    /// </summary>
    static readonly Brush HighlightFill = Frozen(Color.FromArgb(85, 255, 221, 0));
    /// <summary>
    /// A darker gold at alpha 190 for the outline, more solid than the fill.
    /// </summary>
    static readonly Brush HighlightStroke = Frozen(Color.FromArgb(190, 230, 180, 0));

    /// <summary>
    /// Case-insensitive image extensions for previews; includes .jfif, which none of the image
    /// arrays has.
    /// </summary>
    static readonly HashSet<string> PreviewImageExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif", ".tif", ".tiff", ".jfif",
    };

    /// <summary>
    /// Release and encoding tags found in video file names, such as resolutions, rip sources,
    /// codecs and edition words. "BrRip" and "BRRip" both appear, so the list covers both casings.
    /// </summary>
    static readonly string[] SceneJunk =
    {
        "2160p", "1080p", "720p", "480p", "BrRip", "BluRay", "BRRip", "WEBRip", "WEB-DL", "WEB DL", "HDRip", "HDTV", "PDTV",
        "DVDRip", "DVDSCR", "CAMRip", "x264", "x265", "H264", "H265", "XviD", "DivX", "AAC", "AC3", "YIFY", "RARBG",
        "EXTENDED", "UNRATED", "REMASTERED", "HC",
    };

    /// <summary>
    /// Red brush made through MakeFrozen.
    /// </summary>
    static readonly Brush YouTubeRunBrush = MakeFrozen(Color.FromRgb(229, 45, 39));
}
