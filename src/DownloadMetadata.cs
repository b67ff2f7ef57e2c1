/*
 * Reads, writes and compares the Zone.Identifier alternate data stream that Windows attaches to
 * downloaded files, so the marker can travel with a file through vault and restore. Read first
 * lists every stream of the file and refuses any other named stream, so files carrying data this
 * code cannot keep stop the operation instead of losing it. Markers are capped at 64 KB, and a
 * missing marker is represented by null throughout, which Write and Equal treat as no marker.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace FolderLocker
{
	internal static class DownloadMetadata
	{
		internal const int MaximumBytes = 64 * 1024; // Zone.Identifier is tiny; this is a sane sanity bound
		internal const int MaximumArchiveBytes = 16 * 1024 * 1024;
		internal const string StreamName = ":Zone.Identifier:$DATA";
		/// <summary>
		/// Sequential Unicode layout lets FindFirstStreamW and FindNextStreamW fill it directly,
		/// with Name as a fixed 296-character buffer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
				private struct STREAM_DATA {
			public long Length;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 296)] public string Name;
		}
	        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	        static extern IntPtr FindFirstStreamW(string path, int level, out STREAM_DATA data, uint flags);
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool FindNextStreamW(IntPtr search, out STREAM_DATA data);
		[DllImport("kernel32.dll", SetLastError = true)] static extern bool FindClose(IntPtr search);
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool GetVolumePathNameW(string path, StringBuilder volume, uint capacity);
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool GetVolumeInformationW(string volume, StringBuilder name, uint size, out uint serial, out uint component, out uint flags, StringBuilder fileSystem, uint fileSystemSize);

		internal static byte[] Read(string path)
		{
			STREAM_DATA data; IntPtr search = FindFirstStreamW(path, 0, out data, 0);
			bool found = false;
			// A returned handle of -1 means the search failed.
			if (search == new IntPtr(-1))
			{
				int error = Marshal.GetLastWin32Error();
				if (error == 38) return null; // ERROR_HANDLE_EOF: unnamed stream only
				// The three listed error codes are tolerated only on a volume without named
				// streams, where no marker can exist; any other error, or those codes on a
				// stream-capable volume, throws.
				if ((error != 1 && error != 50 && error != 87) || SupportsStreams(path)) throw new IOException("Cannot inspect Windows file metadata: " + path, new System.ComponentModel.Win32Exception(error));
				return null;
			}
			try
			{
				do
				{
					// "::$DATA" is the file's unnamed main stream and is skipped; the only
					// accepted named stream is the marker, seen at most once and within the size
					// cap.
					if (!string.Equals(data.Name, "::$DATA", StringComparison.OrdinalIgnoreCase))
					{
						if (!string.Equals(data.Name, StreamName, StringComparison.OrdinalIgnoreCase)) throw new IOException("This file has an unsupported named data stream (" + data.Name + "). The originals were kept: " + path);
						if (found) throw new IOException("Windows returned duplicate download metadata: " + path); found = true;
						if (data.Length < 0 || data.Length > MaximumBytes) throw new IOException("The Windows download marker exceeds 64 KB. Originals were kept: " + path);
					}
				} while (FindNextStreamW(search, out data));
				// The loop ends when FindNextStreamW fails, and only the end-of-list code counts
				// as a complete listing.
				int last = Marshal.GetLastWin32Error(); if (last != 38) throw new IOException("Cannot inspect all Windows file metadata: " + path, new System.ComponentModel.Win32Exception(last));
			}
			finally { FindClose(search); }
			if (!found) return null;
			// Enumeration only proved the marker exists; its bytes are read through a separate
			// handle on the stream itself.
			using (var handle = OpenRead(path, 1)) return ReadHandle(handle, path);
		}

		internal static SafeFileHandle OpenRead(string path, uint sharing)
		{
			SafeFileHandle handle = CreateFileW(path + StreamName, 0x80000000, sharing, IntPtr.Zero, 3, 0x00200000 | 0x02000000, IntPtr.Zero);
			// The error code is read before Dispose so cleanup cannot replace it.
			if (handle.IsInvalid) { int error = Marshal.GetLastWin32Error(); handle.Dispose(); throw new IOException("Cannot read or pin the Windows download marker: " + path, new System.ComponentModel.Win32Exception(error)); }
			return handle;
		}

		internal static byte[] ReadHandle(SafeFileHandle handle, string path)
		{
			// Wraps the same raw handle without ownership, so disposing the FileStream leaves the
			// caller's handle open.
			using (var safeDuplicate = new SafeFileHandle(handle.DangerousGetHandle(), false))
			using (var stream = new FileStream(safeDuplicate, FileAccess.Read, 4096, false))
			{
				if (stream.Length > MaximumBytes) throw new IOException("The Windows download marker exceeds 64 KB: " + path);
				byte[] bytes = new byte[(int)stream.Length]; int offset = 0; while (offset < bytes.Length) { int n = stream.Read(bytes, offset, bytes.Length - offset); if (n <= 0) break; offset += n; }
				// A short read, or any byte past the reported length, means the stream changed
				// while it was being read.
				if (offset != bytes.Length || stream.ReadByte() != -1) throw new IOException("The Windows download marker changed: " + path);
				return bytes;
			}
		}

		internal static void Write(string path, byte[] bytes)
		{
			// A null marker means the file had none, so nothing is created.
			if (bytes == null) return;
			using (SafeFileHandle handle = CreateFileW(path + StreamName, 0x40000000, 0, IntPtr.Zero, 1, 0x00200000 | 0x02000000, IntPtr.Zero))
			{
				if (handle.IsInvalid) throw new IOException("Cannot preserve the Windows download marker. Restore to a writable NTFS folder: " + path, new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
				// Flush(true) pushes the bytes to disk before the handle closes.
				using (var stream = new FileStream(handle, FileAccess.Write)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
			}
		}
		/// <summary>
		/// Two nulls are equal, one null against bytes is not, otherwise the bytes are compared.
		/// </summary>
		internal static bool Equal(byte[] left, byte[] right) { return left == null || right == null ? left == right : VaultEngine.EqualBytes(left, right); }

		internal static bool SupportsStreams(string path)
		{
			var volume = new StringBuilder(1024);
			// The volume root is looked up first because the volume query needs a root path rather
			// than a file path.
			if (!GetVolumePathNameW(Path.GetFullPath(path), volume, (uint)volume.Capacity)) throw new IOException("Cannot determine the destination filesystem for Windows metadata.", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
			uint serial, maximumComponent, flags;
			if (!GetVolumeInformationW(volume.ToString(), null, 0, out serial, out maximumComponent, out flags, null, 0))
				throw new IOException("Cannot inspect the destination filesystem for Windows metadata.", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
			return (flags & 0x00040000) != 0; // FILE_NAMED_STREAMS (NTFS)
		}
	}
}
