using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CosmosScanner
{
    /// <summary>
    /// Снимок прошлого сканирования: когда он сделан и размеры папок по полному пути.
    /// </summary>
    public class SnapshotData
    {
        public DateTime Timestamp { get; set; }
        public Dictionary<string, long> Sizes { get; set; } = new Dictionary<string, long>();
    }

    /// <summary>
    /// Хранит снимок каждой просканированной папки (JSON в LocalAppData\RennedexScanner)
    /// и отмечает, что выросло или уменьшилось с прошлого раза.
    /// </summary>
    public static class SnapshotManager
    {
        private const int SavedDepth = 4;
        private const long DeltaThresholdBytes = 1024L * 1024;

        public static void SaveSnapshot(string scanPath, DiskNode root)
        {
            try
            {
                SnapshotData data = new SnapshotData { Timestamp = DateTime.Now };
                CollectSizes(root, 0, data.Sizes);

                string file = GetSnapshotFile(scanPath);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                string temp = file + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(data));
                File.Move(temp, file, true);
            }
            catch { }
        }

        public static SnapshotData LoadPrevious(string scanPath)
        {
            try
            {
                string file = GetSnapshotFile(scanPath);
                if (!File.Exists(file)) return null;
                return JsonSerializer.Deserialize<SnapshotData>(File.ReadAllText(file));
            }
            catch
            {
                return null;
            }
        }

        public static void ApplyDeltas(DiskNode root, SnapshotData prev)
        {
            long before;
            bool known = prev.Sizes.TryGetValue(root.FullPath, out before);
            root.DeltaBytes = known ? root.SizeBytes - before : 0;
            root.HasDelta = known && Math.Abs(root.DeltaBytes) >= DeltaThresholdBytes;

            for (int i = 0; i < root.Children.Count; i++)
            {
                ApplyDeltas(root.Children[i], prev);
            }
        }

        private static void CollectSizes(DiskNode node, int depth, Dictionary<string, long> sizes)
        {
            if (!node.IsDirectory || depth > SavedDepth) return;
            sizes[node.FullPath] = node.SizeBytes;
            for (int i = 0; i < node.Children.Count; i++)
            {
                CollectSizes(node.Children[i], depth + 1, sizes);
            }
        }

        // Один файл на папку: ключ — полный путь без завершающего разделителя, без учёта регистра
        private static string GetSnapshotFile(string scanPath)
        {
            string key = Path.GetFullPath(scanPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RennedexScanner");
            return Path.Combine(folder, "snapshot_" + hash.Substring(0, 16) + ".json");
        }
    }
}
