/*
 * Picks an image for each DiskNode by trying four sources in turn: an icon hint file, the largest
 * non-installer executable in a game or app folder, the shell's icon for the path, and finally a
 * drawn glyph tinted by category. GetNodeIcon runs this chain and keys each result with
 * BuildCacheKey. It keeps results in a shared dictionary guarded by a lock and also writes them
 * back to node.Icon. The extraction helpers swallow exceptions and return null so that the next
 * source gets tried. Icon handles from SHGetFileInfo are destroyed once they have been turned into
 * WPF bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace CosmosScanner
{
    public static class IconHelper
    {
        // ── Shell32 P/Invoke structures ───────────────────────────────────────
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            /// <summary>
            /// Set only when SHGFI_ICON is requested; the handle belongs to the caller, and
            /// GetShellIcon releases it with DestroyIcon.
            /// </summary>
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            /// <summary>
            /// The string is marshalled inline as a fixed 260-character buffer, so Marshal.SizeOf
            /// counts it in the size passed to SHGetFileInfo.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(
            string pszPath,
            uint dwFileAttributes,
            ref SHFILEINFO psfi,
            uint cbSizeFileInfo,
            uint uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        private const uint SHGFI_ICON = 0x000000100;
        /// <summary>
        /// This flag is zero, so OR-ing it into the flags changes nothing; the large icon is what
        /// the shell returns without the small-icon flag.
        /// </summary>
        private const uint SHGFI_LARGEICON = 0x000000000;
        /// <summary>
        /// Tells the shell to work from the attributes passed in instead of reading the path, so a
        /// path that does not exist still gets a generic icon.
        /// </summary>
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        // ── Icon cache (key → ImageSource) so we never extract twice ─────────
        private static readonly Dictionary<string, ImageSource> _cache =
            new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The lock guards only the dictionary and is not held during extraction. Two threads that
        /// miss on the same key may both extract, and the later write replaces the earlier one.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Returns the best icon for a DiskNode.
        /// Priority: icon hint → game exe icon → real shell icon → drawn fallback glyph.
        /// </summary>
        public static ImageSource GetNodeIcon(DiskNode node)
        {
            if (node == null) return null;
            // node.Icon acts as a per-node cache that skips both the key building and the lock.
            if (node.Icon != null) return node.Icon;

            string cacheKey = BuildCacheKey(node);

            lock (_lock)
            {
                if (_cache.TryGetValue(cacheKey, out ImageSource cached))
                {
                    node.Icon = cached;
                    return cached;
                }
            }

            ImageSource icon = null;

            // 1. Known icon hint path
            if (!string.IsNullOrEmpty(node.IconHintPath) && File.Exists(node.IconHintPath))
                icon = ExtractIconFromFile(node.IconHintPath);

            // 2. Game / app folder: pick the biggest EXE inside it (skip installers/helpers)
            if (icon == null && node.IsDirectory && !string.IsNullOrEmpty(node.FullPath)
                && Directory.Exists(node.FullPath))
            {
                // Only these three categories search for an executable; other folders go straight
                // to the shell icon.
                if (node.Category == NodeCategory.SteamGame
                    || node.Category == NodeCategory.GameHub
                    || node.Category == NodeCategory.AppFolder)
                {
                    string bestExe = FindBestExeInFolder(node.FullPath);
                    if (bestExe != null)
                        icon = ExtractIconFromFile(bestExe);
                }
            }

            // 3. Real shell icon for the path (works for files, system objects, etc.)
            if (icon == null && !string.IsNullOrEmpty(node.FullPath))
                icon = GetShellIcon(node.FullPath, node.IsDirectory);

            // 4. Drawn fallback — always non-null
            if (icon == null)
                icon = CreateCosmicFallbackIcon(node.Category);

            // A frozen image can be read from any thread, which lets the one cached instance be
            // handed to many nodes.
            if (icon != null && icon.CanFreeze)
                icon.Freeze();

            lock (_lock)
            {
                _cache[cacheKey] = icon;
            }

            node.Icon = icon;
            return icon;
        }

        /// <summary>
        /// Builds a prefixed key so that different sources never collide. Executables, icons and
        /// shortcuts are keyed by full path because each can carry its own picture. Other files
        /// share one key per extension, so "a.txt" and "b.TXT" both map to "ext:.txt" under the
        /// case-insensitive dictionary.
        /// </summary>
        private static string BuildCacheKey(DiskNode node)
        {
            if (!string.IsNullOrEmpty(node.IconHintPath))
                return "hint:" + node.IconHintPath;
            // Every other-bucket node shares one entry, whatever its path.
            if (node.IsOtherBucket)
                return "bucket";
            if (!string.IsNullOrEmpty(node.FullPath))
            {
                if (node.IsDirectory)
                    return "dir:" + node.FullPath;
                string ext = Path.GetExtension(node.FullPath);
                if (string.Equals(ext, ".exe", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ext, ".ico", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ext, ".lnk", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ext, ".url", StringComparison.OrdinalIgnoreCase))
                    return "file:" + node.FullPath;
                // A file with no extension gets an empty extension here, so all such files share
                // the key "ext:".
                return "ext:" + (ext ?? "none");
            }
            // Nodes without a path fall back to one shared entry per category.
            return "cat:" + node.Category.ToString();
        }

        // ── Game / app folder: find the main EXE ─────────────────────────────

        public static string FindBestExeInFolder(string folderPath)
        {
            try
            {
                var exes = Directory.GetFiles(folderPath, "*.exe", SearchOption.TopDirectoryOnly);
                string best = PickBestExe(exes);
                // A filtered match at the top level wins before any subfolder is scanned.
                if (best != null) return best;
                // If nothing passed filter anywhere, fall back to any exe
                string fallback = exes.FirstOrDefault();

                // One level deeper: first 12 subfolders
                var subDirs = Directory.GetDirectories(folderPath);
                // Only the first 12 subfolders, in the order GetDirectories returns them, are
                // scanned. The first subfolder with a passing executable wins, even if a later one
                // holds a larger file.
                foreach (var sub in subDirs.Take(12))
                {
                    try
                    {
                        var subExes = Directory.GetFiles(sub, "*.exe", SearchOption.TopDirectoryOnly);
                        best = PickBestExe(subExes);
                        if (best != null) return best;
                        // ?? keeps the earliest fallback found, so the top level takes priority
                        // over subfolders.
                        fallback = fallback ?? subExes.FirstOrDefault();
                    }
                    catch { }
                }
                return fallback;
            }
            catch { }
            // Reached when the root folder itself cannot be listed.
            return null;
        }

        private static string PickBestExe(string[] exes)
        {
            if (exes == null || exes.Length == 0) return null;

            // Prefer: not unins*, not crash*, not *redist*, largest file
            string best = null;
            long bestSize = -1;
            foreach (var exe in exes)
            {
                string name = Path.GetFileName(exe).ToLowerInvariant();
                // Names are matched as lowercase substrings. For example, among game.exe at 50 MB,
                // launcher.exe at 2 MB and unins000.exe, the uninstaller is dropped and game.exe
                // wins as the largest.
                if (name.Contains("unins") || name.Contains("setup") || name.Contains("crash")
                    || name.Contains("redist") || name.Contains("vcredist") || name.Contains("dxsetup")
                    || name.Contains("report") || name.Contains("updater") || name.Contains("helper"))
                    continue;
                try
                {
                    long sz = new FileInfo(exe).Length;
                    // The strict comparison keeps the earlier file when two sizes are equal.
                    if (sz > bestSize) { bestSize = sz; best = exe; }
                }
                catch { }
            }
            return best;
        }

        // ── Icon extraction ───────────────────────────────────────────────────

        /// <summary>Extract via Icon.ExtractAssociatedIcon, or load .ico files directly.</summary>
        public static ImageSource ExtractIconFromFile(string path)
        {
            try
            {
                Icon icon = null;

                // Load .ico files directly at 32x32
                if (path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                    icon = new Icon(path, 32, 32);
                else
                    icon = Icon.ExtractAssociatedIcon(path);

                if (icon != null)
                {
                    // The Icon is disposed after conversion, and the bitmap is frozen before it is
                    // returned. Any exception makes the method return null.
                    using (icon)
                    {
                        var bmp = Imaging.CreateBitmapSourceFromHIcon(
                            icon.Handle,
                            System.Windows.Int32Rect.Empty,
                            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                        bmp.Freeze();
                        return bmp;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>Use SHGetFileInfo — returns the icon Explorer shows.</summary>
        public static ImageSource GetShellIcon(string path, bool isDir)
        {
            try
            {
                var shfi = new SHFILEINFO();
                uint flags = SHGFI_ICON | SHGFI_LARGEICON;
                uint attr = isDir ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;

                // If path doesn't exist on disk use USEFILEATTRIBUTES to still get generic icon
                if (!File.Exists(path) && !Directory.Exists(path))
                    flags |= SHGFI_USEFILEATTRIBUTES;

                IntPtr res = SHGetFileInfo(path, attr, ref shfi, (uint)Marshal.SizeOf(shfi), flags);
                // A zero return value, or a call made without an icon handle, falls through to
                // null.
                if (res != IntPtr.Zero && shfi.hIcon != IntPtr.Zero)
                {
                    try
                    {
                        var bmp = Imaging.CreateBitmapSourceFromHIcon(
                            shfi.hIcon,
                            System.Windows.Int32Rect.Empty,
                            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                        bmp.Freeze();
                        return bmp;
                    }
                    finally
                    {
                        // Runs even if conversion throws, so the handle is released on every path
                        // once it has been obtained.
                        DestroyIcon(shfi.hIcon);
                    }
                }
            }
            catch { }
            return null;
        }

        // ── Cosmic drawn glyphs (last resort, always visible) ────────────────

        public static ImageSource CreateCosmicFallbackIcon(NodeCategory cat)
        {
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // The default red applies to every category not named below.
                Color baseColor = Color.FromRgb(0xDC, 0x26, 0x44);

                if (cat == NodeCategory.OtherBucket)
                    baseColor = Color.FromRgb(0x78, 0x32, 0x46);
                else if (cat == NodeCategory.SystemHub)
                    baseColor = Color.FromRgb(0xB9, 0x1C, 0x1C);
                else if (cat == NodeCategory.LargeFile)
                    baseColor = Color.FromRgb(0xFF, 0x5C, 0x7A);

                // An alpha of 45 out of 255 gives about 18% opacity, so the fill is a faint tint
                // of the border colour.
                var bg = new SolidColorBrush(Color.FromArgb(45, baseColor.R, baseColor.G, baseColor.B));
                var border = new Pen(new SolidColorBrush(baseColor), 1.5);
                // The square spans 2 to 30 on both axes, which leaves a 2-unit margin inside the
                // 32x32 bitmap; its corners have a radius of 7.
                dc.DrawRoundedRectangle(bg, border, new Rect(2, 2, 28, 28), 7, 7);

                // small centered dot accent
                dc.DrawEllipse(new SolidColorBrush(baseColor), null, new Point(16, 16), 5, 5);
            }

            // At 96 DPI one drawing unit maps to one pixel, so the glyph coordinates above match
            // the 32x32 pixel grid.
            var rtb = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }
    }
}
