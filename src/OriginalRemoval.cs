/*
 * Decides where the app may delete originals by itself, and deletes a locked folder's originals
 * only once they are proven to be what the vault holds. Remove first checks every listed file's
 * length, time, SHA-256 and download marker, every listed folder, and that nothing unlisted has
 * appeared; it then reports "Permanently removing…" once and deletes the files, the folders deepest
 * first, and last the folder itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace FolderLocker
{
	internal static class OriginalRemoval
	{
		/// <summary>
		/// Refuses a volume root, a system or profile folder or one that contains it, and the app's
		/// own folder. Folders inside the user profile are fine.
		/// </summary>
		internal static void ValidateAutomaticRemovalLocation(string folderPath)
		{
			string folder = Path.GetFullPath(folderPath);
			if (string.Equals(folder.TrimEnd('\\', '/'), Path.GetPathRoot(folder).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) throw new IOException("Choose a folder, not a whole drive. The app cannot remove the originals of a drive's root.");
			foreach (Environment.SpecialFolder special in Enum.GetValues(typeof(Environment.SpecialFolder)))
			{
				string system = Environment.GetFolderPath(special);
				if (!string.IsNullOrEmpty(system) && FolderLibrary.Contains(folder, system)) throw new IOException("This is a system or user profile folder, or it contains one: " + system + ". Choose a folder inside it instead.");
			}
			if (FolderLibrary.Contains(folder, AppDomain.CurrentDomain.BaseDirectory)) throw new IOException("This folder contains the app itself. Choose another folder.");
		}

		internal static void Remove(SourceSnapshot snapshot, CancellationToken token, Action<string> report)
		{
			string root = snapshot.SourceDirectory;
			report("Checking the originals against the saved vault…");
			var expected = snapshot.Entries.ToDictionary(x => x.RelativePath, StringComparer.OrdinalIgnoreCase);
			List<SnapshotEntry> current = VaultEngine.Scan(root, token);
			if (current.Count != expected.Count) throw Changed(root);
			foreach (SnapshotEntry item in current)
			{
				token.ThrowIfCancellationRequested(); SnapshotEntry listed;
				if (!expected.TryGetValue(item.RelativePath, out listed) || item.IsDirectory != listed.IsDirectory || !DownloadMetadata.Equal(item.DownloadZone, listed.DownloadZone)) throw Changed(Path.Combine(root, item.RelativePath));
				if (!item.IsDirectory && (item.Length != listed.Length || item.LastWriteTimeUtc != listed.LastWriteTimeUtc || listed.Sha256 == null || !VaultEngine.EqualBytes(Hash(Path.Combine(root, item.RelativePath)), listed.Sha256))) throw Changed(Path.Combine(root, item.RelativePath));
			}
			report("Permanently removing the readable originals…");
			foreach (SnapshotEntry file in snapshot.Entries.Where(x => !x.IsDirectory)) Delete(Path.Combine(root, file.RelativePath), false);
			// A subfolder's path is always longer than its parent's, so longest first is deepest first.
			foreach (SnapshotEntry folder in snapshot.Entries.Where(x => x.IsDirectory).OrderByDescending(x => x.RelativePath.Length)) Delete(Path.Combine(root, folder.RelativePath), true);
			Delete(root, true);
		}

		private static void Delete(string path, bool isDirectory)
		{
			FileAttributes attributes = File.GetAttributes(path);
			if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
			if (isDirectory) Directory.Delete(path); else File.Delete(path);
		}

		private static byte[] Hash(string path)
		{
			using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var sha = SHA256.Create()) return sha.ComputeHash(input);
		}

		private static IOException Changed(string path) { return new IOException("The folder changed after it was saved in the vault, so the originals were kept. Use Lock & hide now to save the changes: " + path); }
	}
}
