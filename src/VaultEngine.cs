/*
 * Writes, verifies and restores the encrypted vault file. A vault starts with a 64-byte header
 * (magic, version, PBKDF2 iteration count, salt, IV) and a 32-byte password check, followed by the
 * AES-256 encryption of the manifest and contents: every entry's path, kind, length, time and
 * download marker, then each file's bytes and SHA-256. An HMAC-SHA256 tag over all that precedes
 * it ends the file. Both keys come from PBKDF2-SHA256 over the password and the vault's own salt.
 * Create writes a temporary file and moves it into place; Restore checks the whole file first, then
 * writes into a staging folder that is renamed into place, so nothing existing is overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FolderLocker
{
	internal static class VaultEngine
	{
		private static readonly byte[] Magic = Encoding.ASCII.GetBytes("FLHVAULT");
		private const int Version = 1, Iterations = 200000, HeaderBytes = 64, CheckBytes = 32, TagBytes = 32;

		/// <summary>
		/// Lists every file and subfolder below the directory, each folder before its contents, in
		/// ordinal order, with lengths, times and download markers but no hashes.
		/// </summary>
		internal static List<SnapshotEntry> Scan(string directory, CancellationToken token)
		{
			var entries = new List<SnapshotEntry>(); string root = Path.GetFullPath(directory);
			ScanInto(root, root, entries, token);
			return entries;
		}

		private static void ScanInto(string root, string folder, List<SnapshotEntry> entries, CancellationToken token)
		{
			foreach (string path in Directory.GetFileSystemEntries(folder).OrderBy(x => x, StringComparer.Ordinal))
			{
				token.ThrowIfCancellationRequested();
				var info = new FileInfo(path);
				// A link or junction leads outside the folder, where removal must never reach.
				if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Links and junctions inside the folder are not supported. The originals were kept: " + path);
				bool isDirectory = (info.Attributes & FileAttributes.Directory) != 0;
				entries.Add(new SnapshotEntry { RelativePath = path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar), IsDirectory = isDirectory, Length = isDirectory ? 0 : info.Length, LastWriteTimeUtc = info.LastWriteTimeUtc, DownloadZone = DownloadMetadata.Read(path) });
				if (isDirectory) ScanInto(root, path, entries, token);
			}
		}

		/// <summary>
		/// Encrypts the folder into a temporary file beside the vault, then moves it into place. The
		/// snapshot lists exactly what went in: a file that changed since the scan stops the vault.
		/// </summary>
		internal static VaultResult Create(string sourceDirectory, string vaultPath, string password, CancellationToken token, IProgress<VaultProgress> progress)
		{
			string source = Path.GetFullPath(sourceDirectory), vault = Path.GetFullPath(vaultPath);
			List<SnapshotEntry> entries = Scan(source, token);
			byte[] rootZone = DownloadMetadata.Read(source);
			if (entries.Sum(x => x.DownloadZone == null ? 0L : x.DownloadZone.Length) + (rootZone == null ? 0 : rootZone.Length) > DownloadMetadata.MaximumArchiveBytes) throw new IOException("The folder's Windows download markers exceed 16 MB in total. The originals were kept.");
			long total = entries.Sum(x => x.Length), done = 0;
			var header = new byte[HeaderBytes]; var random = new byte[48];
			using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
			Buffer.BlockCopy(Magic, 0, header, 0, Magic.Length); Buffer.BlockCopy(BitConverter.GetBytes(Version), 0, header, 8, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(Iterations), 0, header, 12, 4); Buffer.BlockCopy(random, 0, header, 16, 48); // salt (32 bytes), then IV (16)
			Report(progress, "Deriving the vault keys…", 0, 0);
			byte[] keys = DeriveKeys(password, header);
			string temporary = Path.Combine(Path.GetDirectoryName(vault), ".flh-" + Guid.NewGuid().ToString("N") + ".tmp");
			try
			{
				using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
				using (var mac = new HMACSHA256(MacKey(keys)))
				{
					var tagged = new MacStream(file, mac, 0);
					tagged.Write(header, 0, HeaderBytes); tagged.Write(PasswordCheck(keys, header), 0, CheckBytes);
					using (var aes = NewAes(keys, header))
					using (var writer = new BinaryWriter(new CryptoStream(tagged, aes.CreateEncryptor(), CryptoStreamMode.Write), Encoding.UTF8))
					{
						writer.Write(entries.Count); writer.Write(total); WriteZone(writer, rootZone);
						foreach (SnapshotEntry entry in entries)
						{
							token.ThrowIfCancellationRequested();
							writer.Write(entry.RelativePath); writer.Write(entry.IsDirectory); writer.Write(entry.Length); writer.Write(entry.LastWriteTimeUtc.Ticks); WriteZone(writer, entry.DownloadZone);
							if (entry.IsDirectory) continue;
							string path = Path.Combine(source, entry.RelativePath);
							using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
							using (var sha = SHA256.Create())
							{
								if (input.Length != entry.Length || File.GetLastWriteTimeUtc(path) != entry.LastWriteTimeUtc) throw Changed(path);
								var buffer = new byte[81920];
								for (long left = entry.Length; left > 0; )
								{
									int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
									if (read <= 0) throw Changed(path);
									sha.TransformBlock(buffer, 0, read, null, 0); writer.Write(buffer, 0, read); left -= read; done += read;
									Report(progress, "Encrypting " + entry.RelativePath, done, total);
								}
								if (input.ReadByte() != -1) throw Changed(path);
								sha.TransformFinalBlock(buffer, 0, 0); entry.Sha256 = sha.Hash; writer.Write(entry.Sha256);
							}
						}
					}
					mac.TransformFinalBlock(new byte[0], 0, 0); file.Write(mac.Hash, 0, TagBytes); file.Flush(true);
				}
				// The Save dialog already asked before an existing vault is replaced.
				if (File.Exists(vault)) File.Replace(temporary, vault, null);
				else File.Move(temporary, vault);
			}
			finally { if (File.Exists(temporary)) File.Delete(temporary); }
			return new VaultResult { VaultPath = vault, FileCount = entries.Count(x => !x.IsDirectory), TotalBytes = total,
				SourceSnapshot = new SourceSnapshot { SourceDirectory = source, TotalBytes = total, Entries = entries.AsReadOnly(), RootDownloadZone = rootZone } };
		}

		/// <summary>
		/// Checks the password and the authentication tag over the whole vault; nothing is written.
		/// </summary>
		internal static void Verify(string vaultPath, string password, CancellationToken token, IProgress<VaultProgress> progress)
		{
			byte[] header;
			using (FileStream file = OpenVault(vaultPath)) Authenticate(file, password, token, progress, out header);
		}

		internal static VaultResult Restore(string vaultPath, string outputDirectory, string password, CancellationToken token, IProgress<VaultProgress> progress)
		{
			return RestoreManaged(vaultPath, outputDirectory, password, token, progress, null);
		}

		/// <summary>
		/// Verifies the vault, then recreates it in a new staging folder beside the output folder,
		/// which stageCreated receives before anything is written into it, and renames the stage into
		/// place at the end. A failure removes the stage.
		/// </summary>
		internal static VaultResult RestoreManaged(string vaultPath, string outputDirectory, string password, CancellationToken token, IProgress<VaultProgress> progress, Action<string> stageCreated)
		{
			string output = Path.GetFullPath(outputDirectory).TrimEnd('\\', '/');
			if (Directory.Exists(output) || File.Exists(output)) throw new IOException("The restore folder already exists. Choose a new folder; existing files are never overwritten.");
			using (FileStream file = OpenVault(vaultPath))
			{
				byte[] header; byte[] keys = Authenticate(file, password, token, progress, out header);
				string stage = Path.Combine(Path.GetDirectoryName(output), ".flh-restore-" + Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(stage);
				try
				{
					if (stageCreated != null) stageCreated(stage);
					var result = new VaultResult { VaultPath = file.Name, OutputDirectory = output };
					var folders = new List<KeyValuePair<string, DateTime>>();
					file.Position = HeaderBytes + CheckBytes;
					using (var aes = NewAes(keys, header))
					using (var reader = new BinaryReader(new CryptoStream(new MacStream(file, null, file.Length - TagBytes - file.Position), aes.CreateDecryptor(), CryptoStreamMode.Read), Encoding.UTF8))
					{
						int count = reader.ReadInt32(); long total = reader.ReadInt64(); byte[] rootZone = ReadZone(reader);
						for (int i = 0; i < count; i++)
						{
							token.ThrowIfCancellationRequested();
							string relative = reader.ReadString(); bool isDirectory = reader.ReadBoolean(); long length = reader.ReadInt64(); var time = new DateTime(reader.ReadInt64(), DateTimeKind.Utc); byte[] zone = ReadZone(reader);
							string path = Path.GetFullPath(Path.Combine(stage, relative));
							if (!path.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The vault lists a path outside its folder.");
							if (isDirectory) { Directory.CreateDirectory(path); DownloadMetadata.Write(path, zone); folders.Add(new KeyValuePair<string, DateTime>(path, time)); continue; }
							using (var restored = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
							using (var sha = SHA256.Create())
							{
								for (long left = length; left > 0; )
								{
									byte[] chunk = reader.ReadBytes((int)Math.Min(81920, left));
									if (chunk.Length == 0) throw new InvalidDataException("The vault ended early.");
									sha.TransformBlock(chunk, 0, chunk.Length, null, 0); restored.Write(chunk, 0, chunk.Length); left -= chunk.Length; result.TotalBytes += chunk.Length;
									Report(progress, "Restoring " + relative, result.TotalBytes, total);
								}
								sha.TransformFinalBlock(new byte[0], 0, 0);
								if (!EqualBytes(sha.Hash, reader.ReadBytes(32))) throw new InvalidDataException("A file in the vault failed its integrity check: " + relative);
								restored.Flush(true);
							}
							DownloadMetadata.Write(path, zone); File.SetLastWriteTimeUtc(path, time); result.FileCount++;
						}
						// Folder times are set last, deepest first, since writing inside a folder changes its time.
						for (int i = folders.Count - 1; i >= 0; i--) Directory.SetLastWriteTimeUtc(folders[i].Key, folders[i].Value);
						DownloadMetadata.Write(stage, rootZone);
					}
					Directory.Move(stage, output);
					return result;
				}
				catch
				{
					try { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
					catch (IOException) { }
					catch (UnauthorizedAccessException) { }
					throw;
				}
			}
		}

		/// <summary>
		/// Compares in constant time for equal lengths, so a tag check does not reveal where bytes
		/// differ.
		/// </summary>
		internal static bool EqualBytes(byte[] left, byte[] right)
		{
			if (left.Length != right.Length) return false;
			int difference = 0;
			for (int i = 0; i < left.Length; i++) difference |= left[i] ^ right[i];
			return difference == 0;
		}

		private static FileStream OpenVault(string path) { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }

		/// <summary>
		/// Reads the header, checks the password and then the tag over everything before it, and
		/// returns the two keys.
		/// </summary>
		private static byte[] Authenticate(FileStream file, string password, CancellationToken token, IProgress<VaultProgress> progress, out byte[] header)
		{
			header = ReadBytes(file, HeaderBytes + CheckBytes);
			if (header.Length < HeaderBytes + CheckBytes || file.Length < header.Length + 16 + TagBytes || !EqualBytes(header.Take(Magic.Length).ToArray(), Magic)) throw new InvalidDataException("This file is not a Folder Locker vault, or it is incomplete.");
			int iterations = BitConverter.ToInt32(header, 12);
			if (BitConverter.ToInt32(header, 8) != Version || iterations < 10000 || iterations > 10000000) throw new InvalidDataException("This vault was made by an unsupported version of the app, or its header is damaged.");
			Report(progress, "Checking the password…", 0, 0);
			byte[] keys = DeriveKeys(password, header);
			if (!EqualBytes(PasswordCheck(keys, header), header.Skip(HeaderBytes).ToArray())) throw new IOException("The password is incorrect, or the vault's header is damaged.");
			using (var mac = new HMACSHA256(MacKey(keys)))
			{
				file.Position = 0; long length = file.Length - TagBytes;
				var tagged = new MacStream(file, mac, length); var buffer = new byte[1 << 20];
				while (tagged.Read(buffer, 0, buffer.Length) > 0) { token.ThrowIfCancellationRequested(); Report(progress, "Verifying the vault…", file.Position, length); }
				mac.TransformFinalBlock(buffer, 0, 0);
				if (!EqualBytes(mac.Hash, ReadBytes(file, TagBytes))) throw new InvalidDataException("The vault is damaged or was changed: its authentication tag does not match. Use another copy of the vault.");
			}
			return keys;
		}

		private static byte[] ReadBytes(Stream stream, int count)
		{
			using (var reader = new BinaryReader(stream, Encoding.UTF8, true)) return reader.ReadBytes(count);
		}

		/// <summary>
		/// PBKDF2-SHA256 with the header's salt and iteration count gives 64 bytes: the AES key, then
		/// the HMAC key.
		/// </summary>
		private static byte[] DeriveKeys(string password, byte[] header)
		{
			var salt = new byte[32]; Buffer.BlockCopy(header, 16, salt, 0, 32);
			using (var kdf = new Rfc2898DeriveBytes(password, salt, BitConverter.ToInt32(header, 12), HashAlgorithmName.SHA256)) return kdf.GetBytes(64);
		}

		private static byte[] MacKey(byte[] keys) { return keys.Skip(32).ToArray(); }

		private static byte[] PasswordCheck(byte[] keys, byte[] header)
		{
			using (var mac = new HMACSHA256(MacKey(keys))) return mac.ComputeHash(header, 0, HeaderBytes);
		}

		private static Aes NewAes(byte[] keys, byte[] header)
		{
			var aes = Aes.Create(); aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
			aes.Key = keys.Take(32).ToArray(); aes.IV = header.Skip(48).Take(16).ToArray();
			return aes;
		}

		/// <summary>A marker is stored as its length, -1 for none, then its bytes.</summary>
		private static void WriteZone(BinaryWriter writer, byte[] zone)
		{
			writer.Write(zone == null ? -1 : zone.Length); if (zone != null) writer.Write(zone);
		}

		private static byte[] ReadZone(BinaryReader reader)
		{
			int length = reader.ReadInt32();
			if (length < -1 || length > DownloadMetadata.MaximumBytes) throw new InvalidDataException("The vault holds an invalid download marker.");
			return length < 0 ? null : reader.ReadBytes(length);
		}

		private static IOException Changed(string path) { return new IOException("A file changed while the vault was being written. Close programs using the folder and try again. The originals were kept: " + path); }

		private static void Report(IProgress<VaultProgress> progress, string message, long done, long total)
		{
			if (progress != null) progress.Report(new VaultProgress(message, done, total));
		}

		/// <summary>
		/// Passes bytes to or from the vault file and adds each to the HMAC, when one is given;
		/// reading stops after limit bytes, before the tag.
		/// </summary>
		private sealed class MacStream : Stream
		{
			private readonly Stream inner; private readonly HMAC mac; private long remaining;
			public MacStream(Stream inner, HMAC mac, long limit) { this.inner = inner; this.mac = mac; remaining = limit; }
			public override int Read(byte[] buffer, int offset, int count)
			{
				int read = inner.Read(buffer, offset, (int)Math.Min(count, remaining));
				if (mac != null) mac.TransformBlock(buffer, offset, read, null, 0);
				remaining -= read; return read;
			}
			public override void Write(byte[] buffer, int offset, int count) { mac.TransformBlock(buffer, offset, count, null, 0); inner.Write(buffer, offset, count); }
			public override bool CanRead { get { return inner.CanRead; } }
			public override bool CanWrite { get { return inner.CanWrite; } }
			public override bool CanSeek { get { return false; } }
			public override long Length { get { throw new NotSupportedException(); } }
			public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
			public override void Flush() { inner.Flush(); }
			public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
			public override void SetLength(long value) { throw new NotSupportedException(); }
		}
	}
}
