// Stand-in for the WMI components of the DeviceId.Windows.Wmi package (not served here): each
// reads its value through System.Management (several values sorted and joined with commas; null
// when there is none).
using System.Management;

namespace DeviceId.Windows.Wmi.Components
{
    public class WmiDeviceIdComponent : IDeviceIdComponent
    {
        private readonly string _className;
        private readonly string _propertyName;

        public WmiDeviceIdComponent(string className, string propertyName)
        {
            _className = className;
            _propertyName = propertyName;
        }

        public string GetValue()
            => Join(Query($"SELECT {_propertyName} FROM {_className}", o => o[_propertyName] as string));

        internal static List<string> Query(string wql, Func<ManagementBaseObject, string> read)
        {
            var values = new List<string>();
            try
            {
                using var searcher = new ManagementObjectSearcher(wql);
                using var results = searcher.Get();
                foreach (var obj in results)
                {
                    using (obj)
                    {
                        var value = read(obj);
                        if (value is not null) values.Add(value);
                    }
                }
            }
            catch
            {
                // A WMI failure leaves the component without a value, as in the package.
            }
            return values;
        }

        internal static string Join(List<string> values)
        {
            values.Sort();
            return values.Count > 0 ? string.Join(",", values) : null;
        }
    }

    /// <summary>
    /// The processor id; where WMI has none (ARM64), Manufacturer, Name and NumberOfCores joined
    /// with '|'.
    /// </summary>
    public class WmiProcessorIdDeviceIdComponent : IDeviceIdComponent
    {
        public string GetValue()
            => WmiDeviceIdComponent.Join(WmiDeviceIdComponent.Query(
                "SELECT ProcessorId, Manufacturer, Name, NumberOfCores FROM Win32_Processor",
                o => o["ProcessorId"] is string id && id.Length > 0 ? id : Fallback(o)));

        private static string Fallback(ManagementBaseObject o)
        {
            var parts = new[] { "Manufacturer", "Name", "NumberOfCores" }
                .Select(name => o[name]?.ToString())
                .Where(part => !string.IsNullOrEmpty(part))
                .ToArray();
            return parts.Length > 0 ? string.Join("|", parts) : null;
        }
    }

    /// <summary>
    /// The serial number of the disk drive that holds the system folder's logical disk.
    /// </summary>
    public class WmiSystemDriveSerialNumberDeviceIdComponent : IDeviceIdComponent
    {
        public string GetValue()
        {
            var systemDisk = Environment.GetFolderPath(Environment.SpecialFolder.System).Substring(0, 2);
            using var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_LogicalDisk where DeviceId = '{systemDisk}'");

            foreach (var disk in searcher.Get().OfType<ManagementObject>())
            foreach (var partition in disk.GetRelated("Win32_DiskPartition").OfType<ManagementObject>())
            foreach (var drive in partition.GetRelated("Win32_DiskDrive").OfType<ManagementObject>())
            {
                if (drive["SerialNumber"] is string serialNumber)
                {
                    return serialNumber;
                }
            }

            return null;
        }
    }
}
