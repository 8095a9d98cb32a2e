using System;
using System.Text.Json;

namespace Recall;

/// <summary>The judge's answer is JSON by agreement, but a model puts prose around it, wraps it in a fence,
/// or writes a number as text. Pulls the first object out of whatever came back and reads fields by name;
/// a missing or mistyped field reads as empty or zero.</summary>
internal static class ScoutJson
{
    /// <summary>The first {...} span in the reply, parsed. null when there isn't one or it won't parse.</summary>
    public static JsonElement? Parse(string reply)
    {
        // The span runs from the first '{' to the last '}'. Prose that holds braces after the
        // object widens the span, and the parse then fails and returns null.
        int a = reply.IndexOf('{'), b = reply.LastIndexOf('}');
        if (a < 0 || b <= a) return null;
        try
        {
            using var doc = JsonDocument.Parse(reply[a..(b + 1)]);
            // Clone is required because the JsonDocument is disposed when this method returns, and
            // a non-cloned element would point into freed memory.
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    public static string Str(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return "";
        // Only a JSON string counts. A number or boolean under this name reads as empty, not as
        // its text.
        return v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";
    }

    public static double Num(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return 0;
        // A number written as text, such as "0.8", is parsed with the invariant culture so a
        // comma-decimal locale doesn't misread it. Anything unparseable reads as 0.
        return v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
    }
}
