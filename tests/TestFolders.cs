using System;
using System.IO;
using Xunit;

// The stand-in disks are chosen through one process-wide environment variable, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiskSpeedTest.Tests
{
    /// <summary>
    /// A temporary folder for a test's files; with disks, it also becomes the stand-in disk folder
    /// (DISKSPEEDTEST_DEVICES) until disposed.
    /// </summary>
    internal sealed class TestFolder : IDisposable
    {
        private readonly string _previousDevices = Environment.GetEnvironmentVariable("DISKSPEEDTEST_DEVICES");

        public TestFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dst-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }

        /// <summary>
        /// A sparse image of megabytes MB and its .ini; the disk is listed and read like the shipped ones.
        /// </summary>
        public TestFolder Disk(int number, int megabytes, string ini)
        {
            System.IO.File.WriteAllText(File("PhysicalDrive" + number + ".ini"), "BytesPerSector=512\n" + ini + "\n");
            using (FileStream image = System.IO.File.Create(File("PhysicalDrive" + number + ".img")))
            {
                image.SetLength(megabytes * 1024L * 1024L);
            }
            Environment.SetEnvironmentVariable("DISKSPEEDTEST_DEVICES", Path);
            return this;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DISKSPEEDTEST_DEVICES", _previousDevices);
            try { Directory.Delete(Path, true); } catch { }
        }
    }

    internal sealed class ProgressLog<T> : IProgress<T>
    {
        private readonly Action<T> _report;

        public ProgressLog(Action<T> report)
        {
            _report = report;
        }

        public void Report(T value)
        {
            _report(value);
        }
    }
}
