/*
 * Drives FolderLibrary through a temporary Workspace: add and lock, unlock, relock, import, keep
 * unlocked and remove from the app. Several tests dispose one library and open another over the
 * same workspace, to show that records, open states and checkpoints persist. The assertions expect
 * MakeTree's files to read "alpha" in a.txt and "bravo" in docs/deep/b.txt.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FolderLocker.Tests
{
    /// <summary>The jobs of My folders, Add folder and Unlock / import, through FolderLibrary as MainForm calls it.</summary>
    public class FolderLibraryTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// Locks the "private" tree into private.flhv beside it with the shared password and no
        /// progress reporter; tests that need a reporter call AddAndLock directly.
        /// </summary>
        private static ManagedFolder AddTree(Workspace work, FolderLibrary library)
        {
            return library.AddAndLock(work.MakeTree("private"), work.Path("private.flhv"), Workspace.Password, None, null);
        }

        [Fact]
        public void AddAndLockLeavesOnlyTheVaultAndALockedRecordThatPersists()
        {
            using (var work = new Workspace())
            {
                using (var library = work.OpenLibrary())
                {
                    ManagedFolder record = AddTree(work, library);
                    Assert.False(Directory.Exists(work.Path("private")));
                    Assert.True(File.Exists(work.Path("private.flhv")));
                    Assert.False(record.IsOpen);
                    Assert.False(library.HasSession(record));
                    // While this library is open, opening a second one over the same workspace
                    // throws; the reopen below works only once the first is disposed.
                    Assert.Throws<IOException>(() => work.OpenLibrary());
                }
                using (var reopened = work.OpenLibrary())
                {
                    ManagedFolder saved = Assert.Single(reopened.Folders);
                    Assert.Equal(work.Path("private"), saved.FolderPath);
                    // FindVault must return the very record listed in Folders, not an equal copy.
                    Assert.Same(saved, reopened.FindVault(work.Path("private.flhv")));
                    Assert.False(saved.IsOpen);
                }
            }
        }

        [Fact]
        public void UnlockRestoresARecordAndImportUnlocksAnUnknownVaultIntoANewFolder()
        {
            using (var work = new Workspace())
            using (var library = work.OpenLibrary())
            {
                ManagedFolder record = AddTree(work, library);
                library.Unlock(record, Workspace.Password, None, null);
                // Unlocking with the password opens the folder, starts a session and marks it for
                // automatic locking.
                Assert.True(record.IsOpen && library.HasSession(record) && record.RequiresAutomaticLock);
                Assert.Equal("alpha", File.ReadAllText(work.Path("private/a.txt")));

                string other = work.MakeTree("other");
                VaultEngine.Create(other, work.Path("other.flhv"), Workspace.Password, None, null);
                // An unknown vault is imported as a locked record; only the later Unlock fills the
                // new folder, which Describe compares with the source tree.
                ManagedFolder imported = library.ImportVault(work.Path("other.flhv"), work.Path("other restored"), Workspace.Password, None, null);
                Assert.False(imported.IsOpen);
                library.Unlock(imported, Workspace.Password, None, null);
                Assert.Equal(Workspace.Describe(other), Workspace.Describe(work.Path("other restored")));
            }
        }

        [Fact]
        public void LockNowSavesChangesWithASessionAndAfterAReopenWithThePassword()
        {
            using (var work = new Workspace())
            {
                ManagedFolder record;
                using (var library = work.OpenLibrary())
                {
                    record = AddTree(work, library);
                    library.Unlock(record, Workspace.Password, None, null);
                    File.WriteAllText(work.Path("private/a.txt"), "changed");
                    // A null password works here because the session from the Unlock above is
                    // still held.
                    library.Relock(record, null, None, null);
                    Assert.False(Directory.Exists(work.Path("private")));
                    Assert.False(record.IsOpen);
                    Assert.Empty(record.RecoveryPaths);
                    library.Unlock(record, Workspace.Password, None, null);
                    // The library is then disposed with the folder open and a new file unsaved, so
                    // the reopened record is open but has no session.
                    File.WriteAllText(work.Path("private/new.txt"), "added");
                }
                using (var library = work.OpenLibrary())
                {
                    record = library.Folders.Single();
                    Assert.True(record.IsOpen && !library.HasSession(record));
                    // Without a session a null password is refused; with the password, Relock
                    // saves both the edit and the new file, as the final unlock shows.
                    Assert.Throws<IOException>(() => library.Relock(record, null, None, null));
                    library.Relock(record, Workspace.Password, None, null);
                    Assert.False(Directory.Exists(work.Path("private")));
                    library.Unlock(record, Workspace.Password, None, null);
                    Assert.Equal("changed", File.ReadAllText(work.Path("private/a.txt")));
                    Assert.Equal("added", File.ReadAllText(work.Path("private/new.txt")));
                }
            }
        }

        /// <summary>
        /// Throws at the first message starting with "Permanently removing", which comes just
        /// before originals are deleted, so the run fails after the vault is written.
        /// </summary>
        private sealed class StopBeforeRemoval : IProgress<VaultProgress>
        {
            public void Report(VaultProgress value) { if (value.Message.StartsWith("Permanently removing", StringComparison.Ordinal)) throw new IOException("Power lost."); }
        }

        [Fact]
        public void LockNowResumesAnInterruptedRemovalFromItsCheckpoint()
        {
            using (var work = new Workspace())
            {
                using (var library = work.OpenLibrary())
                {
                    Assert.Throws<IOException>(() => library.AddAndLock(work.MakeTree("private"), work.Path("private.flhv"), Workspace.Password, None, new StopBeforeRemoval()));
                    // The failed add still leaves one record, carrying a checkpoint for the
                    // unfinished removal.
                    Assert.NotNull(library.Folders.Single().Checkpoint);
                }
                // The removal had deleted one file when it stopped.
                File.Delete(work.Path("private/a.txt"));
                using (var library = work.OpenLibrary())
                {
                    ManagedFolder record = library.Folders.Single();
                    // Keeping the folder unlocked is refused while that checkpoint is pending.
                    Assert.Throws<IOException>(() => library.KeepUnlocked(record));
                    // Relock finishes the removal although a.txt is already gone and clears the
                    // checkpoint; the vault still returns a.txt with its text.
                    library.Relock(record, Workspace.Password, None, null);
                    Assert.False(Directory.Exists(work.Path("private")));
                    Assert.True(!record.IsOpen && record.Checkpoint == null);
                    library.Unlock(record, Workspace.Password, None, null);
                    Assert.Equal("alpha", File.ReadAllText(work.Path("private/a.txt")));
                }
            }
        }

        [Fact]
        public void StayUnlockedEndsTheSessionAndSurvivesAReopen()
        {
            using (var work = new Workspace())
            {
                using (var library = work.OpenLibrary())
                {
                    ManagedFolder record = AddTree(work, library);
                    library.Unlock(record, Workspace.Password, None, null);
                    library.KeepUnlocked(record);
                    Assert.False(library.HasSession(record) || library.HasAutomaticLockFolders);
                    string other = work.MakeTree("other");
                    ManagedFolder second = library.AddAndLock(other, work.Path("other.flhv"), Workspace.Password, None, null);
                    // The extra true argument unlocks the folder to stay unlocked, so it gets no
                    // session either.
                    library.Unlock(second, Workspace.Password, None, null, true);
                    Assert.True(second.StayUnlocked && !library.HasSession(second));
                }
                using (var library = work.OpenLibrary())
                {
                    // After a reopen both records are open, stay unlocked and are not due for
                    // automatic locking.
                    Assert.All(library.Folders, x => Assert.True(x.IsOpen && x.StayUnlocked && !x.RequiresAutomaticLock));
                    Assert.True(Directory.Exists(work.Path("private")) && Directory.Exists(work.Path("other")));
                }
            }
        }

        [Fact]
        public void RemoveFromAppKeepsAnOpenFolderAndRestoresALockedOneToANewFolder()
        {
            using (var work = new Workspace())
            using (var library = work.OpenLibrary())
            {
                ManagedFolder open = AddTree(work, library);
                library.Unlock(open, Workspace.Password, None, null);
                // Removing an open folder, with null as the target, returns its own path and
                // leaves its files in place.
                Assert.Equal(work.Path("private"), library.RemoveFromApp(open, Workspace.Password, null, None, null));
                Assert.True(File.Exists(work.Path("private/a.txt")));
                ManagedFolder locked = library.AddAndLock(work.MakeTree("other"), work.Path("other.flhv"), Workspace.Password, None, null);
                // A locked folder is restored into the given new folder instead; the vault file
                // stays on disk and no record remains.
                Assert.Equal(work.Path("kept"), library.RemoveFromApp(locked, Workspace.Password, work.Path("kept"), None, null));
                Assert.Equal("bravo", File.ReadAllText(work.Path("kept/docs/deep/b.txt")));
                Assert.Empty(library.Folders);
                Assert.True(File.Exists(work.Path("other.flhv")));
            }
        }

        [Fact]
        public void RefusalsChangeNothing()
        {
            using (var work = new Workspace())
            using (var library = work.OpenLibrary())
            {
                ManagedFolder record = AddTree(work, library);
                // A wrong password throws and leaves the record locked, the folder absent and no
                // error stored.
                Assert.Throws<IOException>(() => library.Unlock(record, "a wrong password", None, null));
                Assert.False(record.IsOpen || Directory.Exists(work.Path("private")) || record.LastError != null);
                // An empty folder already at the restore path makes Unlock throw, and nothing is
                // written into it.
                Directory.CreateDirectory(work.Path("private"));
                Assert.Throws<IOException>(() => library.Unlock(record, Workspace.Password, None, null));
                Assert.False(record.IsOpen);
                Assert.Empty(Directory.GetFileSystemEntries(work.Path("private")));

                string inside = work.MakeTree("private/inner");
                // Refused in turn: a folder inside a managed one, a vault inside a managed folder,
                // a vault inside the folder being added, and a drive root.
                Assert.Throws<IOException>(() => library.AddAndLock(inside, work.Path("inner.flhv"), Workspace.Password, None, null));
                Assert.Throws<IOException>(() => library.AddAndLock(work.MakeTree("other"), work.Path("private/other.flhv"), Workspace.Password, None, null));
                Assert.Throws<IOException>(() => library.AddAndLock(work.Path("other"), work.Path("other/other.flhv"), Workspace.Password, None, null));
                Assert.Throws<IOException>(() => library.AddAndLock(Path.GetPathRoot(work.Path("other")), work.Path("root.flhv"), Workspace.Password, None, null));
                Assert.True(Directory.Exists(inside) && Directory.Exists(work.Path("other")));
                Assert.Single(library.Folders);

                // A hand-built record with the same paths is not the library's own, so Relock
                // refuses it even with the right password.
                var stranger = new ManagedFolder { VaultPath = record.VaultPath, FolderPath = record.FolderPath };
                Assert.Throws<IOException>(() => library.Relock(stranger, Workspace.Password, None, null));
            }
        }
    }
}
