/*
 * Response models for disk usage and process listings, each list wrapped together with a
 * ServiceStatus. SystemInfo turns a one-letter process state code into a readable label.
 */
namespace recapweb.Interfaces
{
    public class UtilityInterfaces
    {
    }

    // HDD

    public class SystemHdList
    {
        public ServiceStatus ss { get; set; }
        public List<SystemHd> SystemHds { get; set; }

        /// <summary>
        /// The list constructor chains to this one, so both constructors set ss to a new
        /// ServiceStatus while the list may still be null.
        /// </summary>
        public SystemHdList()
        {
            ss = new ServiceStatus();
        }

        public SystemHdList(List<SystemHd> systemHds) : this()
        {
            SystemHds = systemHds;
        }
    }

    public class SystemHd
    {
        /// <summary>
        /// Every value is kept as text, so sizes and percentages are not parsed into numbers.
        /// </summary>
        public string Filesystem { get; set; }
        public string Size { get; set; }
        public string Used { get; set; }
        public string Available { get; set; }
        public string UsePercent { get; set; }
        public string MountPoint { get; set; }
    }

    // Info sistema

    public class SystemInfoList
    {
        public ServiceStatus ss { get; set; }
        public List<SystemInfo> SystemInfos { get; set; }

        public SystemInfoList()
        {
            ss = new ServiceStatus();
        }

        public SystemInfoList(List<SystemInfo> systemInfos) : this()
        {
            SystemInfos = systemInfos;
        }
    }

    public class SystemInfo
    {
        public string PId { get; set; }
        public string User { get; set; }
        public string Priority { get; set; }
        public string Nice { get; set; }
        public string VirtualMemory { get; set; }
        public string ResidentMemory { get; set; }
        public string SharedMemory { get; set; }
        private string _statCode;

        public string Status
        {
            get { return _statCode; }
            // The setter stores the decoded label, not the input, so setting 's' reads back as 'S
            // (Sleeping)'. Any other code, including multi-letter ones, becomes 'Unknown'. A null
            // value throws at ToUpper.
            set
            {
                // Decodifica lo stato del processo
                _statCode = value.ToUpper() switch
                {
                    "R" => "R (Running)",
                    "S" => "S (Sleeping)",
                    "Z" => "Z (Zombie)",
                    "T" => "T (Stopped)",
                    "D" => "D (Uninterruptible Sleep)",
                    _ => "Unknown"
                };
            }
        }
        public string CpuUsage { get; set; }
        public string MemoryUsage { get; set; }
        public string CpuTime { get; set; }
        public string Command { get; set; }
    }
}
