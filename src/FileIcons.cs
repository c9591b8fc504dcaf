/*
 * Gives a small icon for a file path: board files get the rendered board badge, and other files
 * get the small icon the Windows shell shows for their extension. The shell is queried with a
 * made-up name plus file attributes, so the file need not exist. The icon handle is turned into a
 * frozen WPF bitmap and then destroyed. Results are cached per extension, null included, so a
 * failed lookup is not retried.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace EVRARO.Shot;

/// <summary>
/// 파일 종류 아이콘 — 보드 파일(.axb)은 보드 아이콘이고, 그 밖은 확장자의 Windows 셸 아이콘.
///
/// 보드를 여는 그림은 우리 것이고, 보드가 아닌 파일을 여는 그림은 그 파일을 여는 앱의 것이다.
/// </summary>
public static class FileIcons
{
    /// <summary>
    /// Keys ignore case, so ".PNG" and ".png" share one entry; a null value records that no icon
    /// could be got.
    /// </summary>
    static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>파일 종류의 작은 아이콘. 얻지 못하면 null.</summary>
    public static ImageSource? For(string path)
    {
        var ext = Path.GetExtension(path);
        // Board files are checked before the cache and are never stored in it.
        if (ShotBoards.IsBoardFile(path)) return AxbIcon.Small;
        if (Cache.TryGetValue(ext, out var hit)) return hit;
        ImageSource? image = null;
        var info = default(ShFileInfo);
        // "x" plus the extension forms a name such as "x.txt". With the use-file-attributes flag,
        // the shell answers from that name and the normal attribute instead of reading a file. A
        // path with no extension queries plain "x" and is cached under the empty string.
        if (SHGetFileInfo("x" + ext, 0x80 /*normal*/, ref info, (uint)Marshal.SizeOf<ShFileInfo>(),
            0x100 /*shgfi_icon*/ | 0x10 /*usefileattributes*/ | 0x1 /*smallicon*/) != IntPtr.Zero && info.hIcon != IntPtr.Zero)
        {
            // The finally block destroys the handle whether or not the conversion succeeds, and a
            // failed conversion leaves image null.
            try
            {
                var src = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                src.Freeze();
                image = src;
            }
            catch (Exception ex) when (ex is COMException or ArgumentException or InvalidOperationException)
            {
            }
            finally { DestroyIcon(info.hIcon); }
        }
        return Cache[ext] = image;
    }

    /// <summary>
    /// Sequential Unicode layout with fixed 260- and 80-character buffers, so that Marshal.SizeOf
    /// gives the size passed to SHGetFileInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ShFileInfo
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
    static extern IntPtr SHGetFileInfo(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);

    [DllImport("user32.dll")]
    static extern bool DestroyIcon(IntPtr icon);
}
