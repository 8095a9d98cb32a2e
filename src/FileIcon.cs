using System.IO;
using System.Runtime.InteropServices;

namespace Recall;

/// <summary>The real Windows file-type icon (the same one Explorer shows), as a
/// PNG for the finder windows, taken from the jumbo system image list. Null when
/// there isn't one.</summary>
public static class FileIcon
{
    /// <summary>
    /// With this flag SHGetFileInfo fills iIcon with the file's index in the system image list and
    /// does not create an icon, so hIcon in the struct stays unused.
    /// </summary>
    private const uint SHGFI_SYSICONINDEX = 0x4000;
    private const int SHIL_JUMBO = 4;   // 256px
    private const int ILD_TRANSPARENT = 0x1;

    /// <summary>
    /// Field order and the fixed 260 and 80 character buffers must match the native structure,
    /// because its marshalled size is passed as cbFileInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(
        string pszPath, uint dwFileAttributes,
        ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("shell32.dll")]
    private static extern int SHGetImageList(int iImageList, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IImageList ppv);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    [ComImport, Guid("46EB5926-582E-4017-9FDF-E8998DAA0950"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IImageList
    {
        /// <summary>
        /// COM calls go by vtable slot, so these methods must keep this order even though only
        /// GetIcon is called; reordering or dropping one would send GetIcon to a different slot.
        /// </summary>
        [PreserveSig] int Add(IntPtr hbmImage, IntPtr hbmMask, out int pi);
        [PreserveSig] int ReplaceIcon(int i, IntPtr hicon, out int pi);
        [PreserveSig] int SetOverlayImage(int iImage, int iOverlay);
        [PreserveSig] int Replace(int i, IntPtr hbmImage, IntPtr hbmMask);
        [PreserveSig] int AddMasked(IntPtr hbmImage, int crMask, out int pi);
        [PreserveSig] int Draw(IntPtr pimldp);
        [PreserveSig] int Remove(int i);
        [PreserveSig] int GetIcon(int i, int flags, out IntPtr picon);
    }

    private static Guid IID_IImageList = new("46EB5926-582E-4017-9FDF-E8998DAA0950");

    public static byte[]? JumboPng(string path)
    {
        // Blank or missing paths return null before any shell call is made.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        IImageList? imageList = null;
        IntPtr hIcon = IntPtr.Zero;
        try
        {
            var info = new SHFILEINFO();
            // A zero return means the shell found no icon index for the path.
            if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(),
                    SHGFI_SYSICONINDEX) == IntPtr.Zero)
                return null;
            // Copied to a local because SHGetImageList takes the GUID by ref.
            var riid = IID_IImageList;
            if (SHGetImageList(SHIL_JUMBO, ref riid, out imageList) != 0 || imageList == null)
                return null;
            // GetIcon creates a new icon handle that this method owns, so the finally block
            // destroys it.
            if (imageList.GetIcon(info.iIcon, ILD_TRANSPARENT, out hIcon) != 0 || hIcon == IntPtr.Zero)
                return null;
            // Icon.FromHandle does not take ownership, so disposing ico leaves hIcon alive until
            // DestroyIcon runs.
            using var ico = System.Drawing.Icon.FromHandle(hIcon);
            using var bmp = ico.ToBitmap();
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }
        catch
        {
            // Any interop or image conversion failure gives the same null as "no icon".
            return null;
        }
        finally
        {
            if (hIcon != IntPtr.Zero) DestroyIcon(hIcon);
            // Drops the runtime wrapper's reference to the image list right away instead of
            // waiting for finalization.
            if (imageList != null) Marshal.ReleaseComObject(imageList);
        }
    }
}
