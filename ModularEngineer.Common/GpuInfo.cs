using System.Collections.Generic;
using System.Management;

namespace ModularEngineer.Common
{
    /// <summary>
    /// One video controller, as WMI reports it. Unset values stay null, like CPUInfo.
    /// </summary>
    public class GpuInfo
    {
        public string? Name { get; set; }

        public string? AdapterCompatibility { get; set; }

        /// <summary>
        /// Bytes, as Win32_VideoController reports them.
        /// </summary>
        public uint? AdapterRAM { get; set; }

        public string? DriverVersion { get; set; }

        public string? VideoProcessor { get; set; }
    }

    public static class GpuInfoProvider
    {
        /// <summary>
        /// Every video controller Win32_VideoController lists; empty when WMI cannot be read.
        /// </summary>
        public static List<GpuInfo> GetAll()
        {
            var list = new List<GpuInfo>();
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var gpu = new GpuInfo
                    {
                        Name = obj["Name"]?.ToString(),
                        AdapterCompatibility = obj["AdapterCompatibility"]?.ToString(),
                        DriverVersion = obj["DriverVersion"]?.ToString(),
                        VideoProcessor = obj["VideoProcessor"]?.ToString()
                    };
                    if (uint.TryParse(obj["AdapterRAM"]?.ToString(), out uint ram))
                        gpu.AdapterRAM = ram;
                    list.Add(gpu);
                }
            }
            catch
            {
                // WMI unavailable: return what was read so far
            }
            return list;
        }
    }
}
