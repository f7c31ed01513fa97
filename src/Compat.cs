using System;

namespace DiskSpeedTest
{
    /// <summary>
    /// .NET Framework 4.8 has no Math.Clamp, so the callers share this one.
    /// </summary>
    internal static class MathCompat
    {
        public static int Clamp(int value, int min, int max) { return value < min ? min : (value > max ? max : value); }
        public static long Clamp(long value, long min, long max) { return value < min ? min : (value > max ? max : value); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : (value > max ? max : value); }
    }

    /// <summary>
    /// Sizes use 1024 steps, as the engine's "16 MB" minimum does; speeds are decimal MB/s, and
    /// callers append the unit.
    /// </summary>
    internal static class Format
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

        public static string Bytes(long bytes)
        {
            double value = bytes;
            int unit = 0;
            while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString(unit == 0 ? "0" : "0.##") + " " + Units[unit];
        }

        public static string Speed(double mbps)
        {
            return mbps.ToString("0.0");
        }

        /// <summary>
        /// A running clock, so hours appear only once they are reached.
        /// </summary>
        public static string Clock(TimeSpan time)
        {
            return (time.TotalHours >= 1 ? (int)time.TotalHours + ":" : "") + time.ToString(@"mm\:ss");
        }

        /// <summary>
        /// A total time in a report, in words, with tenths of a second for short runs.
        /// </summary>
        public static string Duration(TimeSpan time)
        {
            if (time.TotalMinutes < 1) return time.TotalSeconds.ToString("0.0") + " 秒";
            if (time.TotalHours < 1) return time.Minutes + " 分 " + time.Seconds + " 秒";
            return (int)time.TotalHours + " 小时 " + time.Minutes + " 分 " + time.Seconds + " 秒";
        }
    }

    internal static class AppPaths
    {
        /// <summary>
        /// The program's own folder, whatever the current directory is.
        /// </summary>
        public static string BaseDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }
    }
}
