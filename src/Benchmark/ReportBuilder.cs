using System.Text;

namespace DiskSpeedTest.Benchmark
{
    internal static class ReportBuilder
    {
        public static string Build(BenchmarkResult result, DiskInfo disk)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("硬盘测速报告");
            builder.AppendLine("============================================================");
            // The self-test may run on a path whose drive is not listed, so disk can be null.
            if (disk != null)
            {
                builder.AppendLine("磁盘：" + disk.Letter + "  " + disk.MediaText);
                builder.AppendLine("文件系统：" + disk.FilesystemText);
                builder.AppendLine("容量：" + Format.Bytes(disk.TotalBytes) + "  可用：" + Format.Bytes(disk.FreeBytes));
            }
            else
            {
                builder.AppendLine("磁盘：" + result.DriveRoot);
            }
            builder.AppendLine("测试模式：" + TestModes.NameOf(result.Mode));
            builder.AppendLine("测试文件：" + result.TestPath);
            builder.AppendLine("测试数据量：" + Format.Bytes(result.TestSizeBytes) + "    顺序块大小：" + Format.Bytes(result.BlockSize));
            builder.AppendLine("I/O 模式：" + (result.DirectIo ? "直通 I/O（NO_BUFFERING）" : "系统缓存模式"));
            builder.AppendLine("开始时间：" + result.StartedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AppendLine("总用时：" + Format.Duration(result.TotalElapsed));
            builder.AppendLine();
            foreach (PhaseResult phase in result.Phases)
            {
                builder.AppendLine(PhaseLine(phase));
            }
            if (result.Notes.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("说明：");
                foreach (string note in result.Notes)
                {
                    builder.AppendLine("  " + note);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Random phases are judged by IOPS and latency, sequential ones by peak and minimum, so
        /// each gets its own figures. The main window shows the same line as each phase ends.
        /// </summary>
        public static string PhaseLine(PhaseResult phase)
        {
            return phase.Name + "：平均 " + Format.Speed(phase.AverageMBps) + " MB/s  " + (phase.IsRandom
                ? "IOPS " + phase.Iops.ToString("N0") + "  平均延迟 " + phase.AverageLatencyMs.ToString("0.000") + " ms"
                : "峰值 " + Format.Speed(phase.PeakMBps) + " MB/s  最低 " + Format.Speed(phase.MinimumMBps) + " MB/s  " + Format.Bytes(phase.Bytes)) +
                "  用时 " + Format.Duration(phase.Elapsed);
        }
    }
}
