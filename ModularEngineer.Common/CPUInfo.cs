/*
 * Holds a snapshot of processor details in nullable properties. Any value never set stays null
 * rather than defaulting to zero. The class reads no data itself and only carries whatever its
 * caller assigns.
 */
using System.Management;

namespace ModularEngineer.Common
{
    public class CPUInfo
    {
        public string? Name { get; set; }

        public string? Manufacturer { get; set; }

        public int? NumberOfCores { get; set; }

        public int? NumberOfLogicalProcessors { get; set; }

        public uint? MaxClockSpeed { get; set; }

        public uint? CurrentClockSpeed { get; set; }

        public string? Architecture { get; set; }

        public string? Family { get; set; }

        public string? Level { get; set; }

        public string? Revision { get; set; }

        public uint? ThreadCount { get; set; }

        public string? ProcessorId { get; set; }

        public string? UniqueId { get; set; }
        public string? Status { get; set; }
    }
}
