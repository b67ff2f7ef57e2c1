/*
 * Checks that removing the original folder goes by the snapshot that VaultEngine.Create returns.
 * Removal deletes a tree that still matches it, and refuses a tree with an added or edited file
 * before reporting any deletion. Automatic removal is refused at a volume root or at the user
 * profile.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace FolderLocker.Tests
{
    public class OriginalRemovalTests
    {
        [Fact]
        public void RemoveDeletesWhatTheVaultHoldsAndTheFolder()
        {
            using (var work = new Workspace())
            {
                VaultResult result = VaultEngine.Create(work.MakeTree("source"), work.Path("source.flhv"), Workspace.Password, CancellationToken.None, null);
                // The read-only attribute shows that removal still deletes a file that a plain
                // File.Delete would refuse.
                File.SetAttributes(work.Path("source/a.txt"), FileAttributes.ReadOnly);
                int removing = 0;
                // Progress must report the permanent removal once for the whole folder, not once
                // per file.
                OriginalRemoval.Remove(result.SourceSnapshot, CancellationToken.None, message => { if (message.StartsWith("Permanently removing")) removing++; });
                Assert.Equal(1, removing);
                Assert.False(Directory.Exists(work.Path("source")));
            }
        }

        [Fact]
        public void RemoveKeepsEverythingWhenAFileChangedOrAppeared()
        {
            using (var work = new Workspace())
            {
                string source = work.MakeTree("source"), before = Workspace.Describe(source);
                VaultResult result = VaultEngine.Create(source, work.Path("source.flhv"), Workspace.Password, CancellationToken.None, null);
                File.WriteAllText(work.Path("source/docs/extra.txt"), "new");
                Assert.Throws<IOException>(() => OriginalRemoval.Remove(result.SourceSnapshot, CancellationToken.None, message => Assert.DoesNotContain("Permanently", message)));
                File.Delete(work.Path("source/docs/extra.txt"));
                var time = File.GetLastWriteTimeUtc(work.Path("source/a.txt"));
                // The new text has the same length and the old write time is put back, yet removal
                // must still refuse, so the snapshot check must detect more than size and
                // timestamp.
                File.WriteAllText(work.Path("source/a.txt"), "ALPHA"); File.SetLastWriteTimeUtc(work.Path("source/a.txt"), time);
                Assert.Throws<IOException>(() => OriginalRemoval.Remove(result.SourceSnapshot, CancellationToken.None, message => Assert.DoesNotContain("Permanently", message)));
                // Neither refused call deleted anything; the tree differs from the start only by
                // the edit.
                Assert.Equal(before.Replace("alpha", "ALPHA"), Workspace.Describe(source));
            }
        }

        [Fact]
        public void AutomaticRemovalRefusesAVolumeRootAndTheProfile()
        {
            Assert.Throws<IOException>(() => OriginalRemoval.ValidateAutomaticRemovalLocation(Path.GetPathRoot(Path.GetTempPath())));
            Assert.Throws<IOException>(() => OriginalRemoval.ValidateAutomaticRemovalLocation(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile)));
            // A folder below the profile is accepted, so only the profile itself is refused.
            OriginalRemoval.ValidateAutomaticRemovalLocation(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Private"));
        }
    }
}
