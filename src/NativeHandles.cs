/*
 * Lists the regular files a given process has open, as drive-letter paths. GetOpenFiles opens the
 * target with duplicate-handle rights, pulls the system-wide handle table in one
 * NtQuerySystemInformation call, keeps the entries owned by that pid, copies each into this
 * process and asks NtQueryObject for its type and then its name. Only File objects named under
 * \Device\ are kept, translated through a device-to-letter map that BuildDriveMap builds once per
 * call. Any failure ends the scan and returns whatever was collected so far, possibly an empty
 * list.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Recall;

/// Files a running process has open right now, straight from the kernel.
///
/// NtQuerySystemInformation hands over every open handle system-wide in one
/// call; we keep the given process's file handles. No window walking, no
/// parsing.
internal static class NativeHandles
{
    // SystemExtendedHandleInformation — class 64.
    private const int SystemExtendedHandleInformation = 64;
    /// <summary>
    /// Status for a buffer that is too small; the sizing loop grows the buffer and retries on it.
    /// </summary>
    private const uint STATUS_INFO_LENGTH_MISMATCH = 0xC0000004;
    private const int ObjectNameInformation = 1, ObjectTypeInformation = 2;
    private const uint PROCESS_DUP_HANDLE = 0x0040;
    private const uint DUPLICATE_SAME_ACCESS = 2;
    // Named-pipe handles granted when the handle is CREATED. QueryObject can
    // hang on these, and hardcoded GrantedAccess values avoid duplicating a
    // pipe just to ask its access mask.
    private const uint PipeAccess1 = 0x0012019F, PipeAccess2 = 0x00120189,
        PipeAccess3 = 0x0012019b, PipeAccess4 = 0x00100000;

    /// <summary>
    /// Mirrors one entry of the extended handle table; entries are read by stride, so field order
    /// and types must match the kernel layout (40 bytes on 64-bit).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_HANDLE_ENTRY
    {
        public nint Object;
        public nint UniqueProcessId;
        public nint HandleValue;
        public uint GrantedAccess;
        public ushort CreatorBackTraceIndex;
        public ushort ObjectTypeIndex;
        public uint HandleAttributes;
        public uint Reserved;
    }

    /// <summary>
    /// Length counts bytes, not chars, so the readers below divide it by two.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct UNICODE_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        public nint Buffer;
    }

    [DllImport("ntdll.dll")]
    private static extern uint NtQuerySystemInformation(
        int cls, nint info, int len, out int retLen);

    [DllImport("ntdll.dll")]
    private static extern uint NtQueryObject(
        nint h, int cls, nint info, int len, out int retLen);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DuplicateHandle(
        nint src, nint h, nint dst, out nint dup,
        uint access, bool inherit, uint options);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint h);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int QueryDosDevice(string name, StringBuilder target, int max);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetLogicalDriveStrings(uint len, char[] buf);

    /// Every regular file this process currently has open, as DOS paths.
    public static List<string> GetOpenFiles(int pid)
    {
        var files = new List<string>();
        nint proc = 0, buf = 0;
        try
        {
            // Only duplicate rights are requested; if the process can't be opened the empty list
            // comes back.
            proc = OpenProcess(PROCESS_DUP_HANDLE, false, pid);
            if (proc == 0) return files;

            // Class 64 returns EVERY handle on the box, so size the buffer
            // generously and grow on STATUS_INFO_LENGTH_MISMATCH.
            int size = 1 << 16;
            uint st;
            do
            {
                if (buf != 0) Marshal.FreeHGlobal(buf);
                buf = Marshal.AllocHGlobal(size);
                st = NtQuerySystemInformation(SystemExtendedHandleInformation, buf, size, out int need);
                // Grows to the larger of the reported need and double the current size: at 65536
                // bytes with a need of 100000, the next try uses 131072.
                if (st == STATUS_INFO_LENGTH_MISMATCH) size = Math.Max(need, size * 2);
            } while (st == STATUS_INFO_LENGTH_MISMATCH && size < 1 << 27);
            // Any other status, including a mismatch still pending once the size reaches 1 << 27
            // bytes (128 MiB), ends with an empty list.
            if (st != 0) return files;

            // The table opens with the entry count in a pointer-sized word.
            long count = Marshal.ReadIntPtr(buf).ToInt64();
            int esz = Marshal.SizeOf<SYSTEM_HANDLE_ENTRY>();
            nint arr = buf + nint.Size * 2; // after the two count/reserved words

            var drives = BuildDriveMap();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            nint me = GetCurrentProcess();

            for (long i = 0; i < count; i++)
            {
                // Entry i sits at arr + i * esz.
                var e = Marshal.PtrToStructure<SYSTEM_HANDLE_ENTRY>(arr + (int)(i * esz));
                if (e.UniqueProcessId.ToInt64() != pid) continue;
                if (IsPipeAccess(e.GrantedAccess)) continue; // never duplicate pipes

                // The queries need a handle owned by this process, so each one is copied in with
                // the same access; handles that can't be copied are skipped, and every copy is
                // closed in the finally.
                if (!DuplicateHandle(proc, e.HandleValue, me, out nint dup, 0,
                        false, DUPLICATE_SAME_ACCESS))
                    continue;
                try
                {
                    // Only "File" objects: pipes/sockets can block NtQueryObject
                    // for seconds.
                    string? type = QueryType(dup);
                    if (type != "File") continue;

                    string? nt = QueryName(dup);
                    // Names outside \Device\ can't match the drive map, so they are skipped.
                    if (string.IsNullOrEmpty(nt) || !nt.StartsWith(@"\Device\")) continue;

                    string? dos = ToDosPath(nt, drives);
                    if (dos != null && seen.Add(dos)) files.Add(dos);
                }
                finally { CloseHandle(dup); }

                // Stops once the list passes 400 entries, so at most 401 paths come back.
                if (files.Count > 400) break;
            }
        }
        catch { /* best effort */ }
        finally
        {
            // Both are released on every exit, the early returns included.
            if (buf != 0) Marshal.FreeHGlobal(buf);
            if (proc != 0) CloseHandle(proc);
        }
        return files;
    }

    /// <summary>
    /// Compares exact GrantedAccess values, not individual bits.
    /// </summary>
    private static bool IsPipeAccess(uint a) =>
        a is PipeAccess1 or PipeAccess2 or PipeAccess3 or PipeAccess4;

    private static string? QueryType(nint h)
    {
        // The result starts with a UNICODE_STRING header; a Length of 8 bytes gives the 4-char
        // "File". A nonzero status or any exception yields null.
        nint buf = Marshal.AllocHGlobal(4096);
        try
        {
            if (NtQueryObject(h, ObjectTypeInformation, buf, 4096, out _) != 0) return null;
            var us = Marshal.PtrToStructure<UNICODE_STRING>(buf);
            return us.Buffer != 0 && us.Length > 0
                ? Marshal.PtrToStringUni(us.Buffer, us.Length / 2) : null;
        }
        catch { return null; }
        finally { Marshal.FreeHGlobal(buf); }
    }

    private static string? QueryName(nint h)
    {
        // Same shape as QueryType with a larger buffer for long paths; a nonzero status, such as a
        // name too long for 8192 bytes, gives null.
        nint buf = Marshal.AllocHGlobal(8192);
        try
        {
            if (NtQueryObject(h, ObjectNameInformation, buf, 8192, out _) != 0) return null;
            var us = Marshal.PtrToStructure<UNICODE_STRING>(buf);
            return us.Buffer != 0 && us.Length > 0
                ? Marshal.PtrToStringUni(us.Buffer, us.Length / 2) : null;
        }
        catch { return null; }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// NT device name -> DOS drive letter, for every mounted drive.
    private static Dictionary<string, string> BuildDriveMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var drives = new char[1024];
            // Fills roots like "C:\" separated by nulls; n is the count of chars written, so the
            // split sees each root once.
            uint n = GetLogicalDriveStrings(1024, drives);
            string s = new(drives, 0, (int)n);
            foreach (string drv in s.Split('\0', StringSplitOptions.RemoveEmptyEntries))
            {
                string letter = drv.TrimEnd('\\'); // "C:"
                var sb = new StringBuilder(512);
                // Keyed by the device name QueryDosDevice reports for the letter; a letter that
                // fails to resolve is left out, and two letters on one device keep the later one.
                if (QueryDosDevice(letter, sb, 512) != 0)
                    map[sb.ToString()] = letter;
            }
        }
        catch { }
        return map;
    }

    private static string? ToDosPath(string ntPath, Dictionary<string, string> driveMap)
    {
        // The boundary check stops \Device\HarddiskVolume1 from matching
        // \Device\HarddiskVolume10\a.txt; a match swaps the prefix for the letter, so
        // \Device\HarddiskVolume3\a.txt becomes C:\a.txt. No match returns null.
        foreach (var kv in driveMap)
            if (ntPath.StartsWith(kv.Key, StringComparison.OrdinalIgnoreCase)
                && (ntPath.Length == kv.Key.Length || ntPath[kv.Key.Length] == '\\'))
                return kv.Value + ntPath[kv.Key.Length..];
        return null;
    }
}
