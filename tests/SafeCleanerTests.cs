/*
 * Checks in one call that SafeCleaner.ExecuteClean deletes only what checked items select: a
 * checked item with only Paths has its folder emptied, one with SpecificFiles loses just those
 * files, and an unchecked item is left alone. TestFolder sizes files by length, so the freed total
 * is the sum of those lengths.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CosmosScanner.Tests
{
    public class SafeCleanerTests
    {
        [Fact]
        public void ExecuteClean_EmptiesCheckedFolders_DeletesSpecificFiles_LeavesUncheckedAlone()
        {
            using (TestFolder t = new TestFolder())
            {
                t.File("cache/a.bin", 3000);
                t.File("cache/nested/b.bin", 2000);
                string kept = t.File("unchecked/keep.bin", 500);
                string oldZip = t.File("downloads/old.zip", 700);
                string newZip = t.File("downloads/new.zip", 900);

                List<CleanTargetItem> items = new List<CleanTargetItem>
                {
                    new CleanTargetItem { IsChecked = true, Paths = new List<string> { t.PathOf("cache") } },
                    new CleanTargetItem { IsChecked = false, Paths = new List<string> { t.PathOf("unchecked") } },
                    new CleanTargetItem
                    {
                        IsChecked = true,
                        Paths = new List<string> { t.PathOf("downloads") },
                        SpecificFiles = new List<string> { oldZip }
                    }
                };

                List<string> touched;
                long freed = SafeCleaner.ExecuteClean(items, out touched);

                // 5700 = 3000 + 2000 from the whole cache tree, nested folder included, plus 700
                // for old.zip; new.zip and keep.bin add nothing.
                Assert.Equal(3000 + 2000 + 700, freed);
                // The cache folder itself stays; only its contents go.
                Assert.Empty(Directory.GetFileSystemEntries(t.PathOf("cache")));
                Assert.True(File.Exists(kept));
                Assert.False(File.Exists(oldZip));
                Assert.True(File.Exists(newZip));
                // touched holds the paths of checked items in item order, without the unchecked
                // one.
                Assert.Equal(new[] { t.PathOf("cache"), t.PathOf("downloads") }, touched);
            }
        }
    }
}
