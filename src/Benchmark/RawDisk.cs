/*
 * Enumerates the physical disks and runs two read-only whole-disk operations on them: a timed
 * sequential read and a bad-block scan. PhysicalDiskInventory.GetDisks joins Win32_DiskDrive rows
 * with MSFT_PhysicalDisk bus and media details by disk number. Its Query, BusName and IsSsdMedia
 * helpers are shared with the volume list and the health reader. RawDiskTester opens the device
 * path from RawDiskAccess, reads into one native buffer that is freed on every exit, and reports
 * progress once each 100 ms interval has passed and once at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Threading;

namespace DiskSpeedTest.Benchmark
{
    /// <summary>
    /// Number is both the N in \\.\PhysicalDriveN and the DeviceId that the storage WMI classes are
    /// matched against.
    /// </summary>
    internal sealed class PhysicalDiskInfo
    {
        public int Number { get; init; }
        public string Model { get; init; } = "";
        public long Size { get; init; }
        /// <summary>
        /// Turns a bad block's byte offset into an LBA. GetDisks uses 512 when WMI leaves this
        /// null.
        /// </summary>
        public int BytesPerSector { get; init; }
        public string BusType { get; init; } = "";
        /// <summary>
        /// Null when MSFT_PhysicalDisk had no row for the disk or reported a media type other than
        /// HDD or SSD.
        /// </summary>
        public bool? IsSsd { get; init; }

        /// <summary>
        /// Worded as DiskInfo.MediaText, so a disk reads the same in both windows.
        /// </summary>
        public string MediaText
        {
            get
            {
                // Example: BusType NVMe, IsSsd true and Model M give "NVMe SSD · M". With nothing
                // known, only the generic disk word is returned.
                string media = IsSsd == true ? "SSD" : (IsSsd == false ? "HDD" : "磁盘");
                if (!string.IsNullOrEmpty(BusType)) media = BusType + " " + media;
                return string.IsNullOrWhiteSpace(Model) ? media : media + " · " + Model;
            }
        }
    }

    internal static class PhysicalDiskInventory
    {
        /// <summary>
        /// Namespace of the MSFT_ storage classes; Win32_DiskDrive is read from root\cimv2 instead.
        /// </summary>
        public const string StorageScope = @"root\Microsoft\Windows\Storage";
        /// <summary>
        /// MSFT_PhysicalDisk.BusType codes, by index.
        /// </summary>
        private static readonly string[] BusNames =
        {
            "", "SCSI", "ATAPI", "ATA", "1394", "SSA", "Fibre Channel", "USB", "RAID", "iSCSI", "SAS", "SATA", "SD", "MMC",
            "Virtual", "Virtual", "Storage Spaces", "NVMe"
        };

        /// <summary>
        /// Win32_DiskDrive lists every disk on every Windows version; MSFT_PhysicalDisk (Windows 8
        /// and later) adds the bus and whether it is an SSD where it answers.
        /// </summary>
        public static List<PhysicalDiskInfo> GetDisks()
        {
            // Filled first so each Win32_DiskDrive row can look up its bus and media by index. If
            // this query fails, the map stays empty and only those two fields are lost.
            var media = new Dictionary<int, PhysicalDiskInfo>();
            try
            {
                Query(StorageScope, "SELECT DeviceId, BusType, MediaType FROM MSFT_PhysicalDisk", row =>
                    media[Convert.ToInt32(row["DeviceId"])] = new PhysicalDiskInfo { BusType = BusName(row["BusType"]), IsSsd = IsSsdMedia(row["MediaType"]) });
            }
            catch
            {
            }
            var disks = new List<PhysicalDiskInfo>();
            // This query is not wrapped, so a Win32_DiskDrive failure reaches the caller instead
            // of returning a partial list.
            Query(@"root\cimv2", "SELECT Index, Model, Size, BytesPerSector, InterfaceType FROM Win32_DiskDrive", row =>
            {
                int number = Convert.ToInt32(row["Index"]);
                media.TryGetValue(number, out PhysicalDiskInfo extra);
                disks.Add(new PhysicalDiskInfo
                {
                    Number = number,
                    Model = Convert.ToString(row["Model"]).Trim(),
                    Size = Convert.ToInt64(row["Size"]),
                    BytesPerSector = row["BytesPerSector"] == null ? 512 : Convert.ToInt32(row["BytesPerSector"]),
                    BusType = string.IsNullOrEmpty(extra?.BusType) ? Convert.ToString(row["InterfaceType"]) : extra.BusType,
                    IsSsd = extra?.IsSsd
                });
            });
            // Sorted by disk number so the list order does not depend on the order in which WMI
            // returns rows.
            disks.Sort((first, second) => first.Number.CompareTo(second.Number));
            return disks;
        }

        /// <summary>
        /// Hands each result row to the callback. The searcher and the collection are disposed
        /// whether enumeration ends normally or the callback throws. Errors from WMI or the
        /// callback propagate, which is why callers that can do without a query wrap it in
        /// try/catch.
        /// </summary>
        internal static void Query(string scope, string query, Action<ManagementBaseObject> row)
        {
            using (var searcher = new ManagementObjectSearcher(scope, query))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementBaseObject item in results)
                {
                    row(item);
                }
            }
        }

        internal static string BusName(object code)
        {
            // A null code counts as 0. Index 0 and any index outside the table give empty text;
            // for example, code 7 gives USB and code 99 gives "".
            int index = code == null ? 0 : Convert.ToInt32(code);
            return index > 0 && index < BusNames.Length ? BusNames[index] : "";
        }

        /// <summary>
        /// MediaType 3 is HDD and 4 is SSD; anything else (unspecified, SCM) stays unknown.
        /// </summary>
        internal static bool? IsSsdMedia(object mediaType)
        {
            // A null value counts as 0, so it reads as unknown.
            int value = mediaType == null ? 0 : Convert.ToInt32(mediaType);
            return value == 4 ? true : (value == 3 ? false : (bool?)null);
        }
    }

    internal static class RawDiskAccess
    {
        /// <summary>
        /// Windows opens \\.\PhysicalDriveN only for an elevated process, so the window checks this
        /// before offering the whole-disk operations.
        /// </summary>
        public static bool IsAdministrator()
        {
            // Any failure to read the current identity is treated as not an administrator rather
            // than thrown.
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        public static string DevicePath(PhysicalDiskInfo disk)
        {
            // Example: disk number 2 gives \\.\PhysicalDrive2.
            return @"\\.\PhysicalDrive" + disk.Number;
        }
    }

    /// <summary>
    /// Both operations only read, from offset 0, and measure MB as 10^6 bytes like the benchmark
    /// engine. A read test stops at the first error; the scan is the one that records and skips
    /// errors.
    /// </summary>
    internal static class RawDiskTester
    {
        /// <summary>
        /// The scan reads 1 MB blocks, as its report says.
        /// </summary>
        private const int ScanBlockSize = 1024 * 1024;
        /// <summary>
        /// The report lists at most 100; the rest of the list only costs memory on a dying disk.
        /// </summary>
        private const int MaxListedBadBlocks = 1000;
        /// <summary>
        /// 32 unreadable megabytes in a row mean a failing disk or a lost device, not scattered bad
        /// sectors, so the scan stops instead of crawling through the rest.
        /// </summary>
        private const int MaxConsecutiveBadBlocks = 32;
        private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(100);

        public static RawReadResult RunRead(PhysicalDiskInfo disk, long maxBytes, IProgress<RawTestProgress> progress, CancellationToken token, int blockSize)
        {
            // A maxBytes of 0 or less means the whole disk; any other value is capped at the disk
            // size. Example: 10 GB requested on a 4 GB disk reads 4 GB.
            long total = maxBytes > 0 ? Math.Min(maxBytes, disk.Size) : disk.Size;
            var result = new RawReadResult { Disk = disk };
            // One buffer of blockSize bytes is reused for every read. The finally block frees it
            // on success, error and cancellation alike.
            IntPtr buffer = NativeMemoryCompat.Alloc(blockSize);
            try
            {
                using (NativeFile file = Open(disk, out bool direct))
                {
                    result.Direct = direct;
                    var watch = Stopwatch.StartNew();
                    TimeSpan lastReport = TimeSpan.Zero;
                    long lastReportBytes = 0;
                    double peak = 0, minimum = double.MaxValue;
                    while (result.Bytes < total)
                    {
                        // Cancellation is checked once per block, so a stop takes effect after at
                        // most one more read.
                        token.ThrowIfCancellationRequested();
                        int read;
                        try
                        {
                            // The last read is trimmed to what is left. Example: 1 MB blocks with
                            // 2.5 MB remaining read 1 MB, 1 MB, then 0.5 MB. No Seek is made here,
                            // unlike in the scan.
                            read = file.Read(buffer, (int)Math.Min(blockSize, total - result.Bytes));
                        }
                        catch (IOException ex)
                        {
                            // Rethrown with the byte offset reached in the message, keeping the
                            // original as the inner exception.
                            throw new IOException("读取偏移 " + result.Bytes + " 处失败：" + ex.Message, ex);
                        }
                        // A read that returns nothing ends the loop early, so Bytes can stay below
                        // total.
                        if (read <= 0) break;
                        result.Bytes += read;
                        TimeSpan now = watch.Elapsed;
                        if (now - lastReport >= ReportInterval || result.Bytes >= total)
                        {
                            // Speed over this interval only, in 10^6-byte megabytes. The 1 µs
                            // floor avoids dividing by zero. Example: 50,000,000 bytes in 0.1 s
                            // gives 500 MB/s.
                            double mbps = (result.Bytes - lastReportBytes) / 1000000.0 / Math.Max(0.000001, (now - lastReport).TotalSeconds);
                            // As in the engine, start-up intervals do not set the peak or minimum.
                            if (mbps > 0 && now.TotalMilliseconds > 80)
                            {
                                peak = Math.Max(peak, mbps);
                                minimum = Math.Min(minimum, mbps);
                            }
                            Report(progress, result.Bytes, total, mbps, now, 0, "整盘读取");
                            lastReport = now;
                            lastReportBytes = result.Bytes;
                        }
                    }
                    result.Elapsed = watch.Elapsed;
                    result.AverageMBps = result.Bytes / 1000000.0 / Math.Max(0.000001, result.Elapsed.TotalSeconds);
                    // The peak is never below the average. If every interval fell in the first 80
                    // ms, the minimum takes the average instead of staying at double.MaxValue.
                    result.PeakMBps = Math.Max(peak, result.AverageMBps);
                    result.MinimumMBps = minimum == double.MaxValue ? result.AverageMBps : minimum;
                }
            }
            finally
            {
                NativeMemoryCompat.Free(buffer);
            }
            return result;
        }

        /// <summary>
        /// A block that fails is read again up to retries times: a later success is a transient
        /// error, a block that still fails is a bad block and the scan goes on with the next one.
        /// </summary>
        public static RawScanResult RunScan(PhysicalDiskInfo disk, long maxBytes, IProgress<RawTestProgress> progress, CancellationToken token, int retries)
        {
            long total = maxBytes > 0 ? Math.Min(maxBytes, disk.Size) : disk.Size;
            var result = new RawScanResult { Disk = disk };
            IntPtr buffer = NativeMemoryCompat.Alloc(ScanBlockSize);
            try
            {
                using (NativeFile file = Open(disk, out bool direct))
                {
                    result.Direct = direct;
                    var watch = Stopwatch.StartNew();
                    TimeSpan lastReport = TimeSpan.Zero;
                    long lastReportBytes = 0;
                    int consecutive = 0;
                    // The loop also ends as soon as Aborted is set, after the block that set it
                    // has been reported.
                    for (long offset = 0; offset < total && !result.Aborted; offset += ScanBlockSize)
                    {
                        token.ThrowIfCancellationRequested();
                        int size = (int)Math.Min(ScanBlockSize, total - offset);
                        string error = null;
                        // retries 0 means one attempt and retries 2 means up to three. Every
                        // attempt seeks back to the block's offset first. A success after any
                        // number of failures counts as one transient error.
                        for (int attempt = 0; attempt <= retries; attempt++)
                        {
                            try
                            {
                                file.Seek(offset);
                                file.Read(buffer, size);
                                if (attempt > 0) result.TransientErrors++;
                                error = null;
                                break;
                            }
                            catch (IOException ex)
                            {
                                error = ex.Message;
                            }
                        }
                        // Only an unbroken run of bad blocks counts toward the abort limit; one
                        // good block resets the count to 0.
                        consecutive = error == null ? 0 : consecutive + 1;
                        if (error != null)
                        {
                            result.BadBlocks++;
                            if (result.BadBlockList.Count < MaxListedBadBlocks)
                                result.BadBlockList.Add(new BadBlockInfo { Offset = offset, Lba = offset / disk.BytesPerSector, Size = size, Error = error });
                            // Example: the 32nd bad block in a row sets Aborted. The result still
                            // covers every block up to that one.
                            result.Aborted = consecutive >= MaxConsecutiveBadBlocks;
                        }
                        // Bytes is the end of the last block tried, good or bad, so it shows how
                        // far the scan got.
                        result.Bytes = offset + size;
                        TimeSpan now = watch.Elapsed;
                        if (now - lastReport >= ReportInterval || result.Bytes >= total)
                        {
                            double mbps = (result.Bytes - lastReportBytes) / 1000000.0 / Math.Max(0.000001, (now - lastReport).TotalSeconds);
                            Report(progress, result.Bytes, total, mbps, now, result.BadBlocks, "坏道扫描");
                            lastReport = now;
                            lastReportBytes = result.Bytes;
                        }
                    }
                    result.Elapsed = watch.Elapsed;
                    // The average covers the whole run, retries included. The scan keeps no peak
                    // or minimum.
                    result.AverageMBps = result.Bytes / 1000000.0 / Math.Max(0.000001, result.Elapsed.TotalSeconds);
                }
            }
            finally
            {
                NativeMemoryCompat.Free(buffer);
            }
            return result;
        }

        /// <summary>
        /// Unbuffered where the device takes it, so the figures are the disk's and not the cache's;
        /// otherwise cached, and the result says so.
        /// </summary>
        private static NativeFile Open(PhysicalDiskInfo disk, out bool direct)
        {
            try
            {
                // If the unbuffered open throws IOException, the device is opened again in cached
                // mode and direct records which open succeeded. Other exceptions, and a failure of
                // the second open, reach the caller.
                direct = true;
                return NativeIo.Create(RawDiskAccess.DevicePath(disk), false, false, true);
            }
            catch (IOException)
            {
                direct = false;
                return NativeIo.Create(RawDiskAccess.DevicePath(disk), false, false, false);
            }
        }

        private static void Report(IProgress<RawTestProgress> progress, long done, long total, double mbps, TimeSpan elapsed, int badBlocks, string message)
        {
            // A null progress sink makes this a no-op. AverageMBps is taken over all the elapsed
            // time so far, separately from the interval speed passed in.
            if (progress != null)
                progress.Report(new RawTestProgress
                {
                    BytesDone = done,
                    TotalBytes = total,
                    CurrentMBps = mbps,
                    AverageMBps = done / 1000000.0 / Math.Max(0.000001, elapsed.TotalSeconds),
                    Elapsed = elapsed,
                    BadBlocks = badBlocks,
                    Message = message
                });
        }
    }

    /// <summary>
    /// Snapshot passed to IProgress. The read test always sends 0 bad blocks.
    /// </summary>
    internal sealed class RawTestProgress
    {
        public long BytesDone { get; set; }
        public long TotalBytes { get; set; }
        public double CurrentMBps { get; set; }
        public double AverageMBps { get; set; }
        public TimeSpan Elapsed { get; set; }
        public int BadBlocks { get; set; }
        public string Message { get; set; } = "";
    }

    internal sealed class RawReadResult
    {
        public PhysicalDiskInfo Disk { get; set; }
        public bool Direct { get; set; }
        /// <summary>
        /// Below the requested total only when a read returned nothing before the end.
        /// </summary>
        public long Bytes { get; set; }
        public double AverageMBps { get; set; }
        public double PeakMBps { get; set; }
        public double MinimumMBps { get; set; }
        public TimeSpan Elapsed { get; set; }
    }

    internal sealed class RawScanResult
    {
        public PhysicalDiskInfo Disk { get; set; }
        public bool Direct { get; set; }
        public long Bytes { get; set; }
        public int BadBlocks { get; set; }
        public int TransientErrors { get; set; }
        public double AverageMBps { get; set; }
        public TimeSpan Elapsed { get; set; }
        public bool Aborted { get; set; }
        /// <summary>
        /// Holds the first bad blocks only; BadBlocks counts them all.
        /// </summary>
        public List<BadBlockInfo> BadBlockList { get; } = new List<BadBlockInfo>();
    }

    /// <summary>
    /// One block that still failed after its retries. Size is below 1 MB only for the last block of
    /// the range.
    /// </summary>
    internal sealed class BadBlockInfo
    {
        public long Offset { get; set; }
        public long Lba { get; set; }
        public int Size { get; set; }
        public string Error { get; set; } = "";
    }
}
