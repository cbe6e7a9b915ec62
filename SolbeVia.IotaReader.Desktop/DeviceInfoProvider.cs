/*
 * Identifies the machine by the processor ID from a WMI query and reports the fixed model name
 * "Desktop".
 */
using System.Linq;
using System.Management;
using SolbeVia.IotaReader.Common;

namespace SolbeVia.IotaReader.Desktop
{
    class DeviceInfoProvider : IDeviceInfoProvider
    {
        private static string _deviceId { get; set; }

        public string DeviceId()
        {
            // Cached in a static shared by all instances, so WMI is queried once per process; an
            // empty result leaves it null and the next call queries again.
            if (string.IsNullOrWhiteSpace(_deviceId))
                using (var searcher = new ManagementObjectSearcher("Select * From Win32_processor"))
                using (var processors = searcher.Get())
                    _deviceId = (from ManagementObject mo in processors select mo["ProcessorID"].ToString()).FirstOrDefault();

            return _deviceId;
        }

        public string DeviceModel()
        {
            return "Desktop";
        }
    }
}
