// Stand-in for WMI's System.Management, whose Mono copy throws NotImplementedException. It
// answers two classes from this machine: Win32_NetworkAdapter (its network interfaces but
// loopback) and Win32_CDROMDrive (the folder named by STUBS_CDROM stands for the drive with its
// disc in, the folder's own name being the disc's label). A query's "WHERE Property='value'" is
// applied.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject : Component
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!properties.TryGetValue(propertyName, out value))
                    throw new ManagementException("Not found");
                return value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementClass : ManagementObject
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Instances(className));
        }

        internal static List<ManagementObject> Instances(string className)
        {
            var instances = new List<ManagementObject>();
            if (string.Equals(className, "Win32_NetworkAdapter", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    var adapter = new ManagementObject();
                    adapter.properties["InterfaceIndex"] = InterfaceIndex(ni);
                    adapter.properties["NetConnectionID"] = ni.Name;
                    adapter.properties["MACAddress"] = string.Join(":", ni.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                    instances.Add(adapter);
                }
            }
            else if (string.Equals(className, "Win32_CDROMDrive", StringComparison.OrdinalIgnoreCase))
            {
                string disc = Environment.GetEnvironmentVariable("STUBS_CDROM");
                if (!string.IsNullOrEmpty(disc) && Directory.Exists(disc))
                {
                    var drive = new ManagementObject();
                    drive.properties["Drive"] = Path.GetFullPath(disc);
                    drive.properties["VolumeName"] = new DirectoryInfo(disc).Name;
                    instances.Add(drive);
                }
            }
            else
            {
                throw new ManagementException("Invalid class");
            }
            return instances;
        }

        private static uint InterfaceIndex(NetworkInterface ni)
        {
            // The kernel's own number for the interface, as WMI gives Windows' own.
            string ifindex = Path.Combine("/sys/class/net", ni.Name, "ifindex");
            return File.Exists(ifindex) ? uint.Parse(File.ReadAllText(ifindex).Trim()) : 0;
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; }
    }

    public class ManagementObjectSearcher : Component
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(query.QueryString, @"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new ManagementException("Invalid query");
            var instances = ManagementClass.Instances(match.Groups[1].Value);
            if (match.Groups[2].Success)
            {
                string property = match.Groups[2].Value, value = match.Groups[3].Value;
                instances = instances.Where(o => o.properties.ContainsKey(property) && string.Equals(Convert.ToString(o.properties[property]), value, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            return new ManagementObjectCollection(instances);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects);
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
            private readonly List<ManagementObject> objects;
            private int position = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> objects)
            {
                this.objects = objects;
            }

            public ManagementBaseObject Current => objects[position];

            object IEnumerator.Current => Current;

            public bool MoveNext()
            {
                return ++position < objects.Count;
            }

            public void Reset()
            {
                position = -1;
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
