/*
 * Declares private data shapes for the main window: records for rail chips, agent results,
 * twin-merge outcomes and junk groups, plus mutable classes for agent batches and export totals.
 * They hold no logic; the window's other partial files build, fill and read them.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Net.Http;
using Velopack;
using Velopack.Sources;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Mail;
using QRCoder;
using System.Security.Authentication;
using MimeKit;
using MailKit.Net.Smtp;
using PdfSharp.Pdf;
using PdfSharp.Drawing.Layout;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using MigraDoc.DocumentObjectModel;
using MigraDoc.Rendering;
using MigraDoc.DocumentObjectModel.Tables;
using System.IO.Compression;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Recall;

public partial class MainWindow
{
    /// <summary>One compact page chip in the sheet rail.</summary>
    private sealed record RailDesc(string Key, long ChainId, Func<string> Text, string Glyph,
        Action<ChainVM>? Decorate = null);

    private sealed partial record AgentResult(List<long> Created, List<long> Existing, int Files,
        int Links, int Notes, string BatchId);

    /// <summary>
    /// Every property has a public setter and a default, and the class has a parameterless
    /// constructor, so a serializer such as System.Text.Json can rebuild one.
    /// </summary>
    private sealed class AgentBatch
    {
        /// <summary>
        /// String and list members start non-null (empty), so readers need no null checks on a
        /// freshly constructed batch.
        /// </summary>
        public string Id { get; set; } = "";
        public string Who { get; set; } = "";
        public string Chain { get; set; } = "";
        public DateTime Utc { get; set; }
        public List<long> Created { get; set; } = new();
        public List<long> Existing { get; set; } = new();
        public List<long> Removed { get; set; } = new();
        public Dictionary<long, long> Stamps { get; set; } = new();
        /// <summary>
        /// Starts false; a fresh batch reads as not undone.
        /// </summary>
        public bool Undone { get; set; }
        public long ChainId { get; set; }
        public long ChainStamp { get; set; }
    }

    private sealed record TwinMergeResult(int Pairs, int Merged, int Failed, int Joined,
        string Snapshot, string Stopped);

    /// <summary>
    /// All counters start at zero and are public fields, so callers add to them in place.
    /// </summary>
    private sealed class ExportTotals
    {
        public int Chains, Blocks, Pictures, Files, Links, Notes, NotCopied, Failed;
        public bool Stopped;
        public long Ms;
    }

    /// <summary>
    /// The tuple elements are unnamed, so callers reach them as Item1 through Item7 in declaration
    /// order.
    /// </summary>
    private sealed record JunkGroup(string Key, string Name, string Why,
        List<(long, string, string, string, string, string, DateTime)> Rows);
}
