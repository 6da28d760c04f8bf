// Stand-in: WMI Win32_Process yerine /proc okuyan System.Management (Mono'nunki Get() desteklemez).
// Yalniz Program'in cagirdigi uyeler, gercek API'nin bicimiyle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Lists processes from /proc rather than WMI: Get reads only the quoted Name in the query's
    /// WHERE clause and returns each process whose argv[0] file name matches it, ignoring case,
    /// with ProcessId and CommandLine set.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        // WHERE Name = '...': argv[0] dosya adi bu olan her surec
        public ManagementObjectCollection Get()
        {
            string name = Regex.Match(query, @"WHERE\s+Name\s*=\s*'([^']*)'", RegexOptions.IgnoreCase).Groups[1].Value;
            var list = new List<ManagementBaseObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                string[] argv;
                try { argv = File.ReadAllText(dir + "/cmdline").TrimEnd('\0').Split('\0'); }
                catch { continue; }
                if (!String.Equals(Path.GetFileName(argv[0]), name, StringComparison.OrdinalIgnoreCase)) continue;
                var p = new ManagementObject();
                p.values["ProcessId"] = (uint)pid;
                // Unlike real WMI, the arguments are rejoined with single spaces, so their
                // original quoting is lost.
                p.values["CommandLine"] = String.Join(" ", argv);
                list.Add(p);
            }
            return new ManagementObjectCollection(list);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            this.items = items;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(items);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementBaseObject> items;
            int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items)
            {
                this.items = items;
            }

            public ManagementBaseObject Current
            {
                get { return items[index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++index < items.Count;
            }

            public void Reset()
            {
                index = -1;
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return values[propertyName]; }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }
}
