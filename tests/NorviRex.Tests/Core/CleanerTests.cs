/*
 * Checks Cleaner against a temporary folder tree: Scan should report total bytes and file count,
 * Clean should delete the files and report the same totals, and a second Scan should then find
 * nothing.
 */
using NorviRex.Core.Cleaning;

namespace NorviRex.Tests.Core;

public sealed class CleanerTests
{
    [Fact]
    public void Scan_counts_and_Clean_deletes_every_file_under_the_target()
    {
        var folder = Directory.CreateTempSubdirectory("norvirex-clean-").FullName;
        try
        {
            File.WriteAllBytes(Path.Combine(folder, "a.tmp"), new byte[100]);
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllBytes(Path.Combine(folder, "sub", "b.log"), new byte[250]);
            // The second folder does not exist, so the expected 350 bytes (100 + 250) over 2 files
            // shows that a missing folder adds nothing and raises no error.
            var target = new CleanTarget { Title = "Test", Description = "", Folders = [folder, Path.Combine(folder, "missing")] };

            Assert.Equal(new CleanResult(350, 2), Cleaner.Scan(target));
            Assert.Equal(new CleanResult(350, 2), Cleaner.Clean(target));
            Assert.Empty(Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories));
            Assert.Equal(new CleanResult(0, 0), Cleaner.Scan(target));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
