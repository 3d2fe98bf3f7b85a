using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CosmosScanner.Tests
{
    public class DiskScannerEngineTests
    {
        private const long MB = TestFolder.MB;

        [Fact]
        public void Scan_BuildsSizedSortedTree_WithHiddenFiles_NoLinks_AndFileLists()
        {
            using (TestFolder t = new TestFolder())
            {
                t.File("big.bin", 200 * MB, daysOld: 60);
                t.File("small.txt", 10);
                t.File(".hidden", 5);
                t.File("sub/mid.bin", 2 * MB);
                t.File("sub/deep/tiny.txt", 100);
                Directory.CreateSymbolicLink(t.PathOf("link"), t.PathOf("sub"));

                DiskScannerEngine engine = new DiskScannerEngine();
                List<ScanProgressInfo> progress = new List<ScanProgressInfo>();
                DiskNode root = engine.Scan(t.Root, CancellationToken.None, progress.Add);

                Assert.Equal(t.Root, root.FullPath);
                Assert.Equal(NodeCategory.Root, root.Category);
                Assert.Equal(200 * MB + 2 * MB + 115, root.SizeBytes);
                Assert.Equal(5, root.FileCount);
                Assert.Equal(2, root.FolderCount);
                Assert.Equal(new[] { "big.bin", "sub" }, root.Children.Select(c => c.Name));

                DiskNode big = root.Children[0];
                Assert.Equal(NodeCategory.LargeFile, big.Category);
                Assert.Same(root, big.Parent);
                DiskNode sub = root.Children[1];
                Assert.Equal(NodeCategory.Folder, sub.Category);
                Assert.Equal(2 * MB + 100, sub.SizeBytes);
                Assert.Equal(new[] { "mid.bin", "deep" }, sub.Children.Select(c => c.Name));
                Assert.Empty(sub.Children[1].Children);

                Assert.Equal(new[] { big }, engine.TopLargeFiles);
                Assert.Equal(new[] { sub.Children[0] }, engine.RecentLargeFiles);
                Assert.Equal(t.Root, progress[0].CurrentPath);
            }
        }

        [Fact]
        public void Scan_ReturnsNull_WhenCancelled()
        {
            using (TestFolder t = new TestFolder())
            {
                t.File("a/file.bin", 10);
                CancellationTokenSource cts = new CancellationTokenSource();
                cts.Cancel();

                Assert.Null(new DiskScannerEngine().Scan(t.Root, cts.Token, info => { }));
            }
        }

        [Fact]
        public void BuildSmartCosmicTree_GroupsDriveLikeLayout_WithoutCountingTwice()
        {
            using (TestFolder t = new TestFolder())
            {
                t.File("Program Files (x86)/Steam/steamapps/common/GameA/a.pak", 60 * MB);
                t.File("SteamLibrary/steamapps/common/GameC/c.pak", 65 * MB);
                t.File("Program Files/Epic Games/Fortnite/f.pak", 70 * MB);
                t.File("Program Files/AppX/app.dll", 60 * MB);
                t.File("Windows/System32/kernel.dll", 80 * MB);
                t.File("pagefile.sys", 100 * MB);
                t.File("Users/Alice/Documents/doc.bin", 60 * MB);
                t.File("Loose/data.bin", 60 * MB);
                t.File("Tiny/t.bin", 20 * MB);

                DiskNode raw = new DiskScannerEngine().Scan(t.Root, CancellationToken.None, info => { });
                long rawSteamFolder = raw.Children.First(c => c.Name == "Program Files (x86)").SizeBytes;
                DiskNode smart = DiskScannerEngine.BuildSmartCosmicTree(raw, 50 * MB);

                Assert.Equal(NodeCategory.SmartRoot, smart.Category);
                Assert.Equal(raw.SizeBytes, smart.SizeBytes);
                Assert.Equal(raw.SizeBytes, smart.Children.Sum(c => c.SizeBytes));
                Assert.Equal(rawSteamFolder, raw.Children.First(c => c.Name == "Program Files (x86)").SizeBytes);

                DiskNode steam = smart.Children.Single(c => c.Category == NodeCategory.SteamHub);
                Assert.True(steam.IsVirtualGroup);
                Assert.Equal("", steam.FullPath);
                Assert.Equal(new[] { "GameC", "GameA" }, steam.Children.Select(c => c.Name));
                Assert.All(steam.Children, g => Assert.Equal(NodeCategory.SteamGame, g.Category));
                Assert.All(steam.Children, g => Assert.Same(steam, g.Parent));

                DiskNode epic = smart.Children.Single(c => c.Category == NodeCategory.GameHub);
                Assert.Equal(t.PathOf("Program Files/Epic Games"), epic.FullPath);
                Assert.Equal("Fortnite", epic.Children.Single().Name);

                DiskNode system = smart.Children.Single(c => c.Category == NodeCategory.SystemHub);
                Assert.Equal(new[] { "pagefile.sys", "Windows" }, system.Children.Select(c => c.Name));
                Assert.Empty(system.Children[0].Children);

                DiskNode users = smart.Children.Single(c => c.Category == NodeCategory.UserHub);
                Assert.Equal("Alice", users.Children.Single().Name);

                DiskNode programs = smart.Children.Single(c => c.Category == NodeCategory.ProgramsRoot);
                DiskNode app = programs.Children.Single();
                Assert.Equal("AppX", app.Name);
                Assert.Equal(NodeCategory.AppFolder, app.Category);

                Assert.Equal(NodeCategory.Folder, smart.Children.Single(c => c.Name == "Loose").Category);
                DiskNode other = smart.Children.Single(c => c.IsOtherBucket);
                Assert.Equal(20 * MB, other.SizeBytes);
                Assert.Equal("Tiny", other.Children.Single().Name);
                Assert.Null(DiskScannerEngine.FindSteamExePath());
            }
        }

        [Fact]
        public void RemoveDeletedPathIncremental_SubtractsFromAncestors_AndDropsListedFiles()
        {
            using (TestFolder t = new TestFolder())
            {
                t.File("a/b/new.bin", 3 * MB);
                t.File("a/keep.bin", 2 * MB);

                DiskScannerEngine engine = new DiskScannerEngine();
                DiskNode root = engine.Scan(t.Root, CancellationToken.None, info => { });
                engine.RemoveDeletedPathIncremental(root, t.PathOf("a/b"));

                DiskNode a = root.Children.Single();
                Assert.Equal(2 * MB, a.SizeBytes);
                Assert.Equal(2 * MB, root.SizeBytes);
                Assert.Equal(1, root.FileCount);
                Assert.Equal(1, root.FolderCount);
                Assert.Equal(new[] { "keep.bin" }, a.Children.Select(c => c.Name));
                Assert.Equal(new[] { "keep.bin" }, engine.RecentLargeFiles.Select(f => f.Name));
            }
        }

        [Fact]
        public void RescanSubtreeIncremental_ReplacesSubtree_CorrectsAncestors_IgnoresOutsidePaths()
        {
            using (TestFolder t = new TestFolder())
            {
                t.File("a/b/old.bin", 3 * MB);
                t.File("c/other.bin", 1 * MB);

                DiskScannerEngine engine = new DiskScannerEngine();
                DiskNode root = engine.Scan(t.Root, CancellationToken.None, info => { });
                File.Delete(t.PathOf("a/b/old.bin"));
                t.File("a/b/fresh/new.bin", 5 * MB);

                // «fresh» не было в дереве: пересканируется ближайшая известная папка a/b
                engine.RescanSubtreeIncremental(root, t.PathOf("a/b/fresh"), CancellationToken.None);

                DiskNode a = root.Children[0];
                Assert.Equal("a", a.Name);
                Assert.Equal(5 * MB, a.SizeBytes);
                Assert.Equal(6 * MB, root.SizeBytes);
                Assert.Equal(2, root.FileCount);
                Assert.Equal(4, root.FolderCount);
                Assert.Equal("fresh", a.Children.Single().Children.Single().Name);
                Assert.Equal(new[] { "new.bin", "other.bin" }, engine.RecentLargeFiles.Select(f => f.Name).OrderBy(n => n));

                t.File("c/later.bin", 1 * MB);
                engine.RescanSubtreeIncremental(root, Path.Combine(Path.GetTempPath(), "elsewhere"), CancellationToken.None);
                Assert.Equal(6 * MB, root.SizeBytes);

                // Прерванное пересканирование оставляет папку и её предков как были
                CancellationTokenSource cts = new CancellationTokenSource();
                cts.Cancel();
                engine.RescanSubtreeIncremental(root, t.PathOf("a"), cts.Token);
                Assert.Equal(5 * MB, a.SizeBytes);
                Assert.Equal(6 * MB, root.SizeBytes);
                Assert.Equal(4, root.FolderCount);
                Assert.Equal("fresh", a.Children.Single().Children.Single().Name);
            }
        }
    }
}
