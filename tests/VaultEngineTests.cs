/*
 * Round-trip tests for the vault format. Create builds a password-protected vault from a folder
 * tree, Verify checks it, and Restore or RestoreManaged rebuild the tree. The tests pin the
 * counts, the exception types and messages, the kept write time, the refusal to reuse an existing
 * output folder, and the removal of staging entries named .flh-*.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace FolderLocker.Tests
{
    public class VaultEngineTests
    {
        [Fact]
        public void CreateVerifyRestoreReturnsTheSameTree()
        {
            using (var work = new Workspace())
            {
                string source = work.MakeTree("source"), vault = work.Path("source.flhv");
                // A fixed UTC write time on a.txt is checked again after the restore, which proves
                // that timestamps survive the round trip.
                File.SetLastWriteTimeUtc(Path.Combine(source, "a.txt"), new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc));
                VaultResult created = VaultEngine.Create(source, vault, Workspace.Password, CancellationToken.None, null);
                // MakeTree makes three files (a.txt, b.txt and the empty zero.bin) and three
                // folders (docs, docs/deep and empty). The snapshot therefore has 6 entries
                // against a FileCount of 3.
                Assert.Equal(3, created.FileCount);
                Assert.Equal(6, created.SourceSnapshot.Entries.Count);
                VaultEngine.Verify(vault, Workspace.Password, CancellationToken.None, null);
                VaultEngine.Restore(vault, work.Path("restored"), Workspace.Password, CancellationToken.None, null);
                // Describe strips the root prefix, so the two trees compare by relative path and
                // file text, including the empty folder and the empty file.
                Assert.Equal(Workspace.Describe(source), Workspace.Describe(work.Path("restored")));
                Assert.Equal(new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc), File.GetLastWriteTimeUtc(work.Path("restored/a.txt")));
                // No file starting with .flh- may be left in the workspace root after the create
                // and restore steps.
                Assert.Empty(Directory.GetFiles(work.Root, ".flh-*"));
            }
        }

        [Fact]
        public void VerifyRefusesAWrongPasswordAndAnyChangedByte()
        {
            using (var work = new Workspace())
            {
                string vault = work.Path("source.flhv");
                VaultEngine.Create(work.MakeTree("source"), vault, Workspace.Password, CancellationToken.None, null);
                // A wrong password surfaces as IOException, while the damage cases below surface
                // as InvalidDataException, so callers can tell the two apart.
                Assert.Contains("password is incorrect", Assert.Throws<IOException>(() => VaultEngine.Verify(vault, "wrong password here", CancellationToken.None, null)).Message);
                byte[] bytes = File.ReadAllBytes(vault);
                // Flipping the lowest bit of the middle byte must fail as damage even with the
                // right password.
                bytes[bytes.Length / 2] ^= 1; File.WriteAllBytes(vault, bytes);
                Assert.Contains("damaged", Assert.Throws<InvalidDataException>(() => VaultEngine.Verify(vault, Workspace.Password, CancellationToken.None, null)).Message);
                // A file of 50 zero bytes must be rejected as invalid data too.
                File.WriteAllBytes(vault, new byte[50]);
                Assert.Throws<InvalidDataException>(() => VaultEngine.Verify(vault, Workspace.Password, CancellationToken.None, null));
            }
        }

        [Fact]
        public void RestoreNeverWritesIntoAnExistingFolder()
        {
            using (var work = new Workspace())
            {
                string vault = work.Path("source.flhv"), output = work.Path("existing");
                VaultEngine.Create(work.MakeTree("source"), vault, Workspace.Password, CancellationToken.None, null);
                Directory.CreateDirectory(output);
                // Even an empty existing folder is refused, and the refusal leaves nothing inside
                // it.
                Assert.Throws<IOException>(() => VaultEngine.Restore(vault, output, Workspace.Password, CancellationToken.None, null));
                Assert.Empty(Directory.GetFileSystemEntries(output));
            }
        }

        [Fact]
        public void RestoreManagedHandsOverAnEmptyStageBesideTheOutput()
        {
            using (var work = new Workspace())
            {
                string vault = work.Path("source.flhv"), output = work.Path("restored"), stage = null;
                VaultEngine.Create(work.MakeTree("source"), vault, Workspace.Password, CancellationToken.None, null);
                // The callback receives the staging folder while it is still empty.
                VaultEngine.RestoreManaged(vault, output, Workspace.Password, CancellationToken.None, null, path => { stage = path; Assert.Empty(Directory.GetFileSystemEntries(path)); });
                // The stage sits in the same parent as the output and is named with a .flh-
                // prefix. It is gone once RestoreManaged returns, and the files are then at the
                // output.
                Assert.Equal(work.Root, Path.GetDirectoryName(stage));
                Assert.StartsWith(".flh-", Path.GetFileName(stage));
                Assert.False(Directory.Exists(stage));
                Assert.True(File.Exists(Path.Combine(output, "docs/deep/b.txt")));
            }
        }
    }
}
