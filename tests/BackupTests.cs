/*
 * Checks the static backup helpers on a temporary file: moving a binary to its .old copy, when a
 * backup counts as present and when it is removed, plus Archive.CopyFolder failing on a subfolder
 * file.
 */
using System.IO;

namespace WELLELIN.Tests
{
    public class BackupTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random .dll path
        /// in the temp folder.
        /// </summary>
        private readonly string _binary = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dll");

        [Fact]
        public void BackupMovesTheBinaryAsideAndReplacesAnOlderBackup()
        {
            File.WriteAllText(_binary, "current");
            // An existing .old file shows that a fresh backup overwrites it instead of failing.
            File.WriteAllText(_binary + ".old", "previous");

            Downloader.BackupLauncherBinary(_binary);

            Assert.False(File.Exists(_binary));
            Assert.Equal("current", File.ReadAllText(_binary + ".old"));
            // CheckBackup is false here because the binary itself is gone; the last test reads it
            // as true once both files exist.
            Assert.False(Downloader.CheckBackup(_binary));
            File.Delete(_binary + ".old");
        }

        [Fact]
        public void FolderCopyFailsWhenAFileOfASubfolderCannotBeCopied()
        {
            var source = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var destination = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            Directory.CreateDirectory(Path.Combine(destination, "sub"));
            File.WriteAllText(Path.Combine(source, "sub", "script.lua"), "new");
            File.WriteAllText(Path.Combine(destination, "sub", "script.lua"), "there");

            Assert.False(Archive.CopyFolder(source, destination));
            Directory.Delete(source, true);
            Directory.Delete(destination, true);
        }

        [Fact]
        public void BackupIsCleanedOnlyOnceTheNewBinaryStands()
        {
            File.WriteAllText(_binary + ".old", "previous");

            // With no binary beside it, CleanBackup leaves the .old file in place.
            Downloader.CleanBackup(_binary);
            Assert.True(File.Exists(_binary + ".old"));

            File.WriteAllText(_binary, "new");
            Assert.True(Downloader.CheckBackup(_binary));
            Downloader.CleanBackup(_binary);

            Assert.False(File.Exists(_binary + ".old"));
            Assert.False(Downloader.CheckBackup(_binary));
            File.Delete(_binary);
        }
    }
}
