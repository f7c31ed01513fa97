/*
 * Appends a timestamped error entry for a failed test, holding OS, process bitness, disk, mode,
 * size and path plus the exception, to a log file, and can open a log in Notepad. Write tries a
 * per-user local application data folder first, then the application's base directory, then the
 * temp folder, and returns the path it used so callers can pass it to Open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using DiskSpeedTest.Benchmark;

namespace DiskSpeedTest
{
    internal static class TestLog
    {
        public static string FolderPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DiskSpeedTest");
            }
        }

        public static string FilePath
        {
            get { return Path.Combine(FolderPath, "test-error.log"); }
        }

        /// <summary>
        /// Entries are appended, so the log accumulates across failures, each starting with a
        /// 72-dash separator. A null disk leaves the Disk line blank instead of throwing, and null
        /// is returned when no location could be written.
        /// </summary>
        public static string Write(Exception exception, DiskInfo disk, string mode, long testSize, string testPath)
        {
            var builder = new StringBuilder();
            builder.AppendLine(new string('-', 72));
            builder.AppendLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}]", DateTime.Now));
            builder.AppendLine("App: 硬盘测试工具");
            builder.AppendLine("OS: " + Environment.OSVersion.VersionString);
            builder.AppendLine("Process: " + (Environment.Is64BitProcess ? "x64" : "x86"));
            builder.AppendLine("Disk: " + (disk?.Letter) + " " + (disk?.MediaText));
            builder.AppendLine("Mode: " + mode);
            builder.AppendLine("Size: " + Format.Bytes(testSize));
            builder.AppendLine("Path: " + testPath);
            builder.AppendLine(exception.ToString());
            builder.AppendLine();
            var text = builder.ToString();
            var paths = new[]
            {
                FilePath,
                Path.Combine(AppPaths.BaseDirectory, "test-error.log"),
                Path.Combine(Path.GetTempPath(), "DiskSpeedTest-test-error.log")
            }.Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths)
            {
                try
                {
                    var directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                    File.AppendAllText(path, text, new UTF8Encoding(true));
                    return path;
                }
                catch
                {
                    // Continue through limited-user fallback locations when logging.
                }
            }
            return null;
        }

        /// <summary>
        /// Launches Notepad through the shell with the path quoted so spaces survive; any launch
        /// failure is swallowed.
        /// </summary>
        public static void Open(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "notepad.exe",
                    Arguments = "\"" + path + "\"",
                    UseShellExecute = true
                });
            }
            catch
            {
                // Opening notepad is convenience only.
            }
        }
    }
}
