/*
 * Probes the local machine through a firmware API call, WMI queries and the registry; every probe
 * catches its own errors and falls back to a default, so none of the public methods throws from a
 * failed query. IsUefiBoot relies on how one P/Invoke call fails, IsSecureBootEnabled reads the
 * registry before trying WMI, and GetTotalRamMb is reused for the memory section.
 * CollectHardwareProfile runs the six section readers in turn and serializes their anonymous
 * objects into one JSON string.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ZalriZo.Installer.Services;

/// <summary>
/// Reads firmware/hardware properties needed before install begins —
/// UEFI/BIOS detection, Secure Boot state, total physical RAM, and the
/// hardware inventory sent at enrollment.
/// </summary>
public static class HardwareService
{
    // ── UEFI/BIOS detection ─────────────────────────────────────────

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFirmwareEnvironmentVariable(
        string lpName, string lpGuid, nint pBuffer, uint nSize);

    /// <summary>
    /// Returns true if the machine booted in UEFI mode.
    /// On legacy BIOS, GetFirmwareEnvironmentVariable fails with error 1
    /// (ERROR_INVALID_FUNCTION) because UEFI-variable access isn't supported.
    /// </summary>
    public static bool IsUefiBoot()
    {
        try
        {
            // The call requests an empty-named variable with no buffer, so only how it fails
            // matters, and SetLastError on the import lets Marshal.GetLastWin32Error read the
            // code. A return of 0 with last error 1 means legacy BIOS; any other outcome,
            // including failure with another error code, is taken as UEFI.
            if (GetFirmwareEnvironmentVariable("", "{00000000-0000-0000-0000-000000000000}",
                    IntPtr.Zero, 0) == 0 && Marshal.GetLastWin32Error() == 1)
                return false;
            return true;
        }
        catch
        {
            return Marshal.GetLastWin32Error() != 1;
        }
    }

    /// <summary>
    /// Returns the SecureBoot state in the registry, which Windows takes from the firmware. Only
    /// where that key is missing or unreadable does Win32_Tpm's IsEnabled_InitialValue stand in.
    /// </summary>
    public static bool IsSecureBootEnabled()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            // When the key exists its UEFISecureBootEnabled DWORD decides alone: 1 gives true,
            // while 0, a missing value or a non-DWORD type give false without reaching the TPM
            // query.
            if (key != null)
                return key.GetValue("UEFISecureBootEnabled") is int val && val == 1;
        }
        catch { }

        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                @"root\CIMV2\Security\MicrosoftTpm",
                "SELECT * FROM Win32_Tpm");
            // Returns true as soon as any Win32_Tpm instance reports IsEnabled_InitialValue true;
            // no instances, all false, or a query error end in false.
            foreach (System.Management.ManagementObject obj in searcher.Get())
            {
                if (obj["IsEnabled_InitialValue"] is bool b && b)
                    return true;
            }
        }
        catch { }

        return false;
    }

    // ── RAM ─────────────────────────────────────────────────────────

    /// <summary>Total physical RAM in megabytes.</summary>
    public static long GetTotalRamMb()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            foreach (System.Management.ManagementObject obj in searcher.Get())
            {
                // TotalPhysicalMemory arrives as a ulong byte count and integer division drops the
                // remainder, e.g. 17,070,000,000 bytes gives 16,279 MB. If a row's value is not a
                // ulong the loop moves on, and the 4096 default also covers that and the no-row
                // case.
                if (obj["TotalPhysicalMemory"] is ulong total)
                    return (long)(total / (1024 * 1024));
            }
        }
        catch { }

        // Safe default when the WMI query fails.
        return 4096;
    }

    // ── Hardware profile JSON ──────────────────────────────────────

    /// <summary>
    /// Collect hardware inventory as JSON for enrollment.
    /// </summary>
    public static string CollectHardwareProfile()
    {
        // Because each section reader swallows its own errors, the profile always serializes, with
        // missing data as empty strings, zeros or empty arrays. Top-level keys stay lowercase as
        // written here, while nested names such as TotalMb keep PascalCase because default
        // serializer options keep member names.
        var profile = new
        {
            system        = GetSystemInfo(),
            cpu           = GetCpuInfo(),
            memory        = GetMemoryInfo(),
            storage       = GetStorageInfo(),
            gpu           = GetGpuInfo(),
            network       = GetNetworkInfo(),
        };
        return JsonSerializer.Serialize(profile);
    }

    private static object GetSystemInfo()
    {
        var manufacturer = "";
        var model = "";
        var serial = "";
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                "SELECT Manufacturer, Model, IdentifyingNumber FROM Win32_ComputerSystemProduct");
            // Values from the last row returned are kept; Serial reads the same WMI property as
            // FleetApiService.GetMachineSerial but is empty rather than "UNKNOWN" when
            // unavailable.
            foreach (System.Management.ManagementObject o in s.Get())
            {
                manufacturer = o["Manufacturer"]?.ToString() ?? "";
                model = o["Model"]?.ToString() ?? "";
                serial = o["IdentifyingNumber"]?.ToString() ?? "";
            }
        }
        catch { }
        return new { Manufacturer = manufacturer, Model = model, Serial = serial };
    }

    private static object GetCpuInfo()
    {
        var name = "";
        var cores = 0;
        var threads = 0;
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                "SELECT Name, NumberOfCores, ThreadCount FROM Win32_Processor");
            // Each Win32_Processor row overwrites the previous one, so with several sockets the
            // last socket's name and counts are reported, not a sum.
            foreach (System.Management.ManagementObject o in s.Get())
            {
                name = o["Name"]?.ToString() ?? "";
                cores = Convert.ToInt32(o["NumberOfCores"] ?? 0);
                threads = Convert.ToInt32(o["ThreadCount"] ?? 0);
            }
        }
        catch { }
        // Architecture is a fixed string, not read from the machine.
        return new { Name = name, Cores = cores, Threads = threads, Architecture = "x86_64" };
    }

    private static object GetMemoryInfo()
    {
        // Reuses GetTotalRamMb, so a failed query reports its 4096 default here as well.
        return new { TotalMb = GetTotalRamMb() };
    }

    private static object[] GetStorageInfo()
    {
        var disks = new List<object>();
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                "SELECT Model, Size, MediaType FROM Win32_DiskDrive");
            // One entry per disk drive row; a null Size becomes 0.
            foreach (System.Management.ManagementObject o in s.Get())
            {
                disks.Add(new
                {
                    Model = o["Model"]?.ToString() ?? "",
                    SizeBytes = Convert.ToInt64(o["Size"] ?? 0),
                    MediaType = o["MediaType"]?.ToString() ?? "",
                });
            }
        }
        catch { }
        return disks.ToArray();
    }

    private static object[] GetGpuInfo()
    {
        var gpus = new List<object>();
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                "SELECT Name, AdapterRAM, DriverVersion FROM Win32_VideoController");
            // One entry per video controller; a null AdapterRAM becomes 0.
            foreach (System.Management.ManagementObject o in s.Get())
            {
                gpus.Add(new
                {
                    Name = o["Name"]?.ToString() ?? "",
                    AdapterRamBytes = Convert.ToInt64(o["AdapterRAM"] ?? 0),
                    DriverVersion = o["DriverVersion"]?.ToString() ?? "",
                });
            }
        }
        catch { }
        return gpus.ToArray();
    }

    private static object[] GetNetworkInfo()
    {
        var nics = new List<object>();
        try
        {
            // The PhysicalAdapter filter leaves out virtual adapters; MacAddress is an empty
            // string when an adapter reports none.
            using var s = new System.Management.ManagementObjectSearcher(
                "SELECT Name, MACAddress, Speed FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True");
            foreach (System.Management.ManagementObject o in s.Get())
            {
                nics.Add(new
                {
                    Name = o["Name"]?.ToString() ?? "",
                    MacAddress = o["MACAddress"]?.ToString() ?? "",
                });
            }
        }
        catch { }
        return nics.ToArray();
    }
}
