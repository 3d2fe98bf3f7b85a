/*
 * Holds the data model for a scan. DiskNode forms a tree in which each node points to its Parent
 * and owns its Children list. ScanProgressInfo is a snapshot of the running totals and the path
 * currently being read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace CosmosScanner
{
    public enum NodeCategory
    {
        Drive,
        SmartRoot,
        SteamHub,
        SteamGame,
        GameHub,
        SystemHub,
        UserHub,
        ProgramsRoot,
        AppFolder,
        Folder,
        LargeFile,
        OtherBucket,
        Root
    }

    /// <summary>
    /// Узел просканированного дерева: папка, крупный файл или виртуальная группа.
    /// </summary>
    public class DiskNode
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string FullPath { get; set; }
        public long SizeBytes { get; set; }
        public long DeltaBytes { get; set; }
        public bool HasDelta { get; set; }
        public bool IsDirectory { get; set; }
        public NodeCategory Category { get; set; }
        public DiskNode Parent { get; set; }
        /// <summary>
        /// The list is get-only and created with the node, so it is never null; children are added
        /// to it rather than the list being replaced.
        /// </summary>
        public List<DiskNode> Children { get; } = new List<DiskNode>();
        public long FileCount { get; set; }
        public long FolderCount { get; set; }
        public bool IsOtherBucket { get; set; }
        public bool IsVirtualGroup { get; set; }
        public bool IsExpanded { get; set; }
        public DateTime LastModified { get; set; }
        public string IconHintPath { get; set; }
        public ImageSource Icon { get; set; }

        public double PercentOfParent
        {
            // A root node, or a parent of zero or negative size, gives 100 and so avoids dividing
            // by zero; otherwise a 250-byte node under a 1000-byte parent gives 25.0.
            get { return Parent == null || Parent.SizeBytes <= 0 ? 100.0 : 100.0 * SizeBytes / Parent.SizeBytes; }
        }
    }

    public class ScanProgressInfo
    {
        public long TotalBytesScanned { get; set; }
        public long FilesScanned { get; set; }
        public long FoldersScanned { get; set; }
        public string CurrentPath { get; set; }
    }
}
