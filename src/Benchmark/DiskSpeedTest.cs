/*
 * Runs a disk speed benchmark against one temporary file on a chosen drive and reports throughput,
 * IOPS and latency. Run checks the options, refuses to start if the test file already exists,
 * checks free space and probes direct I/O. It then prepares the file when the mode needs one, and
 * runs the phases from TestModes.PhasesFor in order, reopening the file for each phase. Progress
 * goes out as BenchmarkProgress snapshots; the engine fields _completedBytes and _overall carry
 * totals across phases, and Cleanup always runs last to delete or keep the file. DiskInfo
 * describes a drive and picks where its test file should go.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

[assembly: AssemblyVersion("1.0.0.0")]

namespace DiskSpeedTest.Benchmark
{
    /// <summary>
    /// Holds per-run totals in instance fields that Run resets on entry, so one instance tracks the
    /// totals of only one run at a time.
    /// </summary>
    internal sealed class BenchmarkEngine
    {
        /// <summary>
        /// Headroom added on top of the test size in EnsureFreeSpace: a 1 GiB test needs
        /// 1,073,741,824 + 67,108,864 = 1,140,850,688 bytes free.
        /// </summary>
        private const long ReservedFreeSpace = 64L * 1024 * 1024;
        /// <summary>
        /// Random phases address only the first min(TestSizeBytes, 2 GiB) bytes of the file: an 8
        /// GiB test still picks among 2 GiB / 4096 = 524,288 blocks.
        /// </summary>
        private const long RandomRegionLimit = 2L * 1024 * 1024 * 1024;
        /// <summary>
        /// Size of every random operation, the minimum preparation block, and the unit that a
        /// sequential BlockSize must be a multiple of.
        /// </summary>
        private const int RandomBlockSize = 4096;
        /// <summary>
        /// Bytes of finished measured phases only; preparation is never added. Live reports show
        /// this plus the current phase's bytes.
        /// </summary>
        private long _completedBytes;
        /// <summary>
        /// Restarted by each Run and read by every report as OverallElapsed, so it includes
        /// preparation, settle pauses and cleanup.
        /// </summary>
        private readonly Stopwatch _overall = new Stopwatch();

        /// <summary>
        /// Returns the filled result on success. On cancellation it marks the result Cancelled and
        /// rethrows, and any other exception propagates; in every case Cleanup runs once the try
        /// block has been entered.
        /// </summary>
        public BenchmarkResult Run(BenchmarkOptions options, IProgress<BenchmarkProgress> progress, CancellationToken token)
        {
            // Validation runs before anything touches the disk, so bad options never create a
            // directory or a file.
            Validate(options);
            var result = new BenchmarkResult
            {
                DriveRoot = options.DriveRoot,
                TestPath = options.TestPath,
                TestSizeBytes = options.TestSizeBytes,
                BlockSize = options.BlockSize,
                Mode = options.Mode,
                StartedAt = DateTime.Now
            };
            // Totals from an earlier run on this instance are cleared here; without this, overall
            // bytes would keep growing across runs.
            _completedBytes = 0;
            _overall.Restart();

            string directory = Path.GetDirectoryName(options.TestPath);
            if (string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException("无法确定测试文件所在目录。");
            // This check sits outside the try block on purpose: throwing here skips the finally,
            // so Cleanup never deletes a file the benchmark did not create.
            if (File.Exists(options.TestPath))
                throw new IOException("测试文件路径已存在，为避免覆盖用户文件，测试已取消。");
            try
            {
                Directory.CreateDirectory(directory);
                // Runs after the directory exists; it throws only when space is clearly too low.
                EnsureFreeSpace(options);

                // The probe result decides the direct flag passed to every later NativeIo.Create
                // call and is recorded on the result.
                bool directIo = NativeIo.Probe(directory);
                result.DirectIo = directIo;
                if (!directIo) result.Notes.Add("当前磁盘或文件系统不支持直通 I/O，已使用系统缓存模式，读取速度可能偏高。");

                IReadOnlyList<BenchPhase> phases = TestModes.PhasesFor(options.Mode);
                if (phases.Count == 0) throw new InvalidOperationException("没有可执行的测试阶段。");
                // Read-only and random modes have no sequential write phase before them, so the
                // file is written here first. That time is not part of any phase result, and its
                // bytes are not added to _completedBytes.
                if (TestModes.NeedsPreparation(options.Mode))
                {
                    PrepareFile(options, directIo, progress, token);
                    // A short pause after preparation. In read-only mode the loop below pauses
                    // again before the read, for 600 ms of pauses in total.
                    Settle(token);
                    result.Notes.Add("读取测试前已生成测试文件；准备阶段不计入成绩。");
                }
                for (int index = 0; index < phases.Count; index++)
                {
                    token.ThrowIfCancellationRequested();
                    BenchPhase phase = phases[index];
                    // Pauses only before sequential reads, which follow either a sequential write
                    // or preparation.
                    if (phase == BenchPhase.SequentialRead) Settle(token);
                    PhaseResult phaseResult = RunPhase(phase, options, directIo, index + 1, phases.Count, progress, token);
                    // Adding the bytes after the phase finishes keeps the next phase's live
                    // OverallBytes equal to the finished phases plus its own progress.
                    _completedBytes += phaseResult.Bytes;
                    result.Phases.Add(phaseResult);
                    // Slowdown heuristic. It applies only to sequential writes of at least 512 MiB
                    // whose first half reached 150 MB/s. For example, a first half of 2000 MB/s
                    // and a second half of 1300 MB/s adds the note, because 1300 < 2000 × 0.72 =
                    // 1440.
                    if (phaseResult.Phase == BenchPhase.SequentialWrite &&
                        phaseResult.Bytes >= 512L * 1024 * 1024 &&
                        phaseResult.FirstHalfMBps >= 150 &&
                        phaseResult.SecondHalfMBps > 0 &&
                        phaseResult.SecondHalfMBps < phaseResult.FirstHalfMBps * 0.72)
                    {
                        result.Notes.Add("顺序写入后半程速度下降（" + Format.Speed(phaseResult.FirstHalfMBps) +
                            " → " + Format.Speed(phaseResult.SecondHalfMBps) + " MB/s），可能触发 SSD 的 SLC 缓存耗尽或温度降速。");
                    }
                    // Per-phase closing report. It is the only report that sets CompletedResult,
                    // so a listener can collect finished phases from it, and it sets TotalBytes
                    // equal to the bytes actually moved.
                    Report(progress, new BenchmarkProgress
                    {
                        Phase = phase,
                        PhaseIndex = index + 1,
                        PhaseCount = phases.Count,
                        Fraction = 1,
                        CurrentMBps = phaseResult.AverageMBps,
                        BytesDone = phaseResult.Bytes,
                        TotalBytes = phaseResult.Bytes,
                        Elapsed = phaseResult.Elapsed,
                        Operations = phaseResult.Operations,
                        Iops = phaseResult.Iops,
                        LatencyMs = phaseResult.AverageLatencyMs,
                        OverallBytes = _completedBytes,
                        OverallElapsed = _overall.Elapsed,
                        Message = phaseResult.Name + " 完成",
                        CompletedResult = phaseResult
                    });
                }

                // Stopped before TotalElapsed is read; the second Stop in finally has no further
                // effect on a stopped Stopwatch.
                _overall.Stop();
                result.TotalElapsed = _overall.Elapsed;
                // The Completed report is sent before returning, so listeners see it before the
                // Cleanup report that the finally block sends.
                Report(progress, new BenchmarkProgress
                {
                    Phase = BenchPhase.Completed,
                    PhaseIndex = phases.Count,
                    PhaseCount = phases.Count,
                    Fraction = 1,
                    OverallBytes = _completedBytes,
                    OverallElapsed = _overall.Elapsed,
                    Message = "测试完成"
                });
                return result;
            }
            catch (OperationCanceledException)
            {
                // The result is not returned on this path; setting the flag affects only code that
                // still holds this object.
                result.Cancelled = true;
                throw;
            }
            finally
            {
                _overall.Stop();
                // Cleanup runs after success, cancellation or any exception from inside the try
                // block, and it reports its own progress.
                Cleanup(options, result, progress);
            }
        }

        private static void Validate(BenchmarkOptions options)
        {
            if (string.IsNullOrWhiteSpace(options.TestPath)) throw new ArgumentException("测试文件路径不能为空。", "options");
            // 16L << 20 is 16,777,216 bytes, the smallest accepted test size.
            if (options.TestSizeBytes < 16L << 20) throw new ArgumentException("测试数据量不能小于 16 MB。", "options");
            // Accepts the four sequential-family modes (Full included) and the two random modes;
            // any other value is rejected here, before PhasesFor could return an empty list.
            if (!TestModes.IsSequential(options.Mode) && options.Mode != TestMode.RandomRead && options.Mode != TestMode.RandomWrite)
                throw new ArgumentException("未知的测试模式。", "options");
            // Both sides are normalised to end in one separator before comparing. DriveRoot "D:"
            // or "D:\" becomes "D:\", which must match the root of the full test path, ignoring
            // case.
            string root = Path.GetPathRoot(Path.GetFullPath(options.TestPath));
            string expected = options.DriveRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!string.Equals(root, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("测试文件必须位于所选磁盘上。");
            // Checked for every mode, because preparation also uses BlockSize. 1 MiB = 256 × 4096
            // passes; 6000 fails the modulo test, and 2048 fails the lower bound.
            if (options.BlockSize < RandomBlockSize || options.BlockSize % RandomBlockSize != 0)
                throw new ArgumentException("顺序测试块大小必须是 4 KB 的整数倍。", "options");
        }

        /// <summary>
        /// Only the not-enough-space InvalidOperationException escapes. Any other exception, for
        /// example from DriveInfo on a root it cannot read, is swallowed, and the test goes on
        /// without a space check.
        /// </summary>
        private static void EnsureFreeSpace(BenchmarkOptions options)
        {
            try
            {
                var drive = new DriveInfo(options.DriveRoot);
                long required = options.TestSizeBytes + ReservedFreeSpace;
                if (drive.AvailableFreeSpace < required)
                    throw new InvalidOperationException("磁盘可用空间不足：需要约 " + Format.Bytes(required) +
                        "，当前可用 " + Format.Bytes(drive.AvailableFreeSpace) + "。请减小测试数据量或清理磁盘。");
            }
            catch (InvalidOperationException) { throw; }
            catch { }
        }

        /// <summary>
        /// Writes TestSizeBytes of buffer contents to a new file, throttling progress reports. The
        /// block is clamped to between 4096 bytes and 4 MiB: a 16 MiB BlockSize writes in 4 MiB
        /// pieces, a 1 MiB one stays 1 MiB.
        /// </summary>
        private void PrepareFile(BenchmarkOptions options, bool direct, IProgress<BenchmarkProgress> progress, CancellationToken token)
        {
            long total = options.TestSizeBytes;
            long written = 0;
            int block = Math.Min(options.BlockSize, 4 * 1024 * 1024);
            block = Math.Max(block, RandomBlockSize);
            using (var buffer = new AlignedBuffer(block))
            {
                // Filled once; every block written repeats the same bytes.
                buffer.FillRandom();
                using (var file = NativeIo.Create(options.TestPath, true, true, direct))
                {
                    var watch = Stopwatch.StartNew();
                    TimeSpan lastReport = TimeSpan.Zero;
                    long lastReportBytes = 0;
                    while (written < total)
                    {
                        token.ThrowIfCancellationRequested();
                        // The last write can be shorter than a block. A 16 MiB + 1000-byte test
                        // with 4 MiB blocks ends with a 1000-byte write.
                        int requested = (int)Math.Min(block, total - written);
                        file.Write(buffer.Pointer, requested);
                        written += requested;
                        TimeSpan now = watch.Elapsed;
                        // Reports at most every 90 ms, plus one final report. The rate covers only
                        // the bytes since the last report, in decimal MB: 16,777,216 bytes in 0.1
                        // s is 167.8 MB/s.
                        if (now - lastReport >= TimeSpan.FromMilliseconds(90) || written >= total)
                        {
                            // Floor on the interval so two reports in the same tick cannot divide
                            // by zero.
                            double seconds = Math.Max(0.000001, (now - lastReport).TotalSeconds);
                            double mbps = (written - lastReportBytes) / 1000000.0 / seconds;
                            Report(progress, new BenchmarkProgress
                            {
                                Phase = BenchPhase.Prepare,
                                Fraction = Math.Min(1, written / (double)total),
                                CurrentMBps = mbps,
                                BytesDone = written,
                                TotalBytes = total,
                                Elapsed = now,
                                OverallBytes = _completedBytes,
                                OverallElapsed = _overall.Elapsed,
                                Message = "正在准备测试文件…"
                            });
                            lastReport = now;
                            lastReportBytes = written;
                        }
                    }
                    // Flushes before the timed phases start, so the file's contents are written
                    // out first.
                    file.Flush();
                    watch.Stop();
                }
            }
        }

        /// <summary>
        /// Maps each phase to the sequential or random routine with the matching write flag; the
        /// prepare, cleanup and completed phases are not runnable here.
        /// </summary>
        private PhaseResult RunPhase(BenchPhase phase, BenchmarkOptions options, bool direct, int phaseIndex, int phaseCount,
            IProgress<BenchmarkProgress> progress, CancellationToken token)
        {
            switch (phase)
            {
                case BenchPhase.SequentialWrite:
                    return RunSequential(phase, options, direct, phaseIndex, phaseCount, true, progress, token);
                case BenchPhase.SequentialRead:
                    return RunSequential(phase, options, direct, phaseIndex, phaseCount, false, progress, token);
                case BenchPhase.RandomRead:
                    return RunRandom(phase, options, direct, phaseIndex, phaseCount, false, progress, token);
                case BenchPhase.RandomWrite:
                    return RunRandom(phase, options, direct, phaseIndex, phaseCount, true, progress, token);
                default:
                    throw new InvalidOperationException("不支持的测试阶段。");
            }
        }

        /// <summary>
        /// Moves TestSizeBytes through the file in BlockSize pieces and measures average, peak and
        /// minimum interval rates. For writes it also records the rate before and after the halfway
        /// point.
        /// </summary>
        private PhaseResult RunSequential(BenchPhase phase, BenchmarkOptions options, bool direct, int phaseIndex, int phaseCount,
            bool write, IProgress<BenchmarkProgress> progress, CancellationToken token)
        {
            int block = options.BlockSize;
            long total = options.TestSizeBytes;
            long done = 0;
            long operations = 0;
            double peak = 0;
            double minimum = double.MaxValue;
            double firstHalf = 0, secondHalf = 0;
            double halfSeconds = 0;
            long halfDone = 0;
            using (var buffer = new AlignedBuffer(block))
            {
                buffer.FillRandom();
                using (var file = NativeIo.Create(options.TestPath, write, write, direct))
                {
                    var watch = Stopwatch.StartNew();
                    TimeSpan lastReport = TimeSpan.Zero;
                    long lastReportBytes = 0;
                    while (done < total)
                    {
                        token.ThrowIfCancellationRequested();
                        int requested = (int)Math.Min(block, total - done);
                        // A tail shorter than 4096 bytes is never issued. For 16 MiB + 1000 bytes
                        // with 1 MiB blocks, 16 operations run and done stops at 16,777,216.
                        if (requested < RandomBlockSize) break;
                        int actual;
                        if (write)
                        {
                            file.Write(buffer.Pointer, requested);
                            actual = requested;
                        }
                        else
                        {
                            actual = file.Read(buffer.Pointer, requested);
                            // A read returning zero or less ends the phase early with whatever was
                            // read so far.
                            if (actual <= 0) break;
                        }
                        done += actual;
                        operations++;
                        TimeSpan now = watch.Elapsed;
                        // Recorded once, only for writes, on the first operation that reaches
                        // total / 2. For 1 GiB in 1 MiB blocks that is block 512 (536,870,912
                        // bytes); if it took 2.0 s, the first half is 268.4 MB/s.
                        if (write && halfSeconds <= 0 && done >= total / 2)
                        {
                            halfSeconds = Math.Max(0.001, now.TotalSeconds);
                            halfDone = done;
                            firstHalf = done / 1000000.0 / halfSeconds;
                        }
                        // Reports at most every 55 ms, plus one report on the last operation.
                        if (now - lastReport >= TimeSpan.FromMilliseconds(55) || done >= total)
                        {
                            double seconds = Math.Max(0.000001, (now - lastReport).TotalSeconds);
                            double mbps = (done - lastReportBytes) / 1000000.0 / seconds;
                            // Samples from the first 80 ms and zero-rate intervals are kept out of
                            // peak and minimum, so the open-up period does not set the extremes.
                            if (mbps > 0 && now.TotalMilliseconds > 80)
                            {
                                peak = Math.Max(peak, mbps);
                                minimum = Math.Min(minimum, mbps);
                            }
                            Report(progress, new BenchmarkProgress
                            {
                                Phase = phase,
                                PhaseIndex = phaseIndex,
                                PhaseCount = phaseCount,
                                Fraction = Math.Min(1, done / (double)total),
                                CurrentMBps = mbps,
                                BytesDone = done,
                                TotalBytes = total,
                                Elapsed = now,
                                Operations = operations,
                                OverallBytes = _completedBytes + done,
                                OverallElapsed = _overall.Elapsed,
                                Message = write ? "正在顺序写入…" : "正在顺序读取…"
                            });
                            lastReport = now;
                            lastReportBytes = done;
                        }
                    }
                    // The flush happens before the watch stops, so write averages include the time
                    // to flush.
                    if (write) file.Flush();
                    watch.Stop();
                    double elapsedSeconds = Math.Max(0.000001, watch.Elapsed.TotalSeconds);
                    double average = done / 1000000.0 / elapsedSeconds;
                    // The rate after the halfway point: 1,073,741,824 bytes in 5 s with the half
                    // reached at 2 s gives 536.87 MB / 3 s = 179.0 MB/s.
                    if (write && halfSeconds > 0 && halfSeconds < elapsedSeconds)
                        secondHalf = (done - halfDone) / 1000000.0 / (elapsedSeconds - halfSeconds);
                    // Only reads send a closing report here; Run sends the per-phase report for
                    // both directions.
                    if (done > 0 && !write)
                        Report(progress, new BenchmarkProgress
                        {
                            Phase = phase,
                            PhaseIndex = phaseIndex,
                            PhaseCount = phaseCount,
                            Fraction = 1,
                            CurrentMBps = average,
                            BytesDone = done,
                            TotalBytes = total,
                            Elapsed = watch.Elapsed,
                            Operations = operations,
                            OverallBytes = _completedBytes + done,
                            OverallElapsed = _overall.Elapsed,
                            Message = write ? "顺序写入完成" : "顺序读取完成"
                        });
                    // With no qualifying sample, for example a phase shorter than 80 ms, the
                    // minimum falls back to the average. The peak is never reported below the
                    // average.
                    if (minimum == double.MaxValue) minimum = average;
                    return new PhaseResult
                    {
                        Phase = phase,
                        AverageMBps = average,
                        PeakMBps = Math.Max(peak, average),
                        MinimumMBps = minimum,
                        FirstHalfMBps = firstHalf,
                        SecondHalfMBps = secondHalf,
                        Elapsed = watch.Elapsed,
                        Bytes = done,
                        Operations = operations
                    };
                }
            }
        }

        /// <summary>
        /// Time-bound rather than size-bound: it issues one 4096-byte operation at a time at random
        /// block offsets until the duration passes. At least one operation always runs, because the
        /// time check comes after each one.
        /// </summary>
        private PhaseResult RunRandom(BenchPhase phase, BenchmarkOptions options, bool direct, int phaseIndex, int phaseCount,
            bool write, IProgress<BenchmarkProgress> progress, CancellationToken token)
        {
            long regionBytes = Math.Min(options.TestSizeBytes, RandomRegionLimit);
            // A 1 GiB region gives 262,144 blocks, a power of two, so the mask path is used. A 1.5
            // GiB region gives 393,216 blocks and uses modulo.
            long blockCount = Math.Max(1, regionBytes / RandomBlockSize);
            // For a power-of-two count, masking with count − 1 gives the same index as modulo.
            bool powerOfTwo = (blockCount & (blockCount - 1)) == 0;
            // Zero or a negative duration falls back to 5 seconds.
            TimeSpan duration = options.RandomDuration <= TimeSpan.Zero ? TimeSpan.FromSeconds(5) : options.RandomDuration;
            using (var buffer = new AlignedBuffer(RandomBlockSize))
            {
                buffer.FillRandom();
                using (var file = NativeIo.Create(options.TestPath, write, write, direct))
                {
                    // Seeded from the tick count so runs visit different offsets. A zero state
                    // would stay zero forever under the shift-xor step, which is why it is forced
                    // to 1.
                    ulong state = unchecked((ulong)(uint)Environment.TickCount ^ 0x9E3779B97F4A7C15UL);
                    if (state == 0) state = 1;
                    long operations = 0;
                    long bytes = 0;
                    double peak = 0;
                    double minimum = double.MaxValue;
                    var watch = Stopwatch.StartNew();
                    TimeSpan lastReport = TimeSpan.Zero;
                    long lastReportBytes = 0;
                    long lastReportOps = 0;
                    while (true)
                    {
                        // Checks for cancellation when the counter is 0, 32, 64 and so on, so
                        // cancelling waits for at most 32 operations.
                        if ((operations & 31) == 0) token.ThrowIfCancellationRequested();
                        ulong random = NextRandom(ref state);
                        // The index lies in [0, blockCount − 1], so every offset plus 4096 stays
                        // inside the region, which is no larger than the file.
                        long blockIndex = powerOfTwo ? (long)(random & (ulong)(blockCount - 1)) : (long)(random % (ulong)blockCount);
                        file.Seek(blockIndex * RandomBlockSize);
                        if (write)
                        {
                            file.Write(buffer.Pointer, RandomBlockSize);
                        }
                        else if (file.Read(buffer.Pointer, RandomBlockSize) != RandomBlockSize)
                        {
                            throw new IOException("4K 随机读取返回的数据长度不正确。");
                        }
                        operations++;
                        bytes += RandomBlockSize;
                        TimeSpan now = watch.Elapsed;
                        // Reports every 100 ms. Samples from the first 120 ms are kept out of peak
                        // and minimum.
                        if (now - lastReport >= TimeSpan.FromMilliseconds(100))
                        {
                            double seconds = Math.Max(0.000001, (now - lastReport).TotalSeconds);
                            double mbps = (bytes - lastReportBytes) / 1000000.0 / seconds;
                            double iops = (operations - lastReportOps) / seconds;
                            if (mbps > 0 && now.TotalMilliseconds > 120)
                            {
                                peak = Math.Max(peak, mbps);
                                minimum = Math.Min(minimum, mbps);
                            }
                            // TotalBytes is 0 because the phase has no byte target, and Fraction
                            // comes from time. LatencyMs is the cumulative average: 1000 ms over
                            // 20,000 operations is 0.05 ms.
                            Report(progress, new BenchmarkProgress
                            {
                                Phase = phase,
                                PhaseIndex = phaseIndex,
                                PhaseCount = phaseCount,
                                Fraction = Math.Min(1, now.TotalSeconds / duration.TotalSeconds),
                                CurrentMBps = mbps,
                                BytesDone = bytes,
                                TotalBytes = 0,
                                Elapsed = now,
                                Operations = operations,
                                Iops = iops,
                                LatencyMs = now.TotalMilliseconds / Math.Max(1, operations),
                                OverallBytes = _completedBytes + bytes,
                                OverallElapsed = _overall.Elapsed,
                                Message = write ? "正在 4K 随机写入…" : "正在 4K 随机读取…"
                            });
                            lastReport = now;
                            lastReportBytes = bytes;
                            lastReportOps = operations;
                        }
                        // The time is checked after the operation and the report, so the phase can
                        // run slightly past the duration.
                        if (now >= duration) break;
                    }
                    // Flush time counts toward the write results.
                    if (write) file.Flush();
                    watch.Stop();
                    double elapsedSeconds = Math.Max(0.000001, watch.Elapsed.TotalSeconds);
                    // For 100,000 operations in 5 s: 409,600,000 bytes gives 81.92 MB/s, 20,000
                    // IOPS and 1000 / 20,000 = 0.05 ms per operation.
                    double average = bytes / 1000000.0 / elapsedSeconds;
                    double resultIops = operations / elapsedSeconds;
                    double latency = watch.Elapsed.TotalMilliseconds / Math.Max(1, operations);
                    Report(progress, new BenchmarkProgress
                    {
                        Phase = phase,
                        PhaseIndex = phaseIndex,
                        PhaseCount = phaseCount,
                        Fraction = 1,
                        CurrentMBps = average,
                        BytesDone = bytes,
                        Elapsed = watch.Elapsed,
                        Operations = operations,
                        Iops = resultIops,
                        LatencyMs = latency,
                        OverallBytes = _completedBytes + bytes,
                        OverallElapsed = _overall.Elapsed,
                        Message = write ? "4K 随机写入完成" : "4K 随机读取完成"
                    });
                    if (minimum == double.MaxValue) minimum = average;
                    return new PhaseResult
                    {
                        Phase = phase,
                        AverageMBps = average,
                        PeakMBps = Math.Max(peak, average),
                        MinimumMBps = minimum,
                        Elapsed = watch.Elapsed,
                        Bytes = bytes,
                        Operations = operations,
                        Iops = resultIops,
                        AverageLatencyMs = latency
                    };
                }
            }
        }

        /// <summary>
        /// Xorshift-style step with shifts 13, 7 and 17 that updates the caller's state in place.
        /// Each step is invertible, so a nonzero state never becomes zero.
        /// </summary>
        private static ulong NextRandom(ref ulong state)
        {
            unchecked
            {
                state ^= state << 13;
                state ^= state >> 7;
                state ^= state << 17;
                return state;
            }
        }

        /// <summary>
        /// Owns one block of unmanaged memory from NativeMemoryCompat.Alloc. Dispose frees it and
        /// zeroes the pointer, so a second Dispose does nothing.
        /// </summary>
        private sealed class AlignedBuffer : IDisposable
        {
            public AlignedBuffer(int size)
            {
                Size = size;
                Pointer = NativeMemoryCompat.Alloc(size);
            }
            public IntPtr Pointer { get; private set; }
            public int Size { get; }
            /// <summary>
            /// Uses a fixed seed, so the buffer holds the same bytes on every run. It stores 8
            /// bytes per step; every size passed in is a multiple of 4096, so the last store ends
            /// exactly at Size.
            /// </summary>
            public unsafe void FillRandom()
            {
                byte* p = (byte*)Pointer.ToPointer();
                unchecked
                {
                    ulong state = 0x9E3779B97F4A7C15UL;
                    for (int offset = 0; offset < Size; offset += 8)
                    {
                        state ^= state << 13;
                        state ^= state >> 7;
                        state ^= state << 17;
                        *(long*)(p + offset) = (long)state;
                    }
                }
            }
            public void Dispose()
            {
                if (Pointer != IntPtr.Zero) { NativeMemoryCompat.Free(Pointer); Pointer = IntPtr.Zero; }
            }
        }

        /// <summary>
        /// Three 100 ms sleeps, 300 ms in total, with a cancellation check before each, so
        /// cancelling during the pause takes effect within about 100 ms.
        /// </summary>
        private void Settle(CancellationToken token)
        {
            for (int i = 0; i < 3; i++)
            {
                token.ThrowIfCancellationRequested();
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Reports the cleanup phase, then deletes the test file or keeps it with a note. Failures
        /// become notes instead of exceptions, because an exception thrown from Run's finally block
        /// would replace the exception already in flight.
        /// </summary>
        private void Cleanup(BenchmarkOptions options, BenchmarkResult result, IProgress<BenchmarkProgress> progress)
        {
            Report(progress, new BenchmarkProgress
            {
                Phase = BenchPhase.Cleanup,
                Fraction = 1,
                OverallBytes = _completedBytes,
                OverallElapsed = _overall.Elapsed,
                Message = "正在清理临时文件…"
            });
            try
            {
                // The file may not exist, for example when the run failed before preparation or
                // the first write opened it.
                if (File.Exists(options.TestPath))
                {
                    if (options.KeepTestFile) result.Notes.Add("测试文件已保留：" + options.TestPath);
                    else File.Delete(options.TestPath);
                }
            }
            catch (Exception ex)
            {
                result.Notes.Add("临时文件删除失败，可手动删除：" + options.TestPath + "（" + ex.Message + "）");
            }
        }

        /// <summary>
        /// A null progress sink is allowed; reports are then dropped.
        /// </summary>
        private static void Report(IProgress<BenchmarkProgress> progress, BenchmarkProgress value)
        {
            if (progress != null) progress.Report(value);
        }
    }

    /// <summary>
    /// The default empty DriveRoot and TestPath do not pass Validate, so callers must set both.
    /// </summary>
    public sealed class BenchmarkOptions
    {
        public string DriveRoot { get; set; } = "";
        public string TestPath { get; set; } = "";
        /// <summary>
        /// The defaults are a 1 GiB test, 1 MiB sequential blocks and 5 s random phases.
        /// </summary>
        public long TestSizeBytes { get; set; } = 1024L * 1024L * 1024L;
        public int BlockSize { get; set; } = 1024 * 1024;
        public TestMode Mode { get; set; }
        public TimeSpan RandomDuration { get; set; } = TimeSpan.FromSeconds(5);
        public bool KeepTestFile { get; set; }
    }

    /// <summary>
    /// Sequential phases fill the half-speed fields (only writes set them) and leave Iops and
    /// latency at 0. Random phases fill Iops and latency and leave the halves at 0. All rates are
    /// in decimal MB/s (1,000,000 bytes).
    /// </summary>
    public sealed class PhaseResult
    {
        public BenchPhase Phase { get; set; }
        public double AverageMBps { get; set; }
        public double PeakMBps { get; set; }
        public double MinimumMBps { get; set; }
        public double FirstHalfMBps { get; set; }
        public double SecondHalfMBps { get; set; }
        public TimeSpan Elapsed { get; set; }
        public long Bytes { get; set; }
        public long Operations { get; set; }
        public double Iops { get; set; }
        public double AverageLatencyMs { get; set; }
        public string Name { get { return PhaseNames.Get(Phase); } }
        public bool IsRandom { get { return Phase == BenchPhase.RandomRead || Phase == BenchPhase.RandomWrite; } }
    }

    /// <summary>
    /// One snapshot per report. Random phases send TotalBytes 0 while running, and only Run's
    /// per-phase closing report carries CompletedResult.
    /// </summary>
    public sealed class BenchmarkProgress
    {
        public BenchPhase Phase { get; set; }
        public int PhaseIndex { get; set; }
        public int PhaseCount { get; set; }
        public double Fraction { get; set; }
        public double CurrentMBps { get; set; }
        public long BytesDone { get; set; }
        public long TotalBytes { get; set; }
        public TimeSpan Elapsed { get; set; }
        public long Operations { get; set; }
        public double Iops { get; set; }
        public double LatencyMs { get; set; }
        public long OverallBytes { get; set; }
        public TimeSpan OverallElapsed { get; set; }
        public string Message { get; set; } = "";
        public PhaseResult CompletedResult { get; set; }
    }

    public sealed class BenchmarkResult
    {
        public string DriveRoot { get; set; } = "";
        public string TestPath { get; set; } = "";
        public long TestSizeBytes { get; set; }
        public int BlockSize { get; set; }
        public TestMode Mode { get; set; }
        public DateTime StartedAt { get; set; }
        public TimeSpan TotalElapsed { get; set; }
        public bool DirectIo { get; set; }
        public bool Cancelled { get; set; }
        /// <summary>
        /// Recomputed from Phases on every read, so preparation bytes are never included.
        /// </summary>
        public long TotalBytes { get { return Phases.Sum(phase => phase.Bytes); } }
        public List<PhaseResult> Phases { get; } = new List<PhaseResult>();
        public List<string> Notes { get; } = new List<string>();
    }

    public static class PhaseNames
    {
        public static string Get(BenchPhase phase)
        {
            switch (phase)
            {
                case BenchPhase.Prepare: return "准备测试文件";
                case BenchPhase.SequentialWrite: return "顺序写入";
                case BenchPhase.SequentialRead: return "顺序读取";
                case BenchPhase.RandomRead: return "4K 随机读取";
                case BenchPhase.RandomWrite: return "4K 随机写入";
                case BenchPhase.Cleanup: return "清理临时文件";
                case BenchPhase.Completed: return "测试完成";
                // Any other phase value falls back to the waiting-to-start text.
                default: return "等待开始";
            }
        }

        /// <summary>
        /// True only for the four timed phases; prepare, cleanup and completed are bookkeeping
        /// steps.
        /// </summary>
        public static bool IsMeasured(BenchPhase phase)
        {
            return phase == BenchPhase.SequentialWrite || phase == BenchPhase.SequentialRead ||
                phase == BenchPhase.RandomRead || phase == BenchPhase.RandomWrite;
        }

        public static bool IsRandom(BenchPhase phase)
        {
            return phase == BenchPhase.RandomRead || phase == BenchPhase.RandomWrite;
        }
    }

    public sealed class TestModeInfo
    {
        public TestModeInfo(TestMode mode, string name)
        {
            Mode = mode;
            Name = name;
        }
        public TestMode Mode { get; }
        public string Name { get; }
    }

    public static class TestModes
    {
        /// <summary>
        /// Entries are searched in this order by NameOf.
        /// </summary>
        public static readonly TestModeInfo[] All =
        {
            new TestModeInfo(TestMode.SequentialReadWrite, "顺序读写（先写后读）"),
            new TestModeInfo(TestMode.SequentialWriteOnly, "仅顺序写入"),
            new TestModeInfo(TestMode.SequentialReadOnly, "仅顺序读取"),
            new TestModeInfo(TestMode.RandomRead, "4K 随机读取（IOPS）"),
            new TestModeInfo(TestMode.RandomWrite, "4K 随机写入（IOPS）"),
            new TestModeInfo(TestMode.Full, "SSD 完整测试（顺序 + 4K）")
        };

        public static string NameOf(TestMode mode)
        {
            foreach (var item in All) if (item.Mode == mode) return item.Name;
            // A mode missing from All falls back to its enum name.
            return mode.ToString();
        }

        /// <summary>
        /// Full counts as sequential because it begins with sequential phases; Validate relies on
        /// this to accept it.
        /// </summary>
        public static bool IsSequential(TestMode mode)
        {
            return mode == TestMode.SequentialReadWrite || mode == TestMode.SequentialWriteOnly ||
                mode == TestMode.SequentialReadOnly || mode == TestMode.Full;
        }

        /// <summary>
        /// Order matters. A write always comes before a read of the same run, so Full's sequential
        /// read and random read use the file written by the sequential write.
        /// </summary>
        public static IReadOnlyList<BenchPhase> PhasesFor(TestMode mode)
        {
            switch (mode)
            {
                case TestMode.SequentialReadWrite:
                    return new[] { BenchPhase.SequentialWrite, BenchPhase.SequentialRead };
                case TestMode.SequentialWriteOnly:
                    return new[] { BenchPhase.SequentialWrite };
                case TestMode.SequentialReadOnly:
                    return new[] { BenchPhase.SequentialRead };
                case TestMode.RandomRead:
                    return new[] { BenchPhase.RandomRead };
                case TestMode.RandomWrite:
                    return new[] { BenchPhase.RandomWrite };
                case TestMode.Full:
                    return new[]
                    {
                        BenchPhase.SequentialWrite,
                        BenchPhase.SequentialRead,
                        BenchPhase.RandomRead,
                        BenchPhase.RandomWrite
                    };
                default:
                    // An unknown mode gives an empty list, and Run then throws instead of running
                    // nothing.
                    return new BenchPhase[0];
            }
        }

        /// <summary>
        /// True for exactly the modes whose first phase is not a sequential write, so they have a
        /// full-size file before anything is measured.
        /// </summary>
        public static bool NeedsPreparation(TestMode mode)
        {
            return mode == TestMode.SequentialReadOnly || mode == TestMode.RandomRead || mode == TestMode.RandomWrite;
        }
    }
}


namespace DiskSpeedTest.Benchmark
{
    /// <summary>
    /// Drive description whose properties can be set only while the object is created; the text
    /// properties build display strings from those values.
    /// </summary>
    internal sealed class DiskInfo
    {
        public string Root { get; init; } = "";
        public string Label { get; init; } = "";
        public string FileSystemName { get; init; } = "";
        public long TotalBytes { get; init; }
        public long FreeBytes { get; init; }
        public DriveType DriveType { get; init; }
        public string Model { get; init; } = "";
        public string Serial { get; init; } = "";
        public string BusType { get; init; } = "";
        public bool? IsSsd { get; init; }

        /// <summary>
        /// "C:\" becomes "C:".
        /// </summary>
        public string Letter { get { return Root.TrimEnd('\\'); } }
        public string DisplayName
        {
            get
            {
                // An empty or whitespace label is replaced by the drive type name, so an unlabeled
                // fixed drive shows the local-disk text.
                string name = string.IsNullOrWhiteSpace(Label) ? DriveTypeName : Label;
                return Letter + "   " + name + "   ·   " + FormatBytes(TotalBytes);
            }
        }
        public string DriveTypeName
        {
            get
            {
                switch (DriveType)
                {
                    case DriveType.Fixed: return "本地磁盘";
                    case DriveType.Removable: return "可移动磁盘";
                    case DriveType.Network: return "网络磁盘";
                    default: return "磁盘";
                }
            }
        }
        public string MediaText
        {
            get
            {
                // A removable drive overrides the SSD flag. IsSsd null gives the generic text. For
                // example, bus "SATA", IsSsd true and a model give "SATA SSD · " plus the model.
                string media;
                if (DriveType == DriveType.Removable) media = "可移动磁盘";
                else if (IsSsd == true) media = string.IsNullOrEmpty(BusType) ? "SSD" : BusType + " SSD";
                else if (IsSsd == false) media = string.IsNullOrEmpty(BusType) ? "HDD" : BusType + " HDD";
                else media = string.IsNullOrEmpty(BusType) ? DriveTypeName : BusType + " 磁盘";
                return string.IsNullOrWhiteSpace(Model) ? media : media + " · " + Model;
            }
        }
        public string FilesystemText
        {
            get { return (string.IsNullOrWhiteSpace(FileSystemName) ? "未知文件系统" : FileSystemName) + " · " + DriveTypeName; }
        }
        /// <summary>
        /// If the temp directory is on this drive, the test goes into a subfolder of it. Otherwise
        /// it goes under the drive root: with temp on "C:\Temp\" and Root "D:\", the result is
        /// "D:\DiskSpeedTestTemp".
        /// </summary>
        public string TestDirectory
        {
            get
            {
                string temp = Path.GetTempPath();
                string tempRoot = Path.GetPathRoot(temp);
                if (string.Equals(tempRoot?.TrimEnd('\\'), Root.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
                    return Path.Combine(temp, "DiskSpeedTest");
                return Path.Combine(Root, "DiskSpeedTestTemp");
            }
        }

        public static string FormatBytes(long bytes) { return Format.Bytes(bytes); }
    }
}
