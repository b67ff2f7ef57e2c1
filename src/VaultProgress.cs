namespace FolderLocker
{
    /// <summary>Progress of a vault operation.</summary>
    public sealed class VaultProgress
    {
        private readonly long completed;

        public VaultProgress(string message, long completed, long total)
        {
            Message = message; this.completed = completed; TotalBytes = total;
        }

        /// <summary>Text shown in the footer.</summary>
        public string Message { get; private set; }
        /// <summary>Total amount; zero or less when unknown.</summary>
        public long TotalBytes { get; private set; }
        /// <summary>Completed as a share of the total, 0 when the total is unknown.</summary>
        public int Percent { get { return TotalBytes <= 0 ? 0 : (int)(completed * 100 / TotalBytes); } }
    }
}
