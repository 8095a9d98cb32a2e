using System;
using System.Collections.Generic;

namespace Recall;

/// <summary>One small chip — a word with its Strength (0-100).</summary>
public sealed class LibChip
{
    public string Text { get; set; } = "";
    /// <summary>
    /// Shown on a 0-100 scale; the setter does not clamp it.
    /// </summary>
    public float Strength { get; set; }
}

/// <summary>One thought shown in the library strip, with its chips, quotes and reasons.</summary>
public sealed class LibThought
{
    /// <summary>The backing row's id; 0 — no row.</summary>
    public long BlockId { get; set; }

    public string Pic { get; set; } = "";
    public string Name { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Shelf { get; set; } = "";
    public bool ShelfNew { get; set; }

    public double Money { get; set; }
    public DateTime AtUtc { get; set; }
    public bool ByYou { get; set; }

    /// <summary>
    /// May be null; LibPickId is kept separately and is not tied to it here.
    /// </summary>
    public string? LibPick { get; set; }
    public bool Dated { get; set; }

    /// <summary>The smaller line under the label.</summary>
    public string? Extra { get; set; }
    /// <summary>
    /// Starts empty, never null, so the strip can enumerate it without a check.
    /// </summary>
    public List<LibChip> Chips { get; set; } = new();

    public long YourChainId { get; set; }

    /// <summary>
    /// A nullable bool, so null is a third state apart from true and false.
    /// </summary>
    public bool? Added { get; set; }

    public bool NotRight { get; set; }

    public List<string> Quotes { get; set; } = new();

    public string Thought { get; set; } = "";

    public long LibPickId { get; set; }

    public bool PrevCaptured { get; set; }

    public string? PrevLibShelf { get; set; }

    public List<string> Reasons { get; set; } = new();
}
