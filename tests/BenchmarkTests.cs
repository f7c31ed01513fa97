/*
 * Exercises the benchmark engine against a throwaway folder, both through the --selftest command
 * line and by calling BenchmarkEngine.Run directly with options from one helper. Invalid options,
 * an already existing file and a cancelled run must each fail without creating, changing or
 * leaving a file. Read-only and random modes must run an unscored preparation phase first. The
 * test file must be deleted after the run unless KeepTestFile is set.
 */
using System;
using System.IO;
using System.Threading;
using DiskSpeedTest.Benchmark;
using Xunit;

namespace DiskSpeedTest.Tests
{
    public class BenchmarkTests
    {
        /// <summary>
        /// Builds the smallest options these checks accept. 16L &lt;&lt; 20 is 16 × 1,048,576 =
        /// 16,777,216 bytes, and the random phase is cut to 200 ms so the random-read case stays
        /// quick. DriveRoot is taken from the path itself, so the drive check passes unless a test
        /// overrides it.
        /// </summary>
        private static BenchmarkOptions Options(string path, TestMode mode)
        {
            return new BenchmarkOptions
            {
                DriveRoot = Path.GetPathRoot(path),
                TestPath = path,
                TestSizeBytes = 16L << 20,
                Mode = mode,
                RandomDuration = TimeSpan.FromMilliseconds(200)
            };
        }

        [Fact]
        public void SelfTestRunsTheBenchmarkAndWritesItsReport()
        {
            using (var folder = new TestFolder())
            {
                // The report file is read afterwards: existsAfter=False shows the work file was
                // removed once the run ended, and the two phase lines show that mode "rw" wrote
                // first and then read.
                int code = Program.Main(new[] { "--selftest", folder.File("out.txt"), folder.File("work/disk.tmp"), "16", "rw" });

                string text = File.ReadAllText(folder.File("out.txt"));
                Assert.Equal(0, code);
                Assert.Contains("RESULT=OK", text);
                Assert.Contains("phase=SequentialWrite;", text);
                Assert.Contains("phase=SequentialRead;", text);
                Assert.Contains("existsAfter=False", text);
                Assert.Contains("测试模式：顺序读写（先写后读）", text);
                Assert.Contains("顺序读取：平均", text);
            }
        }

        [Fact]
        public void ValidateRefusesSmallSizeOddBlockAndAnotherDrive()
        {
            using (var folder = new TestFolder())
            {
                var engine = new BenchmarkEngine();
                BenchmarkOptions small = Options(folder.File("a.tmp"), TestMode.SequentialWriteOnly);
                // One byte under 16 MiB, so the size floor rejects it with a message naming 16 MB.
                small.TestSizeBytes = (16L << 20) - 1;
                BenchmarkOptions oddBlock = Options(folder.File("a.tmp"), TestMode.SequentialWriteOnly);
                // 4608 bytes is a multiple of 512 but not of 4096, so the block-size check rejects
                // it.
                oddBlock.BlockSize = 4096 + 512;
                BenchmarkOptions otherDrive = Options(folder.File("a.tmp"), TestMode.SequentialWriteOnly);
                // A root that differs from the test path's root makes Run throw
                // InvalidOperationException rather than ArgumentException.
                otherDrive.DriveRoot = @"Z:\";

                Assert.Contains("16 MB", Assert.Throws<ArgumentException>(() => engine.Run(small, null, CancellationToken.None)).Message);
                Assert.Contains("4 KB", Assert.Throws<ArgumentException>(() => engine.Run(oddBlock, null, CancellationToken.None)).Message);
                Assert.Throws<InvalidOperationException>(() => engine.Run(otherDrive, null, CancellationToken.None));
                // None of the three rejected runs created the file, so validation finishes before
                // anything is written.
                Assert.False(File.Exists(folder.File("a.tmp")));
            }
        }

        [Fact]
        public void AnExistingTestFileIsRefusedAndKept()
        {
            using (var folder = new TestFolder())
            {
                File.WriteAllText(folder.File("user.dat"), "user data");

                // The engine refuses a path that already exists, and the next check shows the
                // user's content was neither overwritten nor deleted.
                Assert.Throws<IOException>(() => new BenchmarkEngine().Run(Options(folder.File("user.dat"), TestMode.SequentialWriteOnly), null, CancellationToken.None));

                Assert.Equal("user data", File.ReadAllText(folder.File("user.dat")));
            }
        }

        [Fact]
        public void CancellingARunLeavesNoFileBehind()
        {
            using (var folder = new TestFolder())
            using (var cts = new CancellationTokenSource())
            {
                var progress = new ProgressLog<BenchmarkProgress>(report =>
                {
                    // Cancels from inside the first write-phase progress report, so cancellation
                    // lands mid-run after the test file has been created.
                    if (report.Phase == BenchPhase.SequentialWrite) cts.Cancel();
                });

                // ThrowsAny also accepts subclasses of OperationCanceledException.
                Assert.ThrowsAny<OperationCanceledException>(() =>
                    new BenchmarkEngine().Run(Options(folder.File("c.tmp"), TestMode.SequentialReadWrite), progress, cts.Token));

                Assert.False(File.Exists(folder.File("c.tmp")));
            }
        }

        [Theory]
        [InlineData(TestMode.SequentialReadOnly, BenchPhase.SequentialRead)]
        [InlineData(TestMode.RandomRead, BenchPhase.RandomRead)]
        public void ReadOnlyAndRandomModesPrepareTheirFileFirst(TestMode mode, BenchPhase measured)
        {
            using (var folder = new TestFolder())
            {
                // Idle means nothing has been recorded yet, so only the phase of the very first
                // report is kept.
                BenchPhase first = BenchPhase.Idle;
                var progress = new ProgressLog<BenchmarkProgress>(report =>
                {
                    if (first == BenchPhase.Idle) first = report.Phase;
                });

                BenchmarkResult result = new BenchmarkEngine().Run(Options(folder.File("p.tmp"), mode), progress, CancellationToken.None);

                Assert.Equal(BenchPhase.Prepare, first);
                // Prepare is reported through progress but is not in Phases; only the measured
                // phase is listed, and it must have moved bytes.
                Assert.Equal(measured, Assert.Single(result.Phases).Phase);
                Assert.True(result.Phases[0].Bytes > 0);
                Assert.Contains("读取测试前已生成测试文件；准备阶段不计入成绩。", result.Notes);
                Assert.False(File.Exists(folder.File("p.tmp")));
            }
        }

        [Fact]
        public void KeepTestFileKeepsItAndSaysWhere()
        {
            using (var folder = new TestFolder())
            {
                BenchmarkOptions options = Options(folder.File("k.tmp"), TestMode.SequentialWriteOnly);
                // With KeepTestFile the file survives the run, and its full 16 MiB length shows
                // the write phase completed.
                options.KeepTestFile = true;

                BenchmarkResult result = new BenchmarkEngine().Run(options, null, CancellationToken.None);

                Assert.Contains("测试文件已保留：" + folder.File("k.tmp"), result.Notes);
                Assert.Equal(16L << 20, new FileInfo(folder.File("k.tmp")).Length);
            }
        }
    }
}
