/*
 * Immutable record of a window's handle, title, process, executable path and bounds.
 */
using System.Drawing;

namespace Recall;

public record ForegroundInfo(nint Hwnd, string WindowTitle, string ProcessName,
    string ExePath, Rectangle Bounds);
