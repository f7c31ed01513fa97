/*
 * Unbuffered Win32 file and drive I/O: NativeMemoryCompat hands out page-aligned buffers,
 * NativeIo.Create opens a path through CreateFileW, and the returned NativeFile performs
 * synchronous reads, writes, seeks and flushes on that buffer. Each failed Win32 call becomes an
 * IOException carrying the system message. The handle belongs to a NativeHandle, so disposing the
 * NativeFile closes it through CloseHandle. A buffer from Alloc must go back to Free once the file
 * using it is done. Probe runs the whole chain once on a 4096-byte temporary file to see whether
 * direct mode works in a folder.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskSpeedTest.Benchmark
{
    /// <summary>
    /// Unbuffered I/O needs sector-aligned buffers; VirtualAlloc always returns page-aligned
    /// memory.
    /// </summary>
    internal static class NativeMemoryCompat
    {
        /// <summary>
        /// Alloc combines commit and reserve so the memory is usable at once; Free releases it.
        /// </summary>
        private const uint MemCommit = 0x1000;
        private const uint MemReserve = 0x2000;
        private const uint MemRelease = 0x8000;
        private const uint PageReadWrite = 0x04;

        public static IntPtr Alloc(int size)
        {
            // Committed pages come back zero-filled, so Probe writes a block of zeros.
            IntPtr pointer = VirtualAlloc(IntPtr.Zero, (UIntPtr)(uint)size, MemCommit | MemReserve, PageReadWrite);
            // A failed allocation returns a null pointer; SetLastError = true keeps the error code
            // readable here.
            if (pointer == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            return pointer;
        }

        public static void Free(IntPtr pointer)
        {
            // Size zero with release frees the whole region, so the pointer must be the base
            // address that Alloc returned.
            VirtualFree(pointer, UIntPtr.Zero, MemRelease);
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, uint allocationType, uint protect);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool VirtualFree(IntPtr address, UIntPtr size, uint freeType);
    }

    /// <summary>
    /// FileStream cannot open a file with FILE_FLAG_NO_BUFFERING or open \\.\PhysicalDriveN, so
    /// the benchmark and the whole-disk tests go to kernel32 directly.
    /// </summary>
    internal static class NativeIo
    {
        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        private const uint FileShareRead = 0x1;
        private const uint FileShareWrite = 0x2;
        private const uint OpenExisting = 3;
        private const uint OpenAlways = 4;
        private const uint FileAttributeNormal = 0x80;
        private const uint FileFlagNoBuffering = 0x20000000;
        private const uint FileFlagWriteThrough = 0x80000000;

        /// <summary>
        /// Some file systems and drivers refuse unbuffered I/O, so a small aligned write and read in
        /// a temporary file decides it; any failure means cached mode.
        /// </summary>
        public static bool Probe(string directory)
        {
            // The GUID in "N" form makes the name unique, so probes in the same folder do not
            // collide.
            string path = Path.Combine(directory, ".dst_probe_" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // 4096 bytes from VirtualAlloc is page-aligned and a whole multiple of 512- and
                // 4096-byte sectors, which unbuffered transfers need.
                IntPtr buffer = NativeMemoryCompat.Alloc(4096);
                try
                {
                    using (NativeFile file = Create(path, true, true, true))
                    {
                        file.Write(buffer, 4096);
                        // This rewinds to offset 0 so the read covers the block just written.
                        file.Seek(0);
                        return file.Read(buffer, 4096) == 4096;
                    }
                }
                finally
                {
                    // The using block has already closed the file by the time the buffer is
                    // released.
                    NativeMemoryCompat.Free(buffer);
                }
            }
            catch
            {
                // Any failure, including allocation or open, selects cached mode.
                return false;
            }
            finally
            {
                // This runs after the return value is decided; a delete error is swallowed so it
                // cannot change the probe's result.
                try { File.Delete(path); } catch { }
            }
        }

        /// <summary>
        /// create opens an existing file without truncating it, so a prepared file keeps its data.
        /// Both shares are granted because physical drives are opened by other processes too.
        /// </summary>
        public static NativeFile Create(string path, bool write, bool create, bool direct)
        {
            // Write chooses read-write or read-only access, create chooses open-always or
            // open-existing, and direct chooses no-buffering plus write-through or normal
            // attributes.
            NativeHandle handle = CreateFileW(path, write ? GenericRead | GenericWrite : GenericRead, FileShareRead | FileShareWrite,
                IntPtr.Zero, create ? OpenAlways : OpenExisting, direct ? FileFlagNoBuffering | FileFlagWriteThrough : FileAttributeNormal, IntPtr.Zero);
            // Both zero and -1 count as invalid; LastError is read before any other interop call
            // can overwrite the error code.
            if (handle.IsInvalid) throw new IOException(LastError() + "：" + path);
            return new NativeFile(handle);
        }

        internal static string LastError()
        {
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern NativeHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadFile(NativeHandle handle, IntPtr buffer, int count, out int read, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool WriteFile(NativeHandle handle, IntPtr buffer, int count, out int written, IntPtr overlapped);

        /// <summary>
        /// Seek passes method 0, so the distance is taken from the start of the file.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetFilePointerEx(NativeHandle handle, long distance, out long position, uint method);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool FlushFileBuffers(NativeHandle handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);
    }

    /// <summary>
    /// Mono's SafeFileHandle closes through Mono's own handle table, so a kernel32 handle gets its
    /// own SafeHandle that closes through kernel32.
    /// </summary>
    internal sealed class NativeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The interop marshaller builds this when CreateFileW returns; base(true) means the handle
        /// is released on dispose or finalization.
        /// </summary>
        private NativeHandle() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle()
        {
            return NativeIo.CloseHandle(handle);
        }
    }

    internal sealed class NativeFile : IDisposable
    {
        private readonly NativeHandle _handle;

        public NativeFile(NativeHandle handle)
        {
            _handle = handle;
        }

        public void Write(IntPtr buffer, int count)
        {
            // Overlapped is zero, so the call blocks until the transfer ends.
            if (!NativeIo.WriteFile(_handle, buffer, count, out int written, IntPtr.Zero)) throw new IOException(NativeIo.LastError());
            // A call that succeeds but writes fewer bytes still counts as an error.
            if (written != count) throw new IOException("写入不完整：" + written + " / " + count + " 字节。");
        }

        /// <summary>
        /// Returns 0 at the end of the file.
        /// </summary>
        public int Read(IntPtr buffer, int count)
        {
            if (!NativeIo.ReadFile(_handle, buffer, count, out int read, IntPtr.Zero)) throw new IOException(NativeIo.LastError());
            // This can be less than count near the end of the file or device.
            return read;
        }

        public void Seek(long offset)
        {
            if (!NativeIo.SetFilePointerEx(_handle, offset, out long position, 0)) throw new IOException(NativeIo.LastError());
        }

        public void Flush()
        {
            // This pushes cached writes to the device, which matters most when the file was not
            // opened in direct mode.
            if (!NativeIo.FlushFileBuffers(_handle)) throw new IOException(NativeIo.LastError());
        }

        public void Dispose()
        {
            _handle.Dispose();
        }
    }
}
