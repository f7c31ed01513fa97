// STAND-IN for WMI (System.Management), for running DiskSpeedTest under Mono on Linux, where WMI does
// not exist. Only the members the program calls. It answers "SELECT ... FROM Class" (no WHERE: the
// program picks its rows by their values) for Win32_DiskDrive, MSFT_PhysicalDisk and
// MSFT_StorageReliabilityCounter with one row per stand-in disk $DISKSPEEDTEST_DEVICES/PhysicalDriveN.ini:
// that file's Key=Value pairs, plus Index and DeviceId = N and Size = the length of PhysicalDriveN.img.
// Any other class has no rows; the scope is not looked at.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>A property the disk's file does not give reads as null, as an unset WMI value does.</summary>
        public object this[string propertyName]
        {
            get { return _properties.TryGetValue(propertyName, out object value) ? value : null; }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly string[] DiskClasses = { "Win32_DiskDrive", "MSFT_PhysicalDisk", "MSFT_StorageReliabilityCounter" };
        private readonly string _query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(_query, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success) throw new ArgumentException("Invalid query: " + _query);
            var rows = new List<ManagementBaseObject>();
            string folder = Environment.GetEnvironmentVariable("DISKSPEEDTEST_DEVICES");
            if (DiskClasses.Contains(match.Groups[1].Value, StringComparer.OrdinalIgnoreCase) && Directory.Exists(folder))
            {
                foreach (string ini in Directory.GetFiles(folder, "PhysicalDrive*.ini"))
                {
                    if (!int.TryParse(Path.GetFileNameWithoutExtension(ini).Substring("PhysicalDrive".Length), out int number)) continue;
                    var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (string line in File.ReadAllLines(ini))
                    {
                        int equals = line.IndexOf('=');
                        if (equals > 0 && !line.StartsWith(";")) properties[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                    }
                    string image = Path.ChangeExtension(ini, ".img");
                    properties["Index"] = number;
                    properties["DeviceId"] = number.ToString();
                    properties["Size"] = File.Exists(image) ? new FileInfo(image).Length : 0L;
                    rows.Add(new ManagementBaseObject(properties));
                }
            }
            return new ManagementObjectCollection(rows);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> _rows;

        internal ManagementObjectCollection(List<ManagementBaseObject> rows)
        {
            _rows = rows;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_rows);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementBaseObject> _rows;
            private int _index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> rows)
            {
                _rows = rows;
            }

            public ManagementBaseObject Current { get { return _rows[_index]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++_index < _rows.Count; }
            public void Reset() { _index = -1; }
            public void Dispose() { }
        }
    }
}
