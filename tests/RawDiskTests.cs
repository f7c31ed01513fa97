/*
 * These tests exercise the raw-disk path against disks set up through TestFolder, which is
 * disposed at the end of each using block. The first test runs Program.Main with --rawtest and
 * checks the report file it writes. The others call RawDiskTester directly. RunScan walks a disk
 * in 1 MB blocks and records bad blocks, transient errors and aborts. RunRead reads a requested
 * byte count and throws on a read error or a cancelled token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DiskSpeedTest.Benchmark;
using Xunit;

namespace DiskSpeedTest.Tests
{
    public class RawDiskTests
    {
        /// <summary>
        /// 1048576 bytes, which is 2048 sectors of 512 bytes.
        /// </summary>
        private const long MB = 1024 * 1024;

        [Fact]
        public void RawTestListsTheDisksAndReadsAndScansOne()
        {
            using (var folder = new TestFolder())
            {
                int code = Program.Main(new[] { "--rawtest", folder.File("raw.txt"), "0", "16" });

                string text = File.ReadAllText(folder.File("raw.txt"));
                Assert.Equal(0, code);
                Assert.Contains("disks=2", text);
                Assert.Contains("disk=1;model=DST Stand-in SATA HDD;size=33554432;sector=512;bus=SATA;ssd=False", text);
                Assert.Contains("read;", text);
                // 16777216 is 16 * MB, which matches the last argument passed to Main.
                Assert.Contains("bytes=16777216;", text);
                Assert.Contains("scan;bad=0;transient=0;bytes=16777216;", text);
                Assert.Contains("RESULT=OK", text);
            }
        }

        [Fact]
        public void ScanListsBadBlocksAndCountsAFlakySectorAsTransient()
        {
            // Sectors 4100 and 10240-10241 lie in 1 MB blocks 2 and 5; sector 6200 is in block 3.
            using (var folder = new TestFolder().Disk(0, 8, "BadSectors=4100,10240-10241\nFlakySectors=6200"))
            {
                PhysicalDiskInfo disk = PhysicalDiskInventory.GetDisks().Single();
                var messages = new List<string>();
                int lastBad = -1;

                RawScanResult result = RawDiskTester.RunScan(disk, 0, new ProgressLog<RawTestProgress>(report =>
                {
                    messages.Add(report.Message);
                    lastBad = report.BadBlocks;
                }), CancellationToken.None, 1);

                Assert.Equal(8 * MB, result.Bytes);
                Assert.Equal(2, result.BadBlocks);
                // Flaky sector 6200 is counted only as a transient error. It adds no bad block, so
                // BadBlocks stays at 2.
                Assert.Equal(1, result.TransientErrors);
                Assert.False(result.Aborted);
                Assert.Equal(new[] { 2 * MB, 5 * MB }, result.BadBlockList.Select(block => block.Offset));
                // The LBA is the byte offset divided by 512. For example, 2 MB / 512 = 4096, so
                // sector 4100 falls in the block that starts at LBA 4096.
                Assert.Equal(new[] { 2 * MB / 512, 5 * MB / 512 }, result.BadBlockList.Select(block => block.Lba));
                Assert.All(result.BadBlockList, block => Assert.Equal((int)MB, block.Size));
                Assert.All(result.BadBlockList, block => Assert.False(string.IsNullOrEmpty(block.Error)));
                Assert.All(messages, message => Assert.Equal("坏道扫描", message));
                // The last progress report already carries the final bad-block count.
                Assert.Equal(2, lastBad);
            }
        }

        [Fact]
        public void ScanStopsAfterALongRunOfBadBlocks()
        {
            // Sectors 2048 to 98303 cover bytes 1 MB to 48 MB, so every block after block 0 is
            // bad.
            using (var folder = new TestFolder().Disk(0, 48, "BadSectors=2048-98303"))
            {
                RawScanResult result = RawDiskTester.RunScan(PhysicalDiskInventory.GetDisks().Single(), 0, null, CancellationToken.None, 0);

                Assert.True(result.Aborted);
                Assert.Equal(32, result.BadBlocks);
                // 33 MB is the good block 0 plus the 32 bad blocks scanned before the abort.
                Assert.Equal(33 * MB, result.Bytes);
            }
        }

        [Fact]
        public void ReadCoversTheRequestedBytesStopsAtAnErrorAndOnTheToken()
        {
            using (var folder = new TestFolder().Disk(0, 8, "BadSectors=12288"))
            using (var cts = new CancellationTokenSource())
            {
                PhysicalDiskInfo disk = PhysicalDiskInventory.GetDisks().Single();

                // Sector 12288 sits at byte offset 6 MB, so a 5 MB read finishes before it.
                RawReadResult result = RawDiskTester.RunRead(disk, 5 * MB, null, CancellationToken.None, 1024 * 1024);
                IOException error = Assert.Throws<IOException>(() => RawDiskTester.RunRead(disk, 0, null, CancellationToken.None, 1024 * 1024));
                // The token is cancelled before the call, so RunRead must throw before it returns
                // any result.
                cts.Cancel();

                Assert.Equal(5 * MB, result.Bytes);
                Assert.Contains((6 * MB).ToString(), error.Message);
                Assert.ThrowsAny<OperationCanceledException>(() => RawDiskTester.RunRead(disk, 0, null, cts.Token, 1024 * 1024));
            }
        }
    }
}
