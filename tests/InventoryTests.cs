/*
 * Tests the drive inventory and the choice of test folder on a system whose root is "/". The
 * --inventory and --diagnose commands write reports that are checked for key lines.
 * TestDirectoryResolver.Resolve is forced to reject a preferred folder by placing a plain file
 * where a parent directory would have to be.
 */
using System.IO;
using System.Linq;
using DiskSpeedTest.Benchmark;
using Xunit;

namespace DiskSpeedTest.Tests
{
    public class InventoryTests
    {
        [Fact]
        public void InventoryListsTheRootDrive()
        {
            using (var folder = new TestFolder())
            {
                int code = Program.Main(new[] { "--inventory", folder.File("inv.txt") });

                string text = File.ReadAllText(folder.File("inv.txt"));
                Assert.Equal(0, code);
                // Carriage returns are stripped so the check works with either line ending, and
                // the trailing "\n" makes "root=/" match only as a whole line.
                Assert.Contains("root=/" + "\n", text.Replace("\r", ""));
                Assert.Contains("type=Fixed", text);
                Assert.Contains("ssd=unknown", text);
                Assert.Contains("RESULT=OK", text);
            }
        }

        [Fact]
        public void DiagnoseChecksAndChoosesTheDefaultFolder()
        {
            using (var folder = new TestFolder())
            {
                int code = Program.Main(new[] { "--diagnose", folder.File("diag.txt") });

                string text = File.ReadAllText(folder.File("diag.txt"));
                Assert.Equal(0, code);
                Assert.Contains("默认目录：可写，直通 I/O=", text);
                Assert.Contains("自动选择：默认可用", text);
                Assert.Contains("RESULT=DONE", text);
            }
        }

        [Fact]
        public void ResolveFallsBackToAnotherFolderOnTheDrive()
        {
            using (var folder = new TestFolder())
            {
                File.WriteAllText(folder.File("blocker"), "");
                DiskInfo disk = DiskInventory.GetDisks().Single(item => item.Root == "/");
                // This path runs through a file, so the directory can't be created. Resolve then
                // falls back to the real root disk's TestDirectory, flags the fallback and names
                // the refused path.
                string preferred = Path.Combine(folder.File("blocker"), "sub");

                string resolved = TestDirectoryResolver.Resolve(disk, preferred, out bool fallback, out string reason);

                Assert.Equal(disk.TestDirectory, resolved);
                Assert.True(fallback);
                Assert.Contains(preferred, reason);
            }
        }

        [Fact]
        public void ResolveReturnsNullWithReasonsWhenNoFolderWorks()
        {
            using (var folder = new TestFolder())
            {
                File.WriteAllText(folder.File("blocker"), "");
                // The fake disk's root is itself the file, so its DiskSpeedTestTemp folder can't
                // be created either. With both candidates failing, Resolve returns null and the
                // reason names every path it tried.
                var disk = new DiskInfo { Root = folder.File("blocker") + "/", DriveType = DriveType.Fixed };
                string preferred = Path.Combine(folder.File("blocker"), "sub");

                string resolved = TestDirectoryResolver.Resolve(disk, preferred, out bool fallback, out string reason);

                Assert.Null(resolved);
                Assert.Contains(preferred, reason);
                Assert.Contains(Path.Combine(disk.Root, "DiskSpeedTestTemp"), reason);
            }
        }
    }
}
