using System.Collections.Generic;

namespace Recall;

/// <summary>One recognised word and its bounding box.</summary>
public record WordBox(string T, double X, double Y, double W, double H);

/// <summary>The word boxes found in one image, with the image's width and height.</summary>
public class OcrBoxes
{
    /// <summary>
    /// Iw and Ih give the image size the box coordinates were measured in.
    /// </summary>
    public int Iw { get; set; }
    public int Ih { get; set; }
    public List<WordBox> Words { get; set; } = new List<WordBox>();
}
