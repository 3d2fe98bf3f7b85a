/*
 * Scans the current user's cache, temp and recycle-bin locations and then deletes what the user
 * keeps checked. Analyze measures each candidate location and wraps it in a CleanTargetItem,
 * dropping any below a size threshold, and returns the list largest first. The UI may change
 * IsChecked on those items before the same list goes to ExecuteClean. ExecuteClean picks one of
 * three deletion paths per item: emptying the recycle bin through shell32, deleting listed files,
 * or clearing folder contents recursively. Every file-system error is swallowed, so both methods
 * report only what actually succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CosmosScanner
{
    /// <summary>
    /// Пункт безопасной очистки. Поля IsRecycleBin и IsSafeDefault отделяют корзину Windows от обычного кэша
    /// и задают, отмечен ли пункт по умолчанию.
    /// </summary>
    public class CleanTargetItem
    {
        /// <summary>
        /// Stable key for the group, such as "recycle" or "win_temp"; ExecuteClean never reads it.
        /// </summary>
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Folders that existed during analysis. ExecuteClean clears their contents, or only
        /// reports them as touched when SpecificFiles is non-empty.
        /// </summary>
        public List<string> Paths { get; set; } = new List<string>();
        /// <summary>
        /// When non-empty, ExecuteClean deletes only these files and leaves everything else in
        /// Paths alone.
        /// </summary>
        public List<string> SpecificFiles { get; set; } = new List<string>();
        /// <summary>
        /// Size measured during Analyze, used for sorting; ExecuteClean measures freed bytes
        /// itself.
        /// </summary>
        public long SizeBytes { get; set; }
        /// <summary>
        /// The user's current selection, starting equal to IsSafeDefault. ExecuteClean skips any
        /// item where this is false.
        /// </summary>
        public bool IsChecked { get; set; }
        /// <summary>
        /// Routes the item to the shell empty-bin call instead of file deletion; Paths stays empty
        /// for it.
        /// </summary>
        public bool IsRecycleBin { get; set; }
        public bool IsSafeDefault { get; set; }
        public ImageSource? Icon { get; set; }
    }

    /// <summary>
    /// Поиск и очистка кэшей, временных файлов и корзины Windows.
    /// </summary>
    public static class SafeCleaner
    {
        /// <summary>
        /// Managed mirror of the shell's recycle-bin query structure; cbSize must hold its
        /// marshalled size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHQUERYRBINFO
        {
            public int cbSize;
            public long i64Size;
            public long i64NumItems;
        }

        /// <summary>
        /// A null root path asks about the recycle bins of all drives together, which is how both
        /// calls below use it.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHQueryRecycleBin")]
        private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHEmptyRecycleBin")]
        private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);

        /// <summary>
        /// Combined in ExecuteClean so emptying runs silently, with no confirmation dialog,
        /// progress window or sound.
        /// </summary>
        private const uint SHERB_NOCONFIRMATION = 0x00000001;
        private const uint SHERB_NOPROGRESSUI  = 0x00000002;
        private const uint SHERB_NOSOUND        = 0x00000004;

        /// <summary>
        /// Builds the candidate list one group at a time. A group whose folders are missing or too
        /// small is left out, so the result can be empty.
        /// </summary>
        public static List<CleanTargetItem> Analyze()
        {
            List<CleanTargetItem> list = new List<CleanTargetItem>();
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            long recycleBytes = GetRecycleBinSize();
            // The bin is offered only above 1 MiB, so a nearly empty bin does not clutter the
            // list.
            if (recycleBytes > 1L * 1024 * 1024)
                list.Add(new CleanTargetItem
                {
                    Id = "recycle", Title = "Корзина Windows",
                    Description = "Уже удалённые вами файлы, которые всё ещё занимают место",
                    SizeBytes = recycleBytes, IsChecked = true, IsRecycleBin = true, IsSafeDefault = true,
                    Icon = IconHelper.CreateCosmicFallbackIcon(NodeCategory.SystemHub)
                });

            // Checked by default because the cache is rebuilt on demand; AddFolderGroup adds it
            // only if these folders total at least 5 MiB.
            AddFolderGroup(list, "nvidia_cache", "Кэш шейдеров NVIDIA (DXCache / GLCache)",
                "Безопасно пересоздастся при запуске игр, часто копит гигабайты старых шейдеров",
                new[] { Path.Combine(localApp, "NVIDIA\\DXCache"), Path.Combine(localApp, "NVIDIA\\GLCache"), Path.Combine(localApp, "NVIDIA Corporation\\NV_Cache") },
                true);

            AddFolderGroup(list, "amd_dx_cache", "Кэш шейдеров DirectX / AMD", "Старый кэш графических шейдеров",
                new[] { Path.Combine(localApp, "D3DSCache"), Path.Combine(localApp, "AMD\\DxCache") }, true);

            // The client's own folders are known only through its executable, so without it both
            // of its groups are skipped.
            string? steamExe = DiskScannerEngine.FindSteamExePath();
            if (!string.IsNullOrEmpty(steamExe))
            {
                string steamDir = Path.GetDirectoryName(steamExe)!;
                AddFolderGroup(list, "steam_temp", "Временные загрузки и HTTP-кэш Steam",
                    "Незавершённые загрузки и кэш магазина Steam (игры не затрагиваются)",
                    new[] { Path.Combine(steamDir, "steamapps\\downloading"), Path.Combine(steamDir, "appcache\\httpcache") },
                    true, steamExe);
                // Passes false, so this group starts unchecked and not marked safe by default.
                AddFolderGroup(list, "steam_shader", "Кэш шейдеров Steam (shadercache)",
                    "Шейдеры игр Steam (пересоберутся заново для активных игр)",
                    new[] { Path.Combine(steamDir, "steamapps\\shadercache") }, false, steamExe);
            }

            // Covers both the per-user temp folder and the system temp folder; files that are
            // locked stay behind during cleaning.
            AddFolderGroup(list, "win_temp", "Временные файлы Windows (Temp)",
                "Остатки установщиков и временные рабочие файлы программ",
                new[] { Path.GetTempPath(), @"C:\Windows\Temp" }, true);

            AddFolderGroup(list, "wu_cache", "Кэш загруженных обновлений Windows",
                "Скачанные пакеты обновлений Windows (SoftwareDistribution\\Download)",
                new[] { @"C:\Windows\SoftwareDistribution\Download" }, true);

            string tgTdata = Path.Combine(roaming, "Telegram Desktop\\tdata");
            if (Directory.Exists(tgTdata))
            {
                List<string> tgPaths = new List<string>();
                // Only user_data* subfolders are collected. If enumeration fails the array is
                // empty, and AddFolderGroup then measures 0 bytes and adds nothing.
                try { foreach (var d in Directory.GetDirectories(tgTdata, "user_data*")) tgPaths.Add(d); } catch { }
                string tgExe = Path.Combine(roaming, "Telegram Desktop\\Telegram.exe");
                AddFolderGroup(list, "tg_cache", "Медиа-кэш Telegram Desktop",
                    "Картинки, видео и кружочки из чатов (остаются в облаке Telegram)",
                    tgPaths.ToArray(), true, File.Exists(tgExe) ? tgExe : null);
            }

            // May be null, in which case AddFolderGroup falls back to the shell icon of the first
            // found folder.
            string? discordExe = FindDiscordExe(localApp);
            AddFolderGroup(list, "discord_cache", "Кэш Discord",
                "Кэшированные картинки, гифки и файлы интерфейса Discord",
                new[] { Path.Combine(roaming, "discord\\Cache"), Path.Combine(roaming, "discord\\Code Cache") }, true, discordExe);

            AddFolderGroup(list, "browser_cache", "Кэш браузеров (Chrome / Edge / Yandex / Opera)",
                "Веб-кэш сайтов (пароли, вкладки и история НЕ удаляются)",
                new[]
                {
                    Path.Combine(localApp, @"Google\Chrome\User Data\Default\Cache"),
                    Path.Combine(localApp, @"Microsoft\Edge\User Data\Default\Cache"),
                    Path.Combine(localApp, @"Yandex\YandexBrowser\User Data\Default\Cache"),
                    Path.Combine(localApp, @"Opera Software\Opera Stable\Cache")
                }, true);

            // Unlike the folder groups, this item lists individual files, so ExecuteClean deletes
            // only them and never clears Downloads itself.
            string downloads = Path.Combine(profile, "Downloads");
            if (Directory.Exists(downloads))
            {
                List<string> oldInstallers = new List<string>();
                long oldSize = 0;
                // Files whose last write is at least 30 days before now count as old.
                DateTime cutoff = DateTime.Now.AddDays(-30);
                try
                {
                    foreach (var f in Directory.GetFiles(downloads))
                    {
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        // The extension is lower-cased first, so ".EXE" also matches.
                        if (ext == ".exe" || ext == ".msi" || ext == ".zip" || ext == ".rar" || ext == ".7z" || ext == ".iso")
                        {
                            try
                            {
                                FileInfo fi = new FileInfo(f);
                                // Each file must be old and at least 5 MiB. An unreadable file is
                                // skipped without cancelling the scan.
                                if (fi.LastWriteTime < cutoff && fi.Length >= 5L * 1024 * 1024)
                                {
                                    oldInstallers.Add(f);
                                    oldSize += fi.Length;
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
                // The group appears only if the qualifying files total 20 MiB or more. Three 8 MiB
                // installers (24 MiB) are listed; two (16 MiB) are not.
                if (oldSize >= 20L * 1024 * 1024)
                    list.Add(new CleanTargetItem
                    {
                        Id = "old_downloads",
                        Title = $"Старые архивы и установщики в Загрузках ({oldInstallers.Count} шт.)",
                        Description = "Файлы .exe/.zip/.rar/.iso старше 30 дней (отметьте вручную при желании)",
                        Paths = new List<string> { downloads },
                        SpecificFiles = oldInstallers,
                        SizeBytes = oldSize,
                        IsChecked = false, IsSafeDefault = false,
                        Icon = IconHelper.GetShellIcon(downloads, true)
                    });
            }

            // Sorted by SizeBytes in descending order, so the biggest saving is shown first.
            list.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));
            return list;
        }

        private static string? FindDiscordExe(string localApp)
        {
            string stub = Path.Combine(localApp, "Discord");
            string updateExe = Path.Combine(stub, "Update.exe");
            return File.Exists(updateExe) ? updateExe : null;
        }

        /// <summary>
        /// Keeps only the paths that exist and sums their sizes. The group is added only if that
        /// sum reaches 5 MiB. iconHint, when it is an existing file, supplies the icon.
        /// </summary>
        private static void AddFolderGroup(List<CleanTargetItem> list, string id, string title, string desc, string[] paths, bool checkedByDefault, string? iconHint = null)
        {
            List<string> found = new List<string>();
            long size = 0;
            for (int i = 0; i < paths.Length; i++)
            {
                if (!string.IsNullOrEmpty(paths[i]) && Directory.Exists(paths[i]))
                {
                    found.Add(paths[i]);
                    size += MeasureDirQuick(paths[i]);
                }
            }
            // Passing this check means size is at least 5 MiB, which only found folders can add,
            // so found[0] below always exists.
            if (size < 5L * 1024 * 1024) return;

            ImageSource icon = !string.IsNullOrEmpty(iconHint) && File.Exists(iconHint)
                ? IconHelper.ExtractIconFromFile(iconHint) : IconHelper.GetShellIcon(found[0], true);
            list.Add(new CleanTargetItem
            {
                Id = id, Title = title, Description = desc, Paths = found, SizeBytes = size,
                IsChecked = checkedByDefault, IsSafeDefault = checkedByDefault, Icon = icon
            });
        }

        /// <summary>
        /// Adds up file lengths under the whole tree. Any error leaves a partial total rather than
        /// failing, so the result is an estimate.
        /// </summary>
        private static long MeasureDirQuick(string dir)
        {
            long total = 0;
            try
            {
                // AttributesToSkip = 0 includes hidden and system files; IgnoreInaccessible skips
                // protected subfolders instead of throwing.
                foreach (var f in Directory.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0, IgnoreInaccessible = true }))
                {
                    try { total += new FileInfo(f).Length; } catch { }
                }
            }
            catch { }
            return total;
        }

        /// <summary>
        /// Returns the total bytes across all bins, or 0 if the shell call fails or throws.
        /// </summary>
        private static long GetRecycleBinSize()
        {
            try
            {
                SHQUERYRBINFO info = new SHQUERYRBINFO();
                // The shell checks this size field, so it must be set before the call.
                info.cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO));
                int hr = SHQueryRecycleBin(null, ref info);
                // Zero is S_OK; any other HRESULT falls through to 0.
                if (hr == 0) return info.i64Size;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Очищает отмеченные цели. Возвращает число освобождённых байт.
        /// </summary>
        public static long ExecuteClean(List<CleanTargetItem> selected, out List<string> touchedFolders)
        {
            // Bytes are counted only for deletions that succeeded. touchedFolders collects each
            // folder the run worked in, for the caller.
            long freed = 0;
            touchedFolders = new List<string>();

            for (int i = 0; i < selected.Count; i++)
            {
                CleanTargetItem item = selected[i];
                // Items the user unchecked are skipped, so the caller can pass the whole Analyze
                // list.
                if (!item.IsChecked) continue;

                if (item.IsRecycleBin)
                {
                    // The shell call reports no byte count, so the freed amount is the bin size
                    // before minus the size after, clamped at 0 in case the bin grows meanwhile.
                    long before = GetRecycleBinSize();
                    try { SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND); }
                    catch { }
                    long after = GetRecycleBinSize();
                    freed += Math.Max(0L, before - after);
                    continue;
                }

                // File-list items: each length is read before Delete, and a file that is already
                // gone adds nothing.
                if (item.SpecificFiles.Count > 0)
                {
                    for (int k = 0; k < item.SpecificFiles.Count; k++)
                    {
                        try
                        {
                            FileInfo fi = new FileInfo(item.SpecificFiles[k]);
                            long sz = fi.Exists ? fi.Length : 0;
                            if (fi.Exists) { fi.Delete(); freed += sz; }
                        }
                        catch { }
                    }
                    // Only the parent folders are reported; their other contents are left
                    // untouched.
                    for (int p = 0; p < item.Paths.Count; p++) touchedFolders.Add(item.Paths[p]);
                    continue;
                }

                // Folder items: a folder removed since analysis is skipped, and the root folder
                // itself is kept while only its contents go.
                for (int j = 0; j < item.Paths.Count; j++)
                {
                    string dir = item.Paths[j];
                    if (!Directory.Exists(dir)) continue;
                    freed += ClearDirectoryContentsSafe(dir);
                    touchedFolders.Add(dir);
                }
            }
            return freed;
        }

        /// <summary>
        /// Deletes files first and then recurses into subfolders, returning the bytes deleted. A
        /// locked file or folder is skipped, and the root directory is never removed.
        /// </summary>
        private static long ClearDirectoryContentsSafe(string dir)
        {
            long freed = 0;
            try
            {
                string[] files = Directory.GetFiles(dir);
                for (int i = 0; i < files.Length; i++)
                {
                    try
                    {
                        FileInfo fi = new FileInfo(files[i]);
                        long sz = fi.Length;
                        // Resetting attributes lets read-only files be deleted; the length is read
                        // beforehand so it can still be counted.
                        fi.Attributes = FileAttributes.Normal;
                        fi.Delete();
                        freed += sz;
                    }
                    catch { }
                }
                // Subfolders are cleared depth-first, so each one is empty, where possible, by the
                // time its own Delete runs.
                string[] subs = Directory.GetDirectories(dir);
                for (int i = 0; i < subs.Length; i++)
                {
                    freed += ClearDirectoryContentsSafe(subs[i]);
                    // Удаляется только опустевший каталог: если в нём остались заблокированные файлы, удаление не удастся.
                    try { Directory.Delete(subs[i], false); } catch { }
                }
            }
            catch { }
            return freed;
        }
    }
}
