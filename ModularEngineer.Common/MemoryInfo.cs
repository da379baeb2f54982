/*
 * Carries memory totals and per-module lists set by a caller, and recomputes used amounts and
 * usage percentages from the totals on every read.
 */
using System.Collections.Generic;
using System.Management;

namespace ModularEngineer.Common
{
    public class MemoryInfo
    {
        public double TotalPhysicalMemory { get; set; }

        public double AvailablePhysicalMemory { get; set; }

        public double UsedPhysicalMemory => TotalPhysicalMemory - AvailablePhysicalMemory;

        /// <summary>
        /// A total of zero or less yields 0 rather than dividing by zero; for example, total 16 and
        /// available 4 give used 12 and 75 percent.
        /// </summary>
        public double PhysicalMemoryUsagePercent => TotalPhysicalMemory > 0
            ? (UsedPhysicalMemory / TotalPhysicalMemory) * 100
            : 0;

        public double TotalVirtualMemory { get; set; }
        
        public double AvailableVirtualMemory { get; set; }
        
        public double UsedVirtualMemory => TotalVirtualMemory - AvailableVirtualMemory;
        
        public double VirtualMemoryUsagePercent => TotalVirtualMemory > 0
            ? (UsedVirtualMemory / TotalVirtualMemory) * 100
            : 0;

        public int MemoryModuleCount { get; set; }

        /// <summary>
        /// The lists start empty rather than null, and this class does not keep their lengths in
        /// step with MemoryModuleCount.
        /// </summary>
        public List<double> MemoryModules { get; set; } = new();
        public List<uint> MemorySpeeds { get; set; } = new();
        public List<string> MemoryManufacturers { get; set; } = new();
        public List<string> MemoryPartNumbers { get; set; } = new();
        public List<string> MemoryTypes { get; set; } = new();
    }



 }
