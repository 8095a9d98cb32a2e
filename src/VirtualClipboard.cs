namespace Recall;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

/// <summary>
/// Reads ACTUAL FILE BYTES off the Windows clipboard: virtual files that a program
/// puts there as FILEGROUPDESCRIPTORW + FILECONTENTS instead of real files on disk.
///
/// The OS's IDataObject is resolved directly via OleGetClipboard, and every
/// FILECONTENTS entry is pulled straight off it, as an HGLOBAL or an IStream.
/// </summary>
public static class VirtualClipboard
{
    /// <summary>
    /// Size in bytes of one FILEDESCRIPTORW record; the descriptor walk steps by it, so it must
    /// match the native layout exactly.
    /// </summary>
    const int FdSize = 592;   // FILEDESCRIPTORW
    /// <summary>
    /// Byte offset of cFileName inside each record; the name is read as a null-terminated UTF-16
    /// string from here.
    /// </summary>
    const int NameOffset = 72;
    const int StatFlagNoName = 1;

    /// <summary>Resolve the OS's IDataObject for the current clipboard.</summary>
    [DllImport("ole32.dll")] static extern int OleGetClipboard(out IDataObject data);
    [DllImport("ole32.dll")] static extern void ReleaseStgMedium(ref STGMEDIUM medium);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint RegisterClipboardFormat(string fmt);
    [DllImport("kernel32.dll")] static extern nint GlobalLock(nint h);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(nint h);
    [DllImport("kernel32.dll")] static extern nuint GlobalSize(nint h);

    public static bool HasFiles()
    {
        try { return System.Windows.Clipboard.ContainsData("FileGroupDescriptorW") || System.Windows.Clipboard.ContainsData("FileGroupDescriptor"); }
        catch { return false; }
    }

    /// <summary>Every file on the clipboard (name + bytes), in order.</summary>
    public static List<(string Name, byte[] Bytes)> GetFiles()
    {
        var result = new List<(string, byte[])>();
        // A failing HRESULT or a null object yields an empty list, so callers never need to handle
        // an exception here.
        if (OleGetClipboard(out var ido) != 0 || ido == null) return result;
        try
        {
            var names = ReadDescriptor(ido);
            // No names means no indices to ask FILECONTENTS for, so the registration call is
            // skipped.
            if (names.Count == 0) return result;
            // RegisterClipboardFormat returns the same id for the same name, so registering again
            // each call is harmless; the id fits in a short for FORMATETC.
            short cfContents = (short)RegisterClipboardFormat("FileContents");
            for (int i = 0; i < names.Count; i++)
            {
                // Index i pairs content with names[i]; an entry whose contents can't be read is
                // dropped, so the result may be shorter than the descriptor.
                var bytes = ReadContents(ido, cfContents, i);
                if (bytes != null) result.Add((names[i], bytes));
            }
        }
        catch { /* best-effort */ }
        finally { Marshal.ReleaseComObject(ido); }
        return result;
    }

    /// <summary>Pull cFileName entries straight off the FILEGROUPDESCRIPTORW the
    /// OS provides. Layout: DWORD cItems, then N × 592 bytes (cFileName at
    /// offset 72, UTF-16 MAX_PATH).</summary>
    static List<string> ReadDescriptor(IDataObject ido)
    {
        var names = new List<string>();
        short cfDesc = (short)RegisterClipboardFormat("FileGroupDescriptorW");
        var fmtDesc = new FORMATETC {
            cfFormat = cfDesc,
            dwAspect = DVASPECT.DVASPECT_CONTENT,
            lindex = -1,
            tymed = TYMED.TYMED_HGLOBAL,
        };
        STGMEDIUM mediumDesc = default;
        try
        {
            // The medium starts as default so the finally can release it even when GetData throws
            // before filling it.
            ido.GetData(ref fmtDesc, out mediumDesc);
            if (mediumDesc.unionmember == nint.Zero) return names;
            var lockedDesc = GlobalLock(mediumDesc.unionmember);
            if (lockedDesc == nint.Zero) return names;
            try
            {
                // The first DWORD is cItems; the records follow straight after it, hence the +4
                // below.
                int count = Marshal.ReadInt32(lockedDesc);
                long baseOffset = lockedDesc.ToInt64() + 4;
                for (int i = 0; i < count; i++)
                {
                    // Example: entry 2 sits at base + 4 + 2 × 592 + 72 = base + 1260.
                    var p = new nint(baseOffset + (long)i * FdSize + NameOffset);
                    names.Add(Marshal.PtrToStringUni(p) ?? $"file{i}");
                }
            }
            finally { GlobalUnlock(mediumDesc.unionmember); }
        }
        catch { }
        finally { ReleaseStgMedium(ref mediumDesc); }
        return names;
    }

    /// <summary>Pull FILECONTENTS for entry `index` off the OS data object,
    /// as TYMED_ISTREAM or TYMED_HGLOBAL — copying bytes out before the STGMEDIUM
    /// is released.</summary>
    static byte[]? ReadContents(IDataObject ido, short cfContents, int index)
    {
        var fmt = new FORMATETC {
            cfFormat = cfContents,
            dwAspect = DVASPECT.DVASPECT_CONTENT,
            lindex = index,
            tymed = TYMED.TYMED_HGLOBAL | TYMED.TYMED_ISTREAM,
        };
        STGMEDIUM medium = default;
        try
        {
            ido.GetData(ref fmt, out medium);
            // lindex picks the file, and both media are accepted because the source program
            // decides which one it supplies.
            if (medium.tymed == TYMED.TYMED_ISTREAM && medium.unionmember != nint.Zero)
            {
                var stream = (IStream)Marshal.GetObjectForIUnknown(medium.unionmember);
                try
                {
                    // StatFlagNoName asks Stat to skip the name, so no string has to be freed.
                    stream.Stat(out var stat, StatFlagNoName);
                    // A cbSize larger than int.MaxValue overflows this cast; the resulting
                    // exception is caught and becomes null.
                    int size = (int)stat.cbSize;
                    var bytes = new byte[size];
                    // A single Read call with no count pointer, so fewer bytes than asked leaves
                    // the tail of the array zeroed.
                    if (size > 0) stream.Read(bytes, size, nint.Zero);
                    return bytes;
                }
                finally { Marshal.ReleaseComObject(stream); }
            }
            if (medium.tymed == TYMED.TYMED_HGLOBAL && medium.unionmember != nint.Zero)
            {
                var locked = GlobalLock(medium.unionmember);
                if (locked == nint.Zero) return null;
                try
                {
                    // GlobalSize can round up past the real data, so trailing bytes may follow the
                    // file contents.
                    int size = (int)GlobalSize(medium.unionmember);
                    var bytes = new byte[size];
                    Marshal.Copy(locked, bytes, 0, size);
                    return bytes;
                }
                finally { GlobalUnlock(medium.unionmember); }
            }
            return null;
        }
        catch { return null; }
        finally { ReleaseStgMedium(ref medium); }
    }
}
