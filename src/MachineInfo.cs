using System;

namespace CentralSuporte
{
    internal sealed class MachineInfo
    {
        public string MachineName { get; private set; }
        public string OperatingSystem { get; private set; }
        public string AgentVersion { get; private set; }

        public static MachineInfo Collect()
        {
            return new MachineInfo
            {
                MachineName = Environment.MachineName,
                OperatingSystem = Environment.OSVersion.ToString(),
                AgentVersion = typeof(MachineInfo).Assembly.GetName().Version.ToString()
            };
        }
    }
}
