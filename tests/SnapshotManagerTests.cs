/*
 * Saves a snapshot of a scanned tree, adds 3 MB under one branch, rescans and applies the stored
 * snapshot. It then checks that the growth shows on the changed folder and on each ancestor up to
 * the root, while the unchanged sibling has no delta.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace CosmosScanner.Tests
{
    public class SnapshotManagerTests
    {
        private const long MB = TestFolder.MB;

        [Fact]
        public void NextScan_ShowsGrowthOfFolderAndAncestors_SinceSavedSnapshot()
        {
            using (TestFolder data = new TestFolder())
            using (TestFolder t = new TestFolder())
            {
                // LocalApplicationData на Linux — это XDG_DATA_HOME, если папка существует
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data.Root);
                t.File("grow/inner/a.bin", 2 * MB);
                t.File("same/b.bin", 2 * MB);

                DiskScannerEngine engine = new DiskScannerEngine();
                DiskNode first = engine.Scan(t.Root, CancellationToken.None, info => { });
                SnapshotManager.SaveSnapshot(t.Root, first);

                t.File("grow/inner/c.bin", 3 * MB);
                DiskNode second = engine.Scan(t.Root, CancellationToken.None, info => { });
                // The trailing separator checks that the lookup still finds the snapshot saved
                // under t.Root.
                SnapshotData prev = SnapshotManager.LoadPrevious(t.Root + Path.DirectorySeparatorChar);
                SnapshotManager.ApplyDeltas(second, prev);

                // The saved Timestamp must fall within the last five minutes of local time.
                Assert.InRange(prev.Timestamp, DateTime.Now.AddMinutes(-5), DateTime.Now);
                // Index 0 is taken to be grow; the Name assert below confirms that order.
                DiskNode grow = second.Children[0];
                DiskNode inner = grow.Children[0];
                DiskNode same = second.Children[1];
                Assert.Equal("grow", grow.Name);
                foreach (DiskNode grown in new[] { second, grow, inner })
                {
                    Assert.True(grown.HasDelta);
                    // Each level reports exactly the 3 MB of c.bin, since nothing else changed.
                    Assert.Equal(3 * MB, grown.DeltaBytes);
                }
                Assert.False(same.HasDelta);
                // A path with no saved snapshot yields null.
                Assert.Null(SnapshotManager.LoadPrevious(t.PathOf("never-scanned")));
            }
        }
    }
}
