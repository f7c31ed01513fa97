/*
 * Reads a physical disk's SMART health verdict and reliability counters through the storage WMI
 * classes and formats them as a text report. StorageHealthReader.Query matches rows to the disk by
 * comparing DeviceId with PhysicalDiskInfo.Number and turns missing values into nulls.
 * StorageHealthReport.Build prints each field and says "not provided" where a value is null.
 */
using System;
using System.Text;

namespace DiskSpeedTest.Benchmark
{
    internal sealed class StorageHealthInfo
    {
        public PhysicalDiskInfo Disk { get; init; }
        public string HealthStatus { get; init; } = "未知";
        public int? LifeUsedPercent { get; init; }
        /// <summary>
        /// Derived, not stored. Example: 7% used gives 93% remaining, and a wear figure above 100
        /// gives 0 rather than a negative number.
        /// </summary>
        public int? LifeRemainingPercent { get { return LifeUsedPercent.HasValue ? Math.Max(0, 100 - LifeUsedPercent.Value) : (int?)null; } }
        public double? TemperatureC { get; init; }
        public long? PowerOnHours { get; init; }
    }

    internal static class StorageHealthReader
    {
        /// <summary>
        /// Windows' storage WMI classes report the drive's own SMART verdict and counters, so no
        /// vendor command is needed. Many disks (USB bridges, most HDDs for wear) report no
        /// counters at all; those values stay null. WQL takes no parameters, so the queries carry
        /// no value and the disk's row is picked here by its DeviceId.
        /// </summary>
        public static StorageHealthInfo Query(PhysicalDiskInfo disk)
        {
            // DeviceId is compared as text, so disk 0 matches "0".
            string id = disk.Number.ToString();
            object health = null, wear = null, temperature = null, hours = null;
            // Unlike the counter query below, a failure here is not caught and reaches the caller.
            // When no row matches, health stays null and the status reads as unknown.
            PhysicalDiskInventory.Query(PhysicalDiskInventory.StorageScope, "SELECT DeviceId, HealthStatus FROM MSFT_PhysicalDisk", row =>
            {
                if (Convert.ToString(row["DeviceId"]) == id) health = row["HealthStatus"];
            });
            try
            {
                PhysicalDiskInventory.Query(PhysicalDiskInventory.StorageScope, "SELECT DeviceId, Wear, Temperature, PowerOnHours FROM MSFT_StorageReliabilityCounter", row =>
                {
                    // Rows for other disks are skipped. If several rows matched, the last one
                    // would win.
                    if (Convert.ToString(row["DeviceId"]) != id) return;
                    wear = row["Wear"];
                    temperature = row["Temperature"];
                    hours = row["PowerOnHours"];
                });
            }
            catch
            {
                // Drives that do not support reliability counters fail this query; they report none.
            }
            return new StorageHealthInfo
            {
                Disk = disk,
                HealthStatus = HealthText(health),
                LifeUsedPercent = wear == null ? (int?)null : Convert.ToInt32(wear),
                TemperatureC = temperature == null ? (double?)null : Convert.ToDouble(temperature),
                PowerOnHours = hours == null ? (long?)null : Convert.ToInt64(hours)
            };
        }

        private static string HealthText(object code)
        {
            // Null maps to -1 and falls to the unknown text. Codes 0, 1 and 2 map to healthy,
            // warning and unhealthy.
            switch (code == null ? -1 : Convert.ToInt32(code))
            {
                case 0: return "健康";
                case 1: return "警告";
                case 2: return "不健康";
                default: return "未知";
            }
        }
    }

    internal static class StorageHealthReport
    {
        /// <summary>
        /// Expects info.Disk to be set, as Query always does.
        /// </summary>
        public static string Build(StorageHealthInfo info)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("硬盘健康 / 寿命（SMART）");
            builder.AppendLine("============================================================");
            builder.AppendLine("磁盘：" + info.Disk.Number + "  " + info.Disk.MediaText);
            builder.AppendLine("容量：" + Format.Bytes(info.Disk.Size));
            builder.AppendLine("健康状态：" + info.HealthStatus);
            // The remaining percentage appears only beside a used percentage, because it is null
            // without one.
            builder.AppendLine(info.LifeUsedPercent.HasValue
                ? "寿命：已用 " + info.LifeUsedPercent.Value + "%，估算剩余 " + info.LifeRemainingPercent + "%"
                : "寿命：该盘未提供寿命百分比（机械硬盘通常不提供）");
            builder.AppendLine("温度：" + (info.TemperatureC.HasValue ? info.TemperatureC.Value.ToString("0.0") + " °C" : "未提供"));
            builder.AppendLine("通电时间：" + (info.PowerOnHours.HasValue ? info.PowerOnHours.Value.ToString("N0") + " 小时" : "未提供"));
            builder.AppendLine();
            builder.AppendLine("说明：数据来自系统存储管理接口（SMART），寿命为厂商估算值，仅供参考；");
            builder.AppendLine("健康状态不是“健康”时请尽快备份重要数据。");
            return builder.ToString();
        }
    }
}
