using System;
using System.Collections.ObjectModel;

namespace FolderLocker
{
    /// <summary>What went into a vault, so the originals can be checked before removal.</summary>
    public sealed class SourceSnapshot
    {
        /// <summary>Folder the entries are relative to.</summary>
        public string SourceDirectory { get; set; }
        /// <summary>Total size of the files in bytes.</summary>
        public long TotalBytes { get; set; }
        /// <summary>Every file and subfolder below the folder.</summary>
        public ReadOnlyCollection<SnapshotEntry> Entries { get; set; }
        /// <summary>Download marker of the folder itself, or null.</summary>
        public byte[] RootDownloadZone { get; set; }
    }

    /// <summary>One file or subfolder of a snapshot.</summary>
    public sealed class SnapshotEntry
    {
        public string RelativePath { get; set; }
        public bool IsDirectory { get; set; }
        public long Length { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
        /// <summary>SHA-256 of the contents; null for folders and for a scan without hashing.</summary>
        public byte[] Sha256 { get; set; }
        /// <summary>Download marker, or null.</summary>
        public byte[] DownloadZone { get; set; }
    }
}
