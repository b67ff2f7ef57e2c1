/*
 * Keeps the managed-folder list in a per-user XML file sealed with ProtectedData, and holds an
 * exclusive lock file so only one instance edits it. Each public operation first checks its record
 * or locations. It then updates the in-memory record and calls Save before or after the vault
 * work, so an interruption leaves a state that Relock or RemoveFromApp can resume from. Running
 * AutoLockSession objects are kept by folder Id. They are added when a folder is unlocked or
 * attached for relocking, and removed once relocking succeeds, the folder is set to stay unlocked,
 * or it leaves the library. Failures store their message in LastError and are saved on a
 * best-effort basis.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Linq;

namespace FolderLocker
{
    /// <summary>
    /// Owns the library lock for its whole lifetime. Dispose ends every session and releases the
    /// lock.
    /// </summary>
    sealed class FolderLibrary : IDisposable
    {
        /// <summary>
        /// Passed to both Protect and Unprotect, so the library file only opens under the same
        /// Windows user with this same value.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("FolderLockerHider.Library.v1");
        readonly string path;
        /// <summary>
        /// Opened with FileShare.None from construction until Dispose, so a second instance on the
        /// same path fails to open it. DeleteOnClose removes the file once it is released.
        /// </summary>
        readonly FileStream libraryLock;
        readonly LibraryData data;
        /// <summary>
        /// Live sessions keyed by folder Id. A record that is open but has no entry here was left
        /// open by an earlier run, which is why Relock then asks for a password.
        /// </summary>
        readonly Dictionary<string, AutoLockSession> sessions = new Dictionary<string, AutoLockSession>();
        /// <summary>
        /// Read-only view over the live list: callers see later changes but cannot add or remove
        /// records through it.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<ManagedFolder> Folders 
        { 
            get { return data.Folders.AsReadOnly(); } 
        }
        public bool HasOpenFolders { get { return data.Folders.Any(x => x.IsOpen); } }
        public bool HasAutomaticLockFolders { get { return data.Folders.Any(x => x.RequiresAutomaticLock); } }
        public bool HasSession(ManagedFolder folder) { return sessions.ContainsKey(folder.Id); }
        public string SettingsPath { get { return path; } }
        public static FolderLibrary OpenDefault()
        {
            return new FolderLibrary(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FolderLockerHider", "library.dat"));
        }
        /// <summary>
        /// Takes the lock before reading, so two instances never load and save the same file. Any
        /// load or validation failure disposes the lock before rethrowing, so a rejected library is
        /// not left locked.
        /// </summary>
        public FolderLibrary(string settingsPath)
        {
            path = Path.GetFullPath(settingsPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try
            { libraryLock = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose); }
            catch (IOException caught)
            { throw new IOException("This folder library is already open in another app window. Use that window or close it first.", caught); }
            try
            {
                // A missing file yields a new LibraryData, which must still pass the checks below.
                // Nothing is written until the first Save.
                data = File.Exists(path) ? ReadData() : new LibraryData();
                if (data.Version != 1 || data.Folders == null || data.Folders.Count > 1000)
                { throw new InvalidDataException("The folder library format is unsupported."); }
                // Ids are compared without case, so two records differing only in letter case
                // count as duplicates and the whole load fails rather than dropping one.
                var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var folder in data.Folders)
                {
                    if (string.IsNullOrEmpty(folder.Id) || !ids.Add(folder.Id) || string.IsNullOrWhiteSpace(folder.VaultPath) || string.IsNullOrWhiteSpace(folder.FolderPath))
                    { throw new InvalidDataException("The folder library contains an invalid record. Keep library.dat and your vaults for recovery."); }
                    folder.RecoveryPaths = folder.RecoveryPaths ?? new List<string>();
                    // A closed folder cannot stay unlocked, so a stale StayUnlocked flag is
                    // cleared in memory on load.
                    if (!folder.IsOpen) { folder.StayUnlocked = false; }
                    if (folder.Checkpoint != null && (folder.Checkpoint.Entries == null || folder.Checkpoint.Entries.Count > 4096))
                    { throw new InvalidDataException("The folder library contains an invalid recovery checkpoint."); }
                }
            }
            catch { libraryLock.Dispose(); throw; }
        }
        /// <summary>
        /// The size is checked before the bytes are read, so an oversized file is rejected without
        /// loading it. Decryption and parsing failures are all wrapped in one IOException, the file
        /// itself is left untouched, and the decrypted bytes are zeroed in finally even on failure.
        /// </summary>
        LibraryData ReadData()
        {
            var file = new FileInfo(path);
            if (file.Length > 33554432L) { throw new InvalidDataException("The folder library is too large."); }
            byte[] plain = null;
            try
            {
                plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                using (var input = new MemoryStream(plain, false))
                using (var reader = XmlDictionaryReader.CreateTextReader(input, new XmlDictionaryReaderQuotas
                {
                    MaxDepth = 48, MaxStringContentLength = 32768,
                    MaxArrayLength = 33554432, MaxBytesPerRead = 4096, MaxNameTableCharCount = 16384
                }))
                { return (LibraryData)Serializer().ReadObject(reader); }
            }
            catch (Exception caught)
            { throw new IOException("The saved folder library could not be read. It has not been reset. Keep your vaults and library.dat; use the same Windows user account.", caught); }
            finally { if (plain != null) { Array.Clear(plain, 0, plain.Length); } }
        }

        /// <summary>
        /// Writes a uniquely named temporary file and flushes it to disk, then swaps it into place
        /// with File.Replace, or Move on the first save, so the existing library is never left
        /// half-written. The plaintext buffer is cleared and any leftover temporary file deleted
        /// whether or not the swap succeeded.
        /// </summary>
        internal void Save()
        {
            byte[] document = null;
            string temporary = path + ".new-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var memory = new MemoryStream())
                { Serializer().WriteObject(memory, data); document = memory.ToArray(); }
                // Checked on the plaintext before sealing. An exception here leaves the previous
                // file in place, and callers undo their in-memory change.
                if (document.Length > 33554432) { throw new IOException("The protected folder library exceeds its 32 MB recovery-metadata limit. No originals were removed."); }
                byte[] sealedDocument = ProtectedData.Protect(document, Entropy, DataProtectionScope.CurrentUser);
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(sealedDocument, 0, sealedDocument.Length); output.Flush(true); }
                if (File.Exists(path)) { File.Replace(temporary, path, null); }
                else { File.Move(temporary, path); }
            }
            finally
            {
                if (document != null) { Array.Clear(document, 0, document.Length); }
                if (File.Exists(temporary)) { File.Delete(temporary); }
            }
        }
        /// <summary>
        /// A new serializer is built on each call. The item limit bounds how many objects one read
        /// or write may touch.
        /// </summary>
        static DataContractSerializer Serializer()
        { return new DataContractSerializer(typeof(LibraryData), new DataContractSerializerSettings { MaxItemsInObjectGraph = 1000000 }); }
        /// <summary>
        /// Normalizes the path first because stored VaultPath values are full paths. The match
        /// ignores case.
        /// </summary>
        public ManagedFolder FindVault(string vaultPath)
        {
            string full = Path.GetFullPath(vaultPath);
            return data.Folders.FirstOrDefault(x => string.Equals(x.VaultPath, full, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Expects full paths. Rejects a vault inside or equal to its own folder, reuse of an
        /// existing vault path, a folder nested in or containing another managed folder, a vault
        /// inside another managed folder, and a folder that contains another vault. For example,
        /// managing C:\A\B fails when C:\A is already managed.
        /// </summary>
        void ValidateLocations(string vaultPath, string folderPath)
        {
            if (data.Folders.Count >= 1000) { throw new IOException("The library supports up to 1,000 managed folders."); }
            OriginalRemoval.ValidateAutomaticRemovalLocation(folderPath);
            if (Contains(folderPath, vaultPath)) { throw new IOException("Save the vault outside the folder it protects."); }
            foreach (var folder in data.Folders)
            {
                if (string.Equals(folder.VaultPath, vaultPath, StringComparison.OrdinalIgnoreCase) || Contains(folder.FolderPath, folderPath)
                    || Contains(folderPath, folder.FolderPath) || Contains(folder.FolderPath, vaultPath) || Contains(folderPath, folder.VaultPath))
                { throw new IOException("This folder or vault overlaps an existing managed folder. Use separate folders and vault locations."); }
            }
        }

        /// <summary>
        /// True when child equals parent or lies beneath it, ignoring case and trailing separators.
        /// Appending the separator before StartsWith stops sibling prefixes from matching: C:\Data
        /// contains C:\Data\x and C:\Data\, but not C:\Database.
        /// </summary>
        internal static bool Contains(string parent, string child)
        {
            var left = parent.TrimEnd('\\', '/');
            var right = child.TrimEnd('\\', '/');
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase)
                || child.StartsWith(left + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Order matters here. The vault is created before the record exists, and the record is
        /// saved before any original is touched. Only then does the session relock the snapshot
        /// taken during creation. If saving fails, the record is dropped from memory. If relocking
        /// fails, the record stays open with its session still registered and LastError saved, so
        /// Relock can resume without the password.
        /// </summary>
        public ManagedFolder AddAndLock(string source, string vault, string password, System.Threading.CancellationToken token, IProgress<VaultProgress> progress)
        {
            // A drive root keeps its separator: D: alone would name the drive's current folder.
            source = Path.GetFullPath(source); if (Path.GetDirectoryName(source) != null) { source = source.TrimEnd('\\', '/'); } vault = Path.GetFullPath(vault);
            ValidateLocations(vault, source);
            // The scan counts files and subfolders combined. More than 4,096 is refused before any
            // vault is written.
            if (VaultEngine.Scan(source, token).Count > 4096) { throw new IOException("Managed folders support up to 4,096 files and subfolders combined."); }
            VaultResult result = VaultEngine.Create(source, vault, password, token, progress);
            // Marked open because the original folder stays in place until the relock below
            // completes.
            var record = new ManagedFolder { Name = Path.GetFileName(source), FolderPath = source, VaultPath = vault, LatestSavedVaultPath = vault, IsOpen = true };
            data.Folders.Add(record);
            try { Save(); }
            catch { data.Folders.Remove(record); throw; }
            var session = AutoLockSession.Attach(record, password, Save, token, progress);
            sessions.Add(record.Id, session);
            try { session.RelockSnapshot(result.SourceSnapshot, token, progress); sessions.Remove(record.Id); }
            catch (Exception caught) { record.LastError = caught.Message; TrySave(); throw; }
            return record;
        }

        /// <summary>
        /// Registers an existing vault as locked. The password is only verified and nothing is
        /// unpacked. The target folder must not exist yet, since Unlock later requires that
        /// location to be absent.
        /// </summary>
        public ManagedFolder ImportVault(string vault, string folder, string password, System.Threading.CancellationToken token, IProgress<VaultProgress> progress)
        {
            vault = Path.GetFullPath(vault); folder = Path.GetFullPath(folder).TrimEnd('\\', '/');
            ValidateLocations(vault, folder);
            if (Directory.Exists(folder) || File.Exists(folder)) { throw new IOException("Choose a new folder for temporary unlocking."); }
            VaultEngine.Verify(vault, password, token, progress);
            AutoLockSession.Hide(vault);
            var record = new ManagedFolder { Name = Path.GetFileNameWithoutExtension(vault), VaultPath = vault, FolderPath = folder, LatestSavedVaultPath = vault };
            data.Folders.Add(record);
            try { Save(); }
            catch { data.Folders.Remove(record); throw; }
            return record;
        }

        /// <summary>
        /// The record is saved as open, with an interruption message, before any files are written.
        /// A crash mid-unlock therefore shows up on the next start as an open folder needing
        /// Relock.
        /// </summary>
        public void Unlock(ManagedFolder record, string password, System.Threading.CancellationToken token, IProgress<VaultProgress> progress, bool stayUnlocked = false)
        {
            RequireRecord(record);
            if (record.IsOpen) { throw new IOException("This folder is already unlocked or needs recovery. Use Lock now to relock it."); }
            if (Directory.Exists(record.FolderPath) || File.Exists(record.FolderPath)) { throw new IOException("The temporary unlock location already exists. Move that folder somewhere safe first; existing files are never overwritten."); }
            record.IsOpen = true; record.StayUnlocked = false; record.LastError = "Unlock was interrupted. Review this folder before continuing.";
            try { Save(); }
            catch { record.IsOpen = false; record.LastError = null; throw; }
            AutoLockSession session = null;
            try
            {
                session = AutoLockSession.Unlock(record, password, Save, token, progress);
                sessions.Add(record.Id, session); record.LastError = null; record.RestoreStagePath = null; Save();
                if (stayUnlocked) { KeepUnlocked(record); }
            }
            catch (Exception caught)
            {
                // A session that never reached the dictionary is disposed here. One already
                // registered is kept so a later Relock can reuse it.
                if (session != null && !sessions.ContainsKey(record.Id)) { session.Dispose(); }
                // Rolls the record back to locked only when no session was created and nothing is
                // on disk: no folder, no restore stage, and a reachable parent directory, so an
                // unplugged drive is not mistaken for a clean state. Otherwise the record stays
                // open with the error.
                if (session == null && !Directory.Exists(record.FolderPath) && (record.RestoreStagePath == null || !Directory.Exists(record.RestoreStagePath)) && Directory.Exists(Path.GetDirectoryName(record.FolderPath))) { record.IsOpen = false; record.LastError = null; record.RestoreStagePath = null; }
                else { record.LastError = caught.Message; }
                TrySave(); throw;
            }
        }

        /// <summary>
        /// Saves the flag first and only then ends the session, so a failed save leaves automatic
        /// relocking in place.
        /// </summary>
        public void KeepUnlocked(ManagedFolder record)
        {
            RequireRecord(record);
            if (!record.IsOpen || record.Checkpoint != null || record.RestoreStagePath != null)
            { throw new IOException("Stay unlocked requires a complete, readable folder. Finish recovery before changing its protection mode."); }
            if (!Directory.Exists(record.FolderPath)) { throw new DirectoryNotFoundException("Reconnect the drive containing the readable folder before choosing Stay unlocked."); }
            bool previous = record.StayUnlocked; record.StayUnlocked = true;
            try { Save(); }
            catch { record.StayUnlocked = previous; throw; }
            AutoLockSession session;
            if (sessions.TryGetValue(record.Id, out session)) { session.Dispose(); sessions.Remove(record.Id); }
        }

        /// <summary>
        /// For a closed record, only the vault is hidden again. An open record without a live
        /// session needs the password to attach a new one. On failure the session stays registered
        /// and the error is saved.
        /// </summary>
        public void Relock(ManagedFolder record, string recoveryPassword, System.Threading.CancellationToken token, IProgress<VaultProgress> progress)
        {
            RequireRecord(record);
            if (!record.IsOpen) { AutoLockSession.Hide(record.VaultPath); return; }
            AutoLockSession session;
            if (!sessions.TryGetValue(record.Id, out session))
            {
                if (string.IsNullOrEmpty(recoveryPassword)) { throw new IOException("Enter this folder's password to resume protection after the app was interrupted."); }
                session = AutoLockSession.Attach(record, recoveryPassword, Save, token, progress);
                sessions.Add(record.Id, session);
            }
            try { session.Relock(token, progress); sessions.Remove(record.Id); }
            catch (Exception caught) { record.LastError = caught.Message; TrySave(); throw; }
        }

        /// <summary>
        /// Checks the password against the vault before changing anything. A complete, readable
        /// unlocked folder is kept where it is. Otherwise the vault is restored into
        /// permanentFolder, which must not overlap the vault or other managed locations. The record
        /// is removed and saved last.
        /// </summary>
        public string RemoveFromApp(ManagedFolder record, string password, string permanentFolder, System.Threading.CancellationToken token, IProgress<VaultProgress> progress)
        {
            RequireRecord(record);
            AutoLockSession session; sessions.TryGetValue(record.Id, out session);
            string vault = AutoLockSession.ResolveVault(record);
            VaultEngine.Verify(vault, password, token, progress);
            string visible;
            if (record.IsOpen && record.Checkpoint == null && record.RestoreStagePath == null && Directory.Exists(record.FolderPath)) { visible = record.FolderPath; }
            else
            {
                visible = Path.GetFullPath(permanentFolder);
                if (Contains(visible, vault)) { throw new IOException("The permanently unlocked folder must be separate from its encrypted vault."); }
                foreach (ManagedFolder other in data.Folders.Where(x => x.Id != record.Id))
                { if (Contains(other.FolderPath, visible) || Contains(visible, other.FolderPath) || Contains(visible, other.VaultPath)) { throw new IOException("Choose a permanent folder outside other managed folders."); } }
                VaultEngine.Restore(vault, visible, password, token, progress);
            }
            // Clears only the read-only attribute on the visible folder and keeps its other
            // attributes.
            var attributes = File.GetAttributes(visible); File.SetAttributes(visible, attributes & ~FileAttributes.ReadOnly);
            int previous = data.Folders.IndexOf(record); data.Folders.RemoveAt(previous);
            // On save failure the record is reinserted at its old index, so list order is
            // unchanged.
            try { Save(); }
            catch (Exception caught) { data.Folders.Insert(previous, record); throw new IOException("The permanently unlocked files are at " + visible + ", but saving removal from the library failed. The record was retained; review both locations before retrying.", caught); }
            // The session is disposed only after the removal is saved, so a failed save keeps
            // automatic locking.
            if (session != null) { session.Dispose(); sessions.Remove(record.Id); }
            return visible;
        }

        /// <summary>
        /// Rejects null and any record not found in this library's list, such as one from another
        /// instance.
        /// </summary>
        void RequireRecord(ManagedFolder record)
        {
            if (record == null || !data.Folders.Contains(record)) { throw new IOException("Select a managed folder from the library."); }
        }
        /// <summary>
        /// Used after a failure so that the original exception is the one that propagates. Only IO
        /// and access errors from Save are swallowed.
        /// </summary>
        void TrySave() { try { Save(); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        /// <summary>
        /// Ends sessions before releasing the lock, so no session is still running once another
        /// instance can open the library.
        /// </summary>
        public void Dispose()
        {
            foreach (var session in sessions.Values) { session.Dispose(); } sessions.Clear(); libraryLock.Dispose();
        }
    }
}
