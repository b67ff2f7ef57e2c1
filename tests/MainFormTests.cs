/*
 * Checks which page the main window opens on for a given start argument and library state. Each
 * step changes the disk or the library, so later assertions depend on the earlier ones.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FolderLocker.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Searches the control tree depth first for an exact text match, so a label that only
        /// contains the text does not count, and a hidden control never matches.
        /// </summary>
        private static bool Showing(Control parent, string text)
        {
            return parent.Controls.Cast<Control>().Any(x => (x.Text == text && x.Visible) || Showing(x, text));
        }

        /// <summary>Starts the window as Program does and returns the texts that it does not show.</summary>
        private static string[] Missing(string argument, FolderLibrary library, params string[] texts)
        {
            using (var form = new MainForm(argument, library))
            {
                form.Show();
                string[] missing = texts.Where(x => !Showing(form, x)).ToArray();
                form.Close();
                return missing;
            }
        }

        [Fact]
        public void StartOpensThePageThatFitsTheLibraryAndTheArgument()
        {
            using (var work = new Workspace())
            using (var library = work.OpenLibrary())
            {
                string folder = work.MakeTree("private"), vault = work.Path("private.flhv");
                Assert.Empty(Missing(null, library, "Protection that stays on."));
                // With a folder argument, the page is expected to show that folder and a proposed
                // vault path beside it, here private.flhv in the workspace.
                Assert.Empty(Missing(folder, library, "Protection that stays on.", folder, vault));
                VaultEngine.Create(folder, vault, Workspace.Password, CancellationToken.None, null);
                // Passing the vault opens the restore page, which proposes a sibling folder named
                // after the vault with " restored" appended.
                Assert.Empty(Missing(vault, library, "Open it. Stay protected.", vault, work.Path("private restored")));
                library.ImportVault(vault, work.Path("elsewhere"), Workspace.Password, CancellationToken.None, null);
                // Once the import has put an entry in the library, a start with no argument is
                // expected to show the library page instead of the first page.
                Assert.Empty(Missing(null, library, "Your protected folders."));
            }
        }
    }
}
