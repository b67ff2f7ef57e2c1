namespace FolderLocker
{
    /// <summary>Outcome of a vault operation.</summary>
    public sealed class VaultResult
    {
        /// <summary>Path of the vault file.</summary>
        public string VaultPath { get; internal set; }
        /// <summary>Output directory.</summary>
        public string OutputDirectory { get; internal set; }
        /// <summary>Number of files.</summary>
        public int FileCount { get; internal set; }
        /// <summary>Total size in bytes.</summary>
        public long TotalBytes { get; internal set; }
        /// <summary>Source snapshot.</summary>
        public SourceSnapshot SourceSnapshot { get; internal set; }
    }
}
