using System;
using System.IO;
using System.Linq;

namespace FolderLocker.Tests
{
    /// <summary>A temporary folder for one test, with a library file and small folder trees.</summary>
    internal sealed class Workspace : IDisposable
    {
        public const string Password = "correct horse battery";
        public readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "flh-tests-" + Guid.NewGuid().ToString("N"));

        public Workspace() { Directory.CreateDirectory(Root); }

        public string Path(string name) { return System.IO.Path.Combine(Root, name); }

        public FolderLibrary OpenLibrary() { return new FolderLibrary(Path("library.dat")); }

        /// <summary>A nested folder with a file, an empty file and an empty folder.</summary>
        public string MakeTree(string name)
        {
            string folder = Path(name);
            Directory.CreateDirectory(System.IO.Path.Combine(folder, "docs", "deep"));
            Directory.CreateDirectory(System.IO.Path.Combine(folder, "empty"));
            File.WriteAllText(System.IO.Path.Combine(folder, "a.txt"), "alpha");
            File.WriteAllText(System.IO.Path.Combine(folder, "docs", "deep", "b.txt"), "bravo");
            File.WriteAllBytes(System.IO.Path.Combine(folder, "zero.bin"), new byte[0]);
            return folder;
        }

        /// <summary>Every path below the folder with its contents, for comparing two trees.</summary>
        public static string Describe(string folder)
        {
            return string.Join("\n", Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal)
                .Select(x => x.Substring(folder.Length) + (Directory.Exists(x) ? "/" : "=" + File.ReadAllText(x))));
        }

        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
    }
}
