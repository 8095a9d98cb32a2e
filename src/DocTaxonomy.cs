using UglyToad.PdfPig;

namespace Recall;

/// <summary>
/// Named-category classification (#1). A small cue ladder over a document's file name and the
/// head of its content promotes the specific buckets the taxonomy grew out of "document" (#1):
/// receipt, boarding pass, statement, resume, contract… Pure string work.
/// </summary>
public static class DocTaxonomy
{
    /// <summary>Ordered ladder — first match wins, so the more specific must come first.</summary>
    private static readonly (string Category, string[] Cues)[] Ladder =
    {
        ("🧾 Receipts & Invoices", new[] { "receipt", "invoice", "amount due", "amount paid", "order confirmation", "payment confirmation", "billed to", "subtotal", "purchase order" }),
        ("🏦 Statements & Banking", new[] { "statement", "closing balance", "opening balance", "account summary", "void cheque", "direct deposit", "e-transfer", "interac" }),
        ("🧮 Taxes", new[] { "tax return", "notice of assessment", "t4", "t4a", "t5", "cra ", "revenue agency", "taxable income" }),
        ("💼 Career", new[] { "resume", "curriculum vitae", "cover letter", "letter of employment", "record of employment", "separation letter", "release letter", "offer of employment" }),
        ("✈ Trips & Tickets", new[] { "boarding pass", "itinerary", "reservation", "booking confirmation", "confirmation number", "check-in", "e-ticket", "admission" }),
        ("📜 Contracts & Agreements", new[] { "contract", "agreement", "lease", "terms and conditions", "terms of service", "signature required", "hereinafter" }),
        ("🛡 Insurance", new[] { "insurance", "policy number", "coverage", "premium", "claim number", "deductible" }),
        ("🏥 Medical", new[] { "prescription", "lab result", "patient", "clinic", "diagnosis", "referral" }),
        ("📖 Manuals & Warranties", new[] { "warranty", "user manual", "user guide", "instruction manual", "quick start guide" }),
        ("🍲 Recipes", new[] { "recipe", "ingredients", "preheat", "servings" }),
    };

    /// <summary>The ladder itself, content only — no file touched.</summary>
    public static string? Classify(string fileName, string? contentHead, out string matchedCue)
    {
        // Matching is by plain substring on the lowercased file name and content head joined by a
        // space, so a short cue such as "t4" also matches inside longer words, and a file name cue
        // can match across into the content.
        var hay = (fileName + " " + contentHead).ToLowerInvariant();
        // Categories are tried in ladder order and cues in list order, so a document naming both
        // an invoice and a contract lands in receipts.
        foreach (var (target, cues) in Ladder)
            foreach (var cue in cues)
                if (hay.Contains(cue)) { matchedCue = cue; return target; }
        // With no match, the cue is an empty string and the category is null, so callers must
        // check the return value before using the cue.
        matchedCue = "";
        return null;
    }
}
