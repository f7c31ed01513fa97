/*
 * Lists the fixed and removable volumes the file benchmark can use and picks a writable test
 * folder on one of them. GetDisks first asks the storage WMI classes for a map from drive letter
 * to disk number and for each disk's hardware details. It then walks the volumes DriveInfo reports
 * and joins each one to its disk by letter. TestDirectoryResolver.Resolve takes one of those
 * DiskInfo entries and probes candidate folders on its drive by writing and then deleting a small
 * file, returning the first folder that works.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DiskSpeedTest.Benchmark
{
    internal static class DiskInventory
    {
        /// <summary>
        /// DriveInfo gives every volume; WMI only adds what the drive is made of, so a WMI failure
        /// (older Windows, no rights) leaves those fields empty instead of emptying the list.
        /// </summary>
        public static List<DiskInfo> GetDisks()
        {
            // Keyed by the bare drive letter, case-insensitive, so a letter from WMI matches the
            // first character of DriveInfo.Name. The value is the disk number that keys physical.
            var numbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var physical = new Dictionary<int, DiskInfo>();
            try
            {
                // If either query throws, both maps keep the rows that arrived before the failure,
                // and the volumes below are still listed.
                PhysicalDiskInventory.Query(PhysicalDiskInventory.StorageScope, "SELECT DriveLetter, DiskNumber FROM MSFT_Partition", row =>
                    numbers[Convert.ToString(row["DriveLetter"])] = Convert.ToInt32(row["DiskNumber"]));
                PhysicalDiskInventory.Query(PhysicalDiskInventory.StorageScope, "SELECT DeviceId, Model, SerialNumber, BusType, MediaType FROM MSFT_PhysicalDisk", row =>
                    physical[Convert.ToInt32(row["DeviceId"])] = new DiskInfo
                    {
                        Model = Convert.ToString(row["Model"]).Trim(),
                        Serial = Convert.ToString(row["SerialNumber"]).Trim(),
                        BusType = PhysicalDiskInventory.BusName(row["BusType"]),
                        IsSsd = PhysicalDiskInventory.IsSsdMedia(row["MediaType"])
                    });
            }
            catch
            {
            }
            var disks = new List<DiskInfo>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    // IsReady is checked first because size, label and format are read below.
                    // Network, optical and RAM drives are left out.
                    if (!drive.IsReady || (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable)) continue;
                    DiskInfo details = null;
                    // Example: for D:\ the key is D. If numbers maps D to 1 and physical holds
                    // disk 1, details is that entry. Any miss leaves details null, which gives
                    // empty hardware text and an unknown SSD flag.
                    if (numbers.TryGetValue(drive.Name.Substring(0, 1), out int number)) physical.TryGetValue(number, out details);
                    disks.Add(new DiskInfo
                    {
                        Root = drive.Name,
                        Label = drive.VolumeLabel,
                        FileSystemName = drive.DriveFormat,
                        TotalBytes = drive.TotalSize,
                        FreeBytes = drive.AvailableFreeSpace,
                        DriveType = drive.DriveType,
                        Model = details?.Model ?? "",
                        Serial = details?.Serial ?? "",
                        BusType = details?.BusType ?? "",
                        IsSsd = details?.IsSsd
                    });
                }
                catch
                {
                    // A drive that vanishes or refuses its details while being listed is skipped.
                }
            }
            return disks;
        }
    }

    internal static class TestDirectoryResolver
    {
        /// <summary>
        /// The default folder can be unwritable (policy, a read-only temp folder, a limited user),
        /// so other folders on the same drive are tried before giving up; the benchmark must stay on
        /// the drive the user chose.
        /// </summary>
        public static string Resolve(DiskInfo disk, string preferred, out bool fallback, out string reason)
        {
            // Folders are tried in this order. The program's own folder is added last, and only
            // when its root matches the disk's root once trailing backslashes are removed; for
            // example, C:\ and C: compare equal.
            var candidates = new List<string> { preferred, disk.TestDirectory, Path.Combine(disk.Root, "DiskSpeedTestTemp") };
            if (string.Equals(Path.GetPathRoot(AppPaths.BaseDirectory)?.TrimEnd('\\'), disk.Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                candidates.Add(Path.Combine(AppPaths.BaseDirectory, "DiskSpeedTestTemp"));
            var failures = new StringBuilder();
            // Blank entries are dropped and case-insensitive duplicates are tried once, so a
            // preferred folder equal to TestDirectory costs one probe.
            foreach (string directory in candidates.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    Directory.CreateDirectory(directory);
                    // A fresh name for each probe cannot hit an existing file, and the 4096-byte
                    // write shows that files can actually be created, not just the folder.
                    string probe = Path.Combine(directory, ".dst_write_" + Guid.NewGuid().ToString("N") + ".tmp");
                    File.WriteAllBytes(probe, new byte[4096]);
                    File.Delete(probe);
                    // fallback is false only when the preferred folder worked. reason still lists
                    // any folders that failed before this one.
                    fallback = !string.Equals(directory, preferred, StringComparison.OrdinalIgnoreCase);
                    reason = failures.ToString();
                    return directory;
                }
                catch (Exception ex)
                {
                    failures.Append(directory + " 不可用：" + ex.Message + "；");
                }
            }
            fallback = true;
            reason = failures.ToString();
            return null;
        }
    }
}
