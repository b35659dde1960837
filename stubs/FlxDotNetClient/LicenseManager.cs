// Stand-in for the update client library, which no registry serves: only what the SESU data collector brick calls.
using System.IO;
using System.Linq;

namespace FlxDotNetClient
{
    public class LicenseManager
    {
        private const string CpuInfoPath = "/proc/cpuinfo";

        // Virtual when the processor flags show a hypervisor, else Desktop.
        public MachineTypeEnum VirtualMachineType =>
            File.Exists(CpuInfoPath) && File.ReadAllText(CpuInfoPath).Split().Contains("hypervisor")
                ? MachineTypeEnum.Virtual
                : MachineTypeEnum.Desktop;
    }
}
