/*
 * Holds the folder library's persisted state as data contracts. ManagedFolder stores one folder's
 * paths, lock state and recovery files; RemovalCheckpoint converts a SourceSnapshot to and from a
 * serializable form, together with the vault identity, so an interrupted removal can resume after
 * a restart. The Order values fix the member order in the stored data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace FolderLocker
{
	// Metadata only.
	[DataContract]
	internal sealed class ManagedFolder
	{
		// Stable internal record key.
		[DataMember(Order = 1)] public string Id { get; set; }
		[DataMember(Order = 2)] public string Name { get; set; }
		[DataMember(Order = 3)] public string VaultPath { get; set; }
		[DataMember(Order = 4)] public string FolderPath { get; set; }
		[DataMember(Order = 5)] public bool IsOpen { get; set; }
		[DataMember(Order = 6)] public string LastError { get; set; }
		[DataMember(Order = 7)] public string LatestSavedVaultPath { get; set; }
		[DataMember(Order = 8)] public List<string> RecoveryPaths { get; set; }
		[DataMember(Order = 9)] public RemovalCheckpoint Checkpoint { get; set; }
		[DataMember(Order = 10)] public string RestoreStagePath { get; set; }
		[DataMember(Order = 11)] public bool StayUnlocked { get; set; }

		/// <summary>
		/// StayUnlocked exempts an open folder from automatic locking only while no removal
		/// checkpoint or restore stage is pending. Example: open, StayUnlocked true and a
		/// checkpoint present still returns true.
		/// </summary>
		public bool RequiresAutomaticLock { get { return IsOpen && (!StayUnlocked || Checkpoint != null || RestoreStagePath != null); } }

		/// <summary>
		/// New records get a fresh hex Id and an empty recovery list; DataContractSerializer does
		/// not run this constructor when reading stored records.
		/// </summary>
		public ManagedFolder() { Id = Guid.NewGuid().ToString("N"); RecoveryPaths = new List<string>(); }
	}

	[DataContract]
	internal sealed class RemovalCheckpoint
	{
		[DataMember(Order = 1)] public string SourceDirectory { get; set; }
		[DataMember(Order = 2)] public long TotalBytes { get; set; }
		[DataMember(Order = 3)] public string VaultIdentity { get; set; }
		[DataMember(Order = 4)] public List<CheckpointEntry> Entries { get; set; }
		[DataMember(Order = 5)] public byte[] RootDownloadZone { get; set; }

		public static RemovalCheckpoint From(SourceSnapshot snapshot, string vaultIdentity)
		{
			// Times are stored as UTC ticks, and each hash array is cloned so the checkpoint does
			// not share it with the snapshot.
			return new RemovalCheckpoint { SourceDirectory = snapshot.SourceDirectory, TotalBytes = snapshot.TotalBytes, VaultIdentity = vaultIdentity, RootDownloadZone = snapshot.RootDownloadZone,
				Entries = snapshot.Entries.Select(x => new CheckpointEntry { Path = x.RelativePath, Directory = x.IsDirectory, Length = x.Length, Ticks = x.LastWriteTimeUtc.Ticks, Hash = x.Sha256 == null ? null : (byte[])x.Sha256.Clone(), DownloadZone = x.DownloadZone }).ToList() };
		}

		public SourceSnapshot ToSnapshot()
		{
			// Reverses From, rebuilding each time as a UTC DateTime from its ticks and returning
			// the entries as a read-only list.
			return new SourceSnapshot { SourceDirectory = SourceDirectory, TotalBytes = TotalBytes, RootDownloadZone = RootDownloadZone,
				Entries = Entries.Select(x => new SnapshotEntry { RelativePath = x.Path, IsDirectory = x.Directory, Length = x.Length, LastWriteTimeUtc = new DateTime(x.Ticks, DateTimeKind.Utc), Sha256 = x.Hash, DownloadZone = x.DownloadZone }).ToList().AsReadOnly() };
		}
	}

	[DataContract]
	internal sealed class CheckpointEntry
	{
		[DataMember(Order = 1)] public string Path { get; set; }
		[DataMember(Order = 2)] public bool Directory { get; set; }
		[DataMember(Order = 3)] public long Length { get; set; }
		[DataMember(Order = 4)] public long Ticks { get; set; }
		[DataMember(Order = 5)] public byte[] Hash { get; set; }
		[DataMember(Order = 6)] public byte[] DownloadZone { get; set; }
	}

	[DataContract]
	internal sealed class LibraryData
	{
		/// <summary>
		/// Version starts at 1 for newly created libraries.
		/// </summary>
		[DataMember(Order = 1)] public int Version = 1;
		[DataMember(Order = 2)] public List<ManagedFolder> Folders = new List<ManagedFolder>();
	}
}
