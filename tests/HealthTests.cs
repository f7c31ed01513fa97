using System.IO;
using DiskSpeedTest.Benchmark;
using Xunit;

namespace DiskSpeedTest.Tests
{
    public class HealthTests
    {
        [Fact]
        public void HealthReportsTheDisksLifeTemperatureAndHours()
        {
            using (var folder = new TestFolder())
            {
                int code = Program.Main(new[] { "--health", folder.File("h.txt"), "0" });

                string text = File.ReadAllText(folder.File("h.txt"));
                Assert.Equal(0, code);
                Assert.Contains("健康状态：健康", text);
                Assert.Contains("寿命：已用 3%，估算剩余 97%", text);
                Assert.Contains("温度：38.0 °C", text);
                Assert.Contains("通电时间：1,234 小时", text);
            }
        }

        [Fact]
        public void MissingWearAndEachHealthCodeAreReported()
        {
            using (var folder = new TestFolder().Disk(0, 1, "HealthStatus=2\nTemperature=40").Disk(1, 1, "HealthStatus=1\nWear=100").Disk(2, 1, "HealthStatus=5"))
            {
                var disks = PhysicalDiskInventory.GetDisks();
                StorageHealthInfo unhealthy = StorageHealthReader.Query(disks[0]);
                StorageHealthInfo warning = StorageHealthReader.Query(disks[1]);
                StorageHealthInfo unknown = StorageHealthReader.Query(disks[2]);

                Assert.Equal("不健康", unhealthy.HealthStatus);
                Assert.Null(unhealthy.LifeUsedPercent);
                Assert.Null(unhealthy.PowerOnHours);
                Assert.Contains("该盘未提供寿命百分比", StorageHealthReport.Build(unhealthy));
                Assert.Contains("通电时间：未提供", StorageHealthReport.Build(unhealthy));
                Assert.Equal("警告", warning.HealthStatus);
                Assert.Equal(0, warning.LifeRemainingPercent);
                Assert.Equal("未知", unknown.HealthStatus);
            }
        }
    }
}
