/*
 * Implements headless command-line modes that run a file benchmark, read disk health, perform a
 * raw physical-disk read and scan, diagnose test-directory writability, or list drives, each
 * producing a plain text report and a process exit code. Every mode takes its output file from
 * args[1] and further positional arguments from index 2 on, leaving args[0] to the caller. Reports
 * are built in a StringBuilder and handed to Write, which falls back to other locations when the
 * requested path fails. Exceptions are caught and written into the report instead of propagating.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DiskSpeedTest.Benchmark;

namespace DiskSpeedTest
{
    internal static class SelfTest
    {
        /// <summary>
        /// Runs one file-based benchmark and reports per-phase figures followed by the full report.
        /// It returns 0 with RESULT=OK or 1 with RESULT=FAIL plus the exception text, and the
        /// report is written in both cases.
        /// </summary>
        public static int Run(string[] args)
        {
            var output = args.Length > 1 && !string.IsNullOrWhiteSpace(args[1])
                ? args[1]
                : Path.Combine(Environment.CurrentDirectory, "selftest-result.txt");
            var workspaceFile = args.Length > 2 && !string.IsNullOrWhiteSpace(args[2])
                ? args[2]
                : Path.Combine(Environment.CurrentDirectory, "_selftest", "disk_selftest.tmp");
            // Size in megabytes comes from args[3], clamped to 16..16384; a missing or unparsable
            // value gives 128, so "5" becomes 16 and "20000" becomes 16384.
            var sizeMb = args.Length > 3 && long.TryParse(args[3], out var parsed) ? MathCompat.Clamp(parsed, 16, 16384) : 128;
            // An absent mode argument passes "Full", which ParseMode does not list, so it reaches
            // TestMode.Full through the default branch.
            var mode = ParseMode(args.Length > 4 ? args[4] : TestMode.Full.ToString());
            var fullPath = Path.GetFullPath(workspaceFile);
            var directory = Path.GetDirectoryName(fullPath);
            // The drive root derived from the resolved test path is used both as the benchmark's
            // drive and to look up the matching DiskInfo below.
            var root = Path.GetPathRoot(fullPath) ?? "C:\\";

            var builder = new StringBuilder();
            builder.AppendLine("SELFTEST");
            builder.AppendLine("time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AppendLine("path=" + fullPath);
            builder.AppendLine("sizeMB=" + sizeMb);
            builder.AppendLine("mode=" + mode);

            try
            {
                if (directory != null) Directory.CreateDirectory(directory);
                // A leftover file from an earlier run is removed so the benchmark starts from a
                // fresh file.
                if (File.Exists(fullPath)) File.Delete(fullPath);

                var options = new BenchmarkOptions
                {
                    DriveRoot = root,
                    TestPath = fullPath,
                    TestSizeBytes = sizeMb * 1024L * 1024L,
                    BlockSize = 1024 * 1024,
                    Mode = mode,
                    RandomDuration = TimeSpan.FromSeconds(3)
                };

                var engine = new BenchmarkEngine();
                // With no progress callback and a token that never cancels, this call blocks until
                // the benchmark finishes or throws.
                var result = engine.Run(options, null, System.Threading.CancellationToken.None);
                // Roots are matched case-insensitively; if no drive matches, disk stays null and
                // is passed to ReportBuilder.Build as is.
                var disk = DiskInventory.GetDisks().FirstOrDefault(item => string.Equals(item.Root, root, StringComparison.OrdinalIgnoreCase));
                builder.AppendLine("directIo=" + result.DirectIo);
                builder.AppendLine("totalSeconds=" + result.TotalElapsed.TotalSeconds.ToString("0.000"));
                builder.AppendLine("totalBytes=" + result.TotalBytes);
                foreach (var phase in result.Phases)
                {
                    builder.AppendLine(string.Format(
                        "phase={0};avgMBps={1:0.00};peakMBps={2:0.00};", phase.Phase, phase.AverageMBps, phase.PeakMBps) +
                        string.Format("seconds={0:0.000};bytes={1};", phase.Elapsed.TotalSeconds, phase.Bytes) +
                        string.Format("iops={0:0.0};latencyMs={1:0.0000};", phase.Iops, phase.AverageLatencyMs) +
                        string.Format("firstHalf={0:0.0};secondHalf={1:0.0}", phase.FirstHalfMBps, phase.SecondHalfMBps));
                }
                // Records whether the test file still exists after the run, showing whether the
                // engine removed it.
                builder.AppendLine("existsAfter=" + File.Exists(fullPath));
                builder.AppendLine("RESULT=OK");
                builder.AppendLine();
                builder.AppendLine(ReportBuilder.Build(result, disk));
                Write(output, builder.ToString());
                return 0;
            }
            catch (Exception ex)
            {
                builder.AppendLine("RESULT=FAIL");
                builder.AppendLine(ex.ToString());
                Write(output, builder.ToString());
                return 1;
            }
        }

        /// <summary>
        /// Reads storage health for one physical disk chosen by number from args[2]. A missing,
        /// unparsable or unmatched number silently falls back to the first enumerated disk; with no
        /// disks at all, or on any exception, it writes an error text and returns 1.
        /// </summary>
        public static int Health(string[] args)
        {
            var output = args.Length > 1 && !string.IsNullOrWhiteSpace(args[1])
                ? args[1]
                : Path.Combine(Environment.CurrentDirectory, "health-result.txt");
            try
            {
                var disks = PhysicalDiskInventory.GetDisks();
                PhysicalDiskInfo disk = null;
                if (args.Length > 2 && int.TryParse(args[2], out var number))
                {
                    disk = disks.FirstOrDefault(item => item.Number == number);
                }
                disk = disk ?? disks.FirstOrDefault();
                if (disk == null)
                {
                    Write(output, "未找到物理磁盘。\r\n");
                    return 1;
                }
                var info = StorageHealthReader.Query(disk);
                Write(output, StorageHealthReport.Build(info));
                return 0;
            }
            catch (Exception ex)
            {
                Write(output, "读取健康信息失败：\r\n" + ex);
                return 1;
            }
        }

        public static int RawTest(string[] args)
        {
            var output = args.Length > 1 && !string.IsNullOrWhiteSpace(args[1])
                ? args[1]
                : Path.Combine(Environment.CurrentDirectory, "rawtest-result.txt");
            // Size in megabytes comes from args[3], clamped to 16..4096 with a default of 64, and
            // the same byte count is used for both the read and the scan. Disk selection from
            // args[2] follows the same first-disk fallback as Health.
            var sizeMb = args.Length > 3 && long.TryParse(args[3], out var parsed) ? MathCompat.Clamp(parsed, 16, 4096) : 64;
            var builder = new StringBuilder();
            builder.AppendLine("RAW DISK TEST");
            builder.AppendLine("time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AppendLine("admin=" + (RawDiskAccess.IsAdministrator() ? "yes" : "no"));
            try
            {
                var disks = PhysicalDiskInventory.GetDisks();
                builder.AppendLine("disks=" + disks.Count);
                // Every enumerated disk is listed before the target is chosen, so the report shows
                // the candidates even when the run later fails.
                foreach (var disk in disks)
                {
                    builder.AppendLine(
                        string.Format("disk={0};model={1};size={2};", disk.Number, disk.Model, disk.Size) +
                        string.Format("sector={0};bus={1};ssd={2}", disk.BytesPerSector, disk.BusType, disk.IsSsd));
                }

                PhysicalDiskInfo target = null;
                if (args.Length > 2 && int.TryParse(args[2], out var number))
                {
                    target = disks.FirstOrDefault(disk => disk.Number == number);
                }
                target = target ?? disks.FirstOrDefault();
                if (target == null)
                {
                    builder.AppendLine("RESULT=FAIL");
                    builder.AppendLine("no physical disk found");
                    Write(output, builder.ToString());
                    return 1;
                }
                builder.AppendLine("target=" + target.Number);

                // Reads with a 1 MiB block and no progress reporting; the result's Direct flag is
                // written as direct= alongside the throughput figures.
                var read = RawDiskTester.RunRead(target, sizeMb * 1024L * 1024L, null, System.Threading.CancellationToken.None, 1024 * 1024);
                builder.AppendLine(
                    string.Format("read;avgMBps={0:0.00};peakMBps={1:0.00};", read.AverageMBps, read.PeakMBps) +
                    string.Format("bytes={0};seconds={1:0.000};direct={2}", read.Bytes, read.Elapsed.TotalSeconds, read.Direct));

                var scan = RawDiskTester.RunScan(target, sizeMb * 1024L * 1024L, null, System.Threading.CancellationToken.None, 1);
                builder.AppendLine(
                    string.Format("scan;bad={0};transient={1};", scan.BadBlocks, scan.TransientErrors) +
                    string.Format("bytes={0};seconds={1:0.000};", scan.Bytes, scan.Elapsed.TotalSeconds) +
                    string.Format("direct={0};aborted={1}", scan.Direct, scan.Aborted));
                builder.AppendLine("RESULT=OK");
                Write(output, builder.ToString());
                return 0;
            }
            catch (Exception ex)
            {
                builder.AppendLine("RESULT=FAIL");
                builder.AppendLine(ex.ToString());
                Write(output, builder.ToString());
                return 1;
            }
        }

        /// <summary>
        /// Writes an environment diagnosis, by default to the user's desktop, and always returns 0;
        /// the admin check, enumeration and per-directory failures become lines in the report
        /// rather than a failing exit code.
        /// </summary>
        public static int Diagnose(string[] args)
        {
            var output = args.Length > 1 && !string.IsNullOrWhiteSpace(args[1])
                ? args[1]
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "硬盘测试工具-环境诊断.txt");
            var builder = new StringBuilder();
            builder.AppendLine("硬盘测试工具 · 环境诊断");
            builder.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AppendLine("程序：硬盘测试工具");
            builder.AppendLine("系统：" + Environment.OSVersion.VersionString);
            builder.AppendLine("进程：" + (Environment.Is64BitProcess ? "x64" : "x86"));
            builder.AppendLine("临时目录：" + Path.GetTempPath());
            builder.AppendLine("当前目录：" + Environment.CurrentDirectory);
            try
            {
                // The administrator check is wrapped on its own so a failure here only records an
                // unknown status and the disk checks still run.
                using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    var principal = new System.Security.Principal.WindowsPrincipal(identity);
                    builder.AppendLine("管理员：" + (principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator) ? "是" : "否"));
                }
            }
            catch
            {
                builder.AppendLine("管理员：未知");
            }
            builder.AppendLine();
            try
            {
                var disks = DiskInventory.GetDisks();
                builder.AppendLine(string.Format("检测到磁盘：{0}", disks.Count));
                foreach (var disk in disks)
                {
                    builder.AppendLine("----------------------------------------");
                    builder.AppendLine("磁盘：" + disk.Letter + "  " + disk.Label);
                    builder.AppendLine("介质：" + disk.MediaText);
                    builder.AppendLine("文件系统：" + disk.FilesystemText);
                    builder.AppendLine("容量：" + Format.Bytes(disk.TotalBytes) + "  可用：" + Format.Bytes(disk.FreeBytes));
                    builder.AppendLine("默认目录：" + disk.TestDirectory);
                    CheckDirectory(builder, disk, "默认目录", disk.TestDirectory);
                    bool fallback;
                    string reason;
                    // An empty result means no usable directory was found and reason explains why;
                    // otherwise fallback tells whether the default directory was replaced.
                    var resolved = TestDirectoryResolver.Resolve(disk, disk.TestDirectory, out fallback, out reason);
                    builder.AppendLine(string.IsNullOrWhiteSpace(resolved)
                        ? "  自动选择：失败  " + reason
                        : "  自动选择：" + (fallback ? "已回退" : "默认可用") + "  " + resolved);
                    var current = Environment.CurrentDirectory;
                    // When the current directory is on this drive, a subfolder of it is checked as
                    // a second candidate. Roots are compared with trailing backslashes removed, so
                    // "C:\" and "C:" match; a null root from GetPathRoot never matches.
                    if (string.Equals(Path.GetPathRoot(current)?.TrimEnd('\\'), disk.Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    {
                        var candidate = Path.Combine(current, "_disk_speed_diagnose");
                        // Skips the extra check when it would repeat the default directory already
                        // tested above.
                        if (!string.Equals(candidate, disk.TestDirectory, StringComparison.OrdinalIgnoreCase))
                        {
                            CheckDirectory(builder, disk, "程序所在目录", candidate);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                builder.AppendLine("磁盘枚举失败：");
                builder.AppendLine(ex.ToString());
            }
            builder.AppendLine();
            builder.AppendLine("RESULT=DONE");
            Write(output, builder.ToString());
            return 0;
        }

        /// <summary>
        /// Creates the directory, writes 4096 random bytes to a uniquely named temp file, reads
        /// them back, deletes the file and then probes whether direct I/O works there. Only the
        /// read-back length is compared, not the content. Any exception becomes a failure line with
        /// its type and message and is not rethrown, and the created directory is left in place.
        /// </summary>
        private static void CheckDirectory(StringBuilder builder, DiskInfo disk, string label, string directory)
        {
            try
            {
                Directory.CreateDirectory(directory);
                var file = Path.Combine(directory, ".dst_diag_" + Guid.NewGuid().ToString("N") + ".tmp");
                var data = new byte[4096];
                new Random().NextBytes(data);
                File.WriteAllBytes(file, data);
                using (var stream = File.OpenRead(file))
                {
                    var buffer = new byte[4096];
                    var read = stream.Read(buffer, 0, buffer.Length);
                    if (read != data.Length)
                    {
                        throw new IOException(string.Format("读回长度不正确：{0}", read));
                    }
                }
                File.Delete(file);
                var direct = NativeIo.Probe(directory);
                builder.AppendLine("  " + label + "：可写，直通 I/O=" + (direct ? "可用" : "不可用") +
                    "  " + directory);
            }
            catch (Exception ex)
            {
                builder.AppendLine("  " + label + "：失败  " + directory);
                builder.AppendLine("    " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Dumps the raw fields of every drive DiskInventory returns as key=value lines; IsSsd is
        /// nullable and prints unknown when null.
        /// </summary>
        public static int Inventory(string[] args)
        {
            var output = args.Length > 1 && !string.IsNullOrWhiteSpace(args[1])
                ? args[1]
                : Path.Combine(Environment.CurrentDirectory, "disk-inventory.txt");
            var builder = new StringBuilder();
            builder.AppendLine("DISK INVENTORY");
            builder.AppendLine("time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            try
            {
                foreach (var disk in DiskInventory.GetDisks())
                {
                    builder.AppendLine("----------------------------------------");
                    builder.AppendLine("root=" + disk.Root);
                    builder.AppendLine("label=" + disk.Label);
                    builder.AppendLine("format=" + disk.FileSystemName);
                    builder.AppendLine("total=" + disk.TotalBytes);
                    builder.AppendLine("free=" + disk.FreeBytes);
                    builder.AppendLine("type=" + disk.DriveType);
                    builder.AppendLine("model=" + disk.Model);
                    builder.AppendLine("serial=" + disk.Serial);
                    builder.AppendLine("bus=" + disk.BusType);
                    builder.AppendLine("ssd=" + (disk.IsSsd?.ToString() ?? "unknown"));
                    builder.AppendLine("testDir=" + disk.TestDirectory);
                }
                builder.AppendLine("RESULT=OK");
                Write(output, builder.ToString());
                return 0;
            }
            catch (Exception ex)
            {
                builder.AppendLine("RESULT=FAIL");
                builder.AppendLine(ex.ToString());
                Write(output, builder.ToString());
                return 1;
            }
        }

        /// <summary>
        /// Maps a trimmed, case-insensitive mode name to a TestMode; read-write, random read and
        /// random write each accept two aliases, and any other value, including "full", yields
        /// TestMode.Full.
        /// </summary>
        private static TestMode ParseMode(string value)
        {
            switch (value.Trim().ToLowerInvariant())
            {
                case "rw":
                case "readwrite":
                    return TestMode.SequentialReadWrite;
                case "write":
                    return TestMode.SequentialWriteOnly;
                case "read":
                    return TestMode.SequentialReadOnly;
                case "randread":
                case "4kread":
                    return TestMode.RandomRead;
                case "randwrite":
                case "4kwrite":
                    return TestMode.RandomWrite;
                default:
                    return TestMode.Full;
            }
        }

        /// <summary>
        /// Writes to the first location that succeeds: the requested path, then
        /// disk-test-output.txt in the current directory, then the same name in the temp folder.
        /// Distinct drops case-insensitive duplicates so no location is tried twice. The file is
        /// overwritten as UTF-8 with a byte-order mark, and if every location fails the report is
        /// silently lost.
        /// </summary>
        private static void Write(string path, string content)
        {
            var paths = new[]
            {
                path,
                Path.Combine(Environment.CurrentDirectory, "disk-test-output.txt"),
                Path.Combine(Path.GetTempPath(), "disk-test-output.txt")
            }.Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var item in paths)
            {
                try
                {
                    var directory = Path.GetDirectoryName(Path.GetFullPath(item));
                    if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                    File.WriteAllText(item, content, new UTF8Encoding(true));
                    return;
                }
                catch
                {
                    // Continue through the remaining writable locations.
                }
            }
        }
    }
}
