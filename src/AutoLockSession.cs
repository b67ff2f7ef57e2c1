/*
 * Ties one unlocked folder to a session that holds an exclusive lock file and a read-only pin on
 * its vault, and keeps the password only in a read-only SecureString. Unlock and Attach resolve
 * the vault, take both locks and verify the password before anything is restored. Relock either
 * resumes an interrupted removal from its saved checkpoint, or writes a new vault beside the old
 * one, swaps it in with Commit, verifies it and removes the originals. Every state change goes
 * through the persist callback so the saved record always points at a usable vault. Complete
 * closes the session, so a session relocks at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FolderLocker
{
	// Keeps an unlocked folder registered in one app window. The exclusive file
	// lock prevents a second window from attempting an unsafe concurrent removal.
	internal sealed class AutoLockSession : IDisposable
	{
		/// <summary>
		/// Decoded only inside WithPassword and cleared by Dispose.
		/// </summary>
		private readonly SecureString secret = new SecureString();
		private readonly Action persist;
		private readonly ManagedFolder record;
		/// <summary>
		/// Opened with no sharing, so a second session on the same vault fails to open it, and
		/// deleted automatically when disposed.
		/// </summary>
		private FileStream sessionLock;
		/// <summary>
		/// Held open with read-only sharing so the vault cannot be written, moved or deleted by
		/// others while the session lives.
		/// </summary>
		private FileStream vaultPin;
		private bool disposed;

		private AutoLockSession(ManagedFolder record, string password, Action persist)
		{
			this.record = record; this.persist = persist;
			foreach (char c in password) secret.AppendChar(c); secret.MakeReadOnly();
		}

		public bool IsLocked { get { return !record.IsOpen; } }
		public string VaultPath { get { return record.VaultPath; } }
		public string OutputDirectory { get { return record.FolderPath; } }
		public string LatestSavedVaultPath { get { return record.LatestSavedVaultPath; } }

		internal static AutoLockSession Unlock(string vault, string output, string password, CancellationToken token, IProgress<VaultProgress> progress)
		{
			// Builds a throwaway record whose saved and latest paths are equal, with a no-op
			// persist, so nothing from this overload is saved.
			var legacy = new ManagedFolder { VaultPath = Path.GetFullPath(vault), FolderPath = Path.GetFullPath(output), LatestSavedVaultPath = Path.GetFullPath(vault), IsOpen = true };
			return Unlock(legacy, password, () => { }, token, progress);
		}

		internal static AutoLockSession Unlock(ManagedFolder record, string password, Action persist, CancellationToken token, IProgress<VaultProgress> progress)
		{
			var session = Attach(record, password, persist, token, progress);
			try
			{
				// The stage path is saved as soon as the engine reports it, so an interrupted
				// restore leaves a record that Relock refuses to save over.
				VaultEngine.RestoreManaged(session.VaultPath, session.OutputDirectory, password, token, progress, stage => { record.RestoreStagePath = stage; persist(); });
				record.RestoreStagePath = null;
				return session;
			}
			catch { session.Dispose(); throw; }
		}

		// Registers the lock WITHOUT restoring; the caller decides how the folder
		// is restored.
		internal static AutoLockSession Attach(ManagedFolder record, string password, Action persist, CancellationToken token, IProgress<VaultProgress> progress)
		{
			token.ThrowIfCancellationRequested();
			OriginalRemoval.ValidateAutomaticRemovalLocation(record.FolderPath);
			var session = new AutoLockSession(record, password, persist);
			try
			{
				// If the vault was found at a recovery or latest-saved path instead, the record is
				// repointed and saved before any lock is taken.
				string resolved = ResolveVault(record);
				if (!string.Equals(resolved, record.VaultPath, StringComparison.OrdinalIgnoreCase))
				{
					record.VaultPath = resolved;
					record.LatestSavedVaultPath = resolved;
					persist();
				}

				string sessionId;
				using (var sha = SHA256.Create())
				    sessionId = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(record.VaultPath.ToUpperInvariant()))).Replace("-", "").Substring(0, 24);
				string lockPath = Path.Combine(Path.GetDirectoryName(record.VaultPath), ".flh-session-" + sessionId + ".lock");
				try
				{
				    session.sessionLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
				}
				catch (IOException e)
				{
				    throw new IOException("This vault is already managed by another app window, or its location is not writable.", e);
				}
				session.vaultPin = OpenPin(record.VaultPath);

				// Prove the vault opens with the password BEFORE anything is restored
				// over the folder.
				VaultEngine.Verify(record.VaultPath, password, token, progress);
				// Runs after the pin is open, so the identity belongs to the exact file held for
				// the rest of the session.
				if (record.Checkpoint != null && Identity(record.VaultPath) != record.Checkpoint.VaultIdentity) throw new IOException("The full saved vault for the interrupted removal could not be identified. Keep all recovery vaults and remaining files.");
				return session;
			}
			catch { session.Dispose(); throw; }
		}

		internal static string ResolveVault(ManagedFolder record)
		{
			// Tries the latest saved copy first, then the main path, then the recovery copies,
			// skipping blanks and case-insensitive duplicates; while a checkpoint exists, only a
			// file with the recorded identity is accepted.
			foreach (string candidate in new[] { record.LatestSavedVaultPath, record.VaultPath }.Concat(record.RecoveryPaths ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
				if (File.Exists(candidate) && (record.Checkpoint == null || Identity(candidate) == record.Checkpoint.VaultIdentity)) return Path.GetFullPath(candidate);
			throw new IOException("The saved vault is unavailable. Reconnect its drive and keep all encrypted recovery files.");
		}

		public void Relock(CancellationToken token, IProgress<VaultProgress> progress)
		{
			// An already locked folder returns before the disposed check, so calling Relock again
			// after Complete is harmless.
			if (IsLocked) return; CheckDisposed(); token.ThrowIfCancellationRequested();
			// A checkpoint means the full vault was saved before deletion began, so no new vault
			// is written; only the remaining originals are removed.
			if (record.Checkpoint != null)
			{
				WithPassword(password => {
					if (Identity(VaultPath) != record.Checkpoint.VaultIdentity) throw new IOException("The saved full vault does not match the removal checkpoint.");
					VaultEngine.Verify(VaultPath, password, token, progress);
					// A missing folder whose parent still exists means the earlier removal
					// finished, so only the record is completed.
					if (!Directory.Exists(OutputDirectory))
					{
						if (!Directory.Exists(Path.GetDirectoryName(OutputDirectory)) || File.Exists(OutputDirectory)) throw new IOException("The unlocked folder's drive is unavailable or its path changed.");
						Complete(); return;
					}
					// Removes only what the checkpoint lists and what is still present, after
					// RemainingSnapshot confirms nothing changed.
					RemoveVerified(RemainingSnapshot(record.Checkpoint.ToSnapshot(), token), token, progress);
				});
				return;
			}
			if (!string.IsNullOrEmpty(record.RestoreStagePath) && Directory.Exists(record.RestoreStagePath))
				throw new IOException("An incomplete restore remains at " + record.RestoreStagePath + ". It was not saved over the full vault. Use Remove from app to restore the full saved copy into a NEW folder, and review the partial folder separately.");
			// With no folder to save, the existing vault is verified, hidden and the record closed
			// without writing a new vault.
			if (!Directory.Exists(OutputDirectory))
			{
				if (!Directory.Exists(Path.GetDirectoryName(OutputDirectory)) || File.Exists(OutputDirectory)) throw new IOException("The unlocked folder's drive is unavailable or its path changed. Reconnect it before relocking.");
				WithPassword(password => {
				    VaultEngine.Verify(VaultPath, password, token, progress);
				    Hide(VaultPath);
				    Complete();
				});
				return;
			}
			WithPassword(password => {
				// The new vault is written under a hidden temporary name beside the current one
				// and recorded as latest and as a recovery path before Commit, so an interrupted
				// swap still leaves ResolveVault a complete copy to find.
				string candidate = Path.Combine(Path.GetDirectoryName(VaultPath), ".flh-relock-" + Guid.NewGuid().ToString("N") + ".flhv");
				var result = VaultEngine.Create(OutputDirectory, candidate, password, token, progress); Hide(candidate); record.LatestSavedVaultPath = candidate;
				record.RecoveryPaths.Add(candidate); persist(); token.ThrowIfCancellationRequested(); Commit(candidate);
				// Verifies the vault now at VaultPath, which is the committed new one, and removes
				// only the entries captured in the snapshot that Create recorded.
				VaultEngine.Verify(VaultPath, password, token, progress); RemoveVerified(result.SourceSnapshot, token, progress);
			});
		}

		internal void RelockSnapshot(SourceSnapshot snapshot, CancellationToken token, IProgress<VaultProgress> progress)
		{
			WithPassword(password => {
				VaultEngine.Verify(VaultPath, password, token, progress);
				RemoveVerified(snapshot, token, progress);
			});
		}

		private void RemoveVerified(SourceSnapshot snapshot, CancellationToken token, IProgress<VaultProgress> progress)
		{
			Hide(VaultPath);
			// The checkpoint is saved exactly when removal reports a message starting "Permanently
			// removing", so it pairs the snapshot with the vault identity just before irreversible
			// deletes; other messages are forwarded as progress 95 of 100.
			OriginalRemoval.Remove(snapshot, token, message => { if (message.StartsWith("Permanently removing", StringComparison.Ordinal)) { record.Checkpoint = RemovalCheckpoint.From(snapshot, Identity(VaultPath)); persist(); } if (progress != null) progress.Report(new VaultProgress(message, 95, 100)); });
			Complete();
			if (progress != null) progress.Report(new VaultProgress("Folder locked and hidden. Changes saved.", 100, 100));
		}

		// Restores in-memory state if persist() fails, so a transient save error
		// cannot lose the fact that the folder is unlocked or locked - callers can
		// retry the relock safely on both sides.
		private void Complete()
		{
			// The three flags are captured first so they can be put back if the first save fails.
			bool wasOpen = record.IsOpen;
			bool wasStayUnlocked = record.StayUnlocked;
			RemovalCheckpoint wasCheckpoint = record.Checkpoint;

			record.IsOpen = false;
			record.StayUnlocked = false;
			record.Checkpoint = null;
			record.LastError = null;
			record.RestoreStagePath = null;
			try { persist(); }
			catch
			{
				record.IsOpen = wasOpen;
				record.StayUnlocked = wasStayUnlocked;
				record.Checkpoint = wasCheckpoint;
				throw;
			}

			// Only after the locked state is saved are the pin and lock file released and the
			// extra recovery copies deleted; copies that cannot be deleted stay in the list, and a
			// failing second save is ignored because the locked state is already stored.
			Dispose();
			var remaining = new List<string>();
			foreach (string recovery in record.RecoveryPaths.Distinct(StringComparer.OrdinalIgnoreCase)) if (!string.Equals(recovery, VaultPath, StringComparison.OrdinalIgnoreCase)) try { if (File.Exists(recovery)) File.Delete(recovery); } catch (IOException) { remaining.Add(recovery); } catch (UnauthorizedAccessException) { remaining.Add(recovery); }
			record.RecoveryPaths = remaining; record.LatestSavedVaultPath = VaultPath;
			try { persist(); }
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}

		private void Commit(string candidate)
		{
			// The name for the displaced vault is recorded and saved before any move, so a crash
			// mid-swap leaves that file listed as a recovery copy.
			string saved = VaultPath; string previous = saved + ".previous-" + Guid.NewGuid().ToString("N") + ".flhv";
			record.RecoveryPaths.Add(previous); persist();
			// The pin is released first because its read-only sharing would block renaming the
			// vault.
			if (vaultPin != null) { vaultPin.Dispose(); vaultPin = null; }
			bool movedCurrent = false;
			try
			{
				File.Move(saved, previous); movedCurrent = true; Hide(previous);
				// The candidate leaves the recovery list only after it sits at the main path and
				// is pinned again.
				File.Move(candidate, saved); Hide(saved); vaultPin = OpenPin(saved); record.LatestSavedVaultPath = saved; record.RecoveryPaths.Remove(candidate); persist();
			}
			catch
			{
				// Roll the current vault back into place and re-pin it so a later
				// Relock Now can retry.
				if (movedCurrent && !File.Exists(saved) && File.Exists(previous))
				{
				    try { File.Move(previous, saved); }
				    catch (IOException) { }
				    catch (UnauthorizedAccessException) { }
				}
				if (File.Exists(saved))
				{
				    try { vaultPin = OpenPin(saved); }
				    catch (IOException) { }
				    catch (UnauthorizedAccessException) { }
				}
				throw;
			}
		}
		private static SourceSnapshot RemainingSnapshot(SourceSnapshot snapshot, CancellationToken token)
		{
			// Rechecks after a partial removal: every item still in the folder must match a
			// checkpoint entry by path, directory flag, length and download marker. Example:
			// checkpoint a.txt of 10 bytes and b.txt of 20, with only b.txt left at 20 bytes,
			// gives a snapshot holding just b.txt; b.txt at 21 bytes throws.
			var expected = snapshot.Entries.ToDictionary(x => x.RelativePath, StringComparer.OrdinalIgnoreCase);
			var current = new List<SnapshotEntry>(); SnapshotEntry previous;
			foreach (var item in VaultEngine.Scan(snapshot.SourceDirectory, token))
				if (!expected.TryGetValue(item.RelativePath, out previous) || item.IsDirectory != previous.IsDirectory || item.Length != previous.Length || !DownloadMetadata.Equal(item.DownloadZone, previous.DownloadZone)) throw new IOException("Remaining files changed after a partial removal. The full saved vault was kept. Use Remove from app to restore it to a NEW folder, then combine any leftover changes yourself.");
				else current.Add(previous);
			return new SourceSnapshot { SourceDirectory = snapshot.SourceDirectory, TotalBytes = snapshot.TotalBytes, Entries = current.AsReadOnly(), RootDownloadZone = snapshot.RootDownloadZone };
		}

		internal static string Identity(string path)
		{
			// Hash of the 64-byte vault header together with the file length.
			using (var f = OpenPin(path)) using (var sha = SHA256.Create())
			{
				// The buffer holds the first 64 bytes of the file followed by the 8-byte length;
				// the loop repeats because Read may return fewer bytes than asked, and a file
				// shorter than 64 bytes throws.
				var header = new byte[72]; int read = 0;
				while (read < 64) { int n = f.Read(header, read, 64 - read); if (n <= 0) break; read += n; }
				if (read != 64) throw new InvalidDataException("The saved vault header is incomplete.");
				Buffer.BlockCopy(BitConverter.GetBytes(f.Length), 0, header, 64, 8);
				return Convert.ToBase64String(sha.ComputeHash(header));
			}
		}

		internal static void Hide(string path) { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); }
		private static FileStream OpenPin(string path) { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
		private void CheckDisposed() { if (disposed) throw new ObjectDisposedException(nameof(AutoLockSession)); }
		/// <summary>
		/// The decoded BSTR is zeroed and freed in finally even when the action throws;
		/// CheckDisposed blocks use after the secret was disposed.
		/// </summary>
		private void WithPassword(Action<string> action)
		{
			CheckDisposed();
			IntPtr bstr = Marshal.SecureStringToBSTR(secret);
			try { action(Marshal.PtrToStringBSTR(bstr)); }
			finally { Marshal.ZeroFreeBSTR(bstr); }
		}
		public void Dispose()
		{
			// Safe to call twice; disposing the lock stream also deletes the lock file.
			if (disposed) return; disposed = true;
			if (vaultPin != null) vaultPin.Dispose();
			if (sessionLock != null) sessionLock.Dispose();
			secret.Dispose();
		}
	}
}
