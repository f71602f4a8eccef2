/*
 * Reads disk and volume facts from WMI and changes disk layout by running external tools: diskpart
 * through a temporary script file, plus the bundled sgdisk and mke2fs, and format.com. Every tool
 * launch goes through RunProcessAsync, which returns the exit code with stdout and stderr joined;
 * RunDiskpartAsync wraps diskpart's launch as an OperationResult. Both partition builders return a
 * PartitionResult. On the GPT path the partition numbers are read back by name from sgdisk's
 * print; on the USB path they are fixed by the order of the diskpart script. The query methods
 * catch exceptions and fall back to an empty or partial list, -1, zeros, false or "GPT".
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;

namespace ZalriZo.Installer.Services;

/// <summary>
/// Disk operations — partitioning, shrinking NTFS, writing raw images.
/// </summary>
public static class DiskService
{
    // ── Disk enumeration ──────────────────────────────────────────────────────

    public static List<DiskInfo> GetPhysicalDisks()
    {
        var disks = new List<DiskInfo>();
        // Any exception, including a failed conversion on one disk, ends the loop, and the disks
        // gathered so far are returned, possibly none.
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceID, Model, Size, Index, InterfaceType, MediaType, PNPDeviceID FROM Win32_DiskDrive");

            foreach (ManagementObject disk in searcher.Get())
            {
                // Index is the Windows disk number that diskpart's "select disk" and the
                // \\.\HarddiskN paths below expect.
                var diskNumber = Convert.ToInt32(disk["Index"]);
                // Integer division truncates to whole GiB, so 500107862016 bytes gives 465. A null
                // Size gives 0.
                var sizeGb = Convert.ToInt64(disk["Size"] ?? 0) / (1024L * 1024 * 1024);
                var iface = disk["InterfaceType"]?.ToString() ?? "";
                var mediaType = disk["MediaType"]?.ToString() ?? "";

                var pnpId = disk["PNPDeviceID"]?.ToString() ?? "";
                // The disk counts as USB when either its PNP id contains "USB" or WMI reports the
                // interface type as USB.
                bool isUsb = pnpId.Contains("USB", StringComparison.OrdinalIgnoreCase) ||
                             iface.Equals("USB", StringComparison.OrdinalIgnoreCase);
                // Non-USB disks also count as removable when the media type text mentions
                // Removable or External.
                bool isRemovable = isUsb ||
                    mediaType.Contains("Removable", StringComparison.OrdinalIgnoreCase) ||
                    mediaType.Contains("External", StringComparison.OrdinalIgnoreCase);
                // USB disks report "USB" even when WMI gives a different interface type; all
                // others keep WMI's interface string.
                var busType = isUsb ? "USB" : iface;
                var partStyle = GetPartitionStyle(diskNumber);
                // Removable disks skip the shrink query and report 0.
                var shrinkableGb = isRemovable ? 0L : GetShrinkableSpaceGb(diskNumber);

                disks.Add(new DiskInfo
                {
                    DiskNumber = diskNumber,
                    DeviceId = disk["DeviceID"]?.ToString() ?? "",
                    Model = disk["Model"]?.ToString() ?? "Unknown",
                    SizeGB = sizeGb,
                    ShrinkableGB = shrinkableGb,
                    PartitionStyle = partStyle,
                    IsRemovable = isRemovable,
                    BusType = busType
                });
            }
        }
        catch { /* ignore */ }
        return disks;
    }

    /// <summary>Returns the disk number of the Windows OS disk (where C: lives).</summary>
    public static int GetWindowsDiskNumber()
    {
        // Any failure, or a system drive with no associated partition, falls through to -1.
        try
        {
            // Win32_LogicalDisk DeviceIDs have the form "C:", so a trailing backslash is removed
            // before building the query.
            var sysDrive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
            using var logSearcher = new ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{sysDrive}'}} WHERE AssocClass=Win32_LogicalDiskToPartition");
            // Only the first associated partition is used. A volume that spans partitions yields
            // whichever one WMI lists first.
            foreach (ManagementObject part in logSearcher.Get())
            {
                // DiskIndex on Win32_DiskPartition = the Windows disk number
                return Convert.ToInt32(part["DiskIndex"]);
            }
        }
        catch { }
        // -1 cannot be a real disk number, because numbering starts at 0. Callers must check for
        // it.
        return -1;
    }

    /// <summary>Returns (totalMb, freeMb, shrinkableMb) for the largest visible NTFS volume.</summary>
    public static (long totalMb, long freeMb, long shrinkableMb) GetLargestNtfsVolumeInfo()
    {
        // Only the volume with the largest capacity counts, and its free and shrinkable figures
        // travel with it. On equal capacities the first listed wins, because the test is strictly
        // greater.
        long totalMb = 0, freeMb = 0, shrinkableMb = 0;
        try
        {
            using var volSearcher = new ManagementObjectSearcher(
                "SELECT DriveLetter, Capacity, FreeSpace, FileSystem FROM Win32_Volume WHERE FileSystem='NTFS'");
            foreach (ManagementObject vol in volSearcher.Get())
            {
                // Bytes are turned into whole MiB by truncating division.
                var cap = Convert.ToInt64(vol["Capacity"] ?? 0) / (1024L * 1024);
                var free = Convert.ToInt64(vol["FreeSpace"] ?? 0) / (1024L * 1024);
                if (cap > totalMb)
                {
                    totalMb = cap;
                    freeMb = free;
                    // Example: cap 500000 and free 120000 give 120000 - 50000 = 70000. Free space
                    // under a tenth of capacity gives 0.
                    shrinkableMb = Math.Max(0, free - cap / 10); // keep 10% headroom
                }
            }
        }
        catch { }
        return (totalMb, freeMb, shrinkableMb);
    }

    /// <summary>
    /// Returns true only when an encryptable volume matches the system drive letter and is either
    /// protected or has a non-zero conversion status. Any failure, or no matching volume, yields
    /// false.
    /// </summary>
    public static bool IsBitLockerActive()
    {
        try
        {
            // The trailing backslash is trimmed so the value matches DriveLetter values of the
            // form "C:". The match is case-insensitive.
            var sysDrive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
            using var searcher = new ManagementObjectSearcher(
                @"root\CIMV2\Security\MicrosoftVolumeEncryption",
                "SELECT DriveLetter, ProtectionStatus, ConversionStatus FROM Win32_EncryptableVolume");
            foreach (ManagementObject vol in searcher.Get())
            {
                if (string.Equals(vol["DriveLetter"]?.ToString(), sysDrive, StringComparison.OrdinalIgnoreCase))
                {
                    var prot = Convert.ToInt32(vol["ProtectionStatus"] ?? 0);
                    var conv = Convert.ToInt32(vol["ConversionStatus"] ?? 0);
                    return prot == 1 || conv != 0;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Exceptions are swallowed, so the caller cannot tell whether a restore point was made.
    /// </summary>
    public static void CreateSystemRestorePoint(string description)
    {
        try
        {
            using var systemRestore = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
            var p = systemRestore.GetMethodParameters("CreateRestorePoint");
            p["Description"] = description;
            p["RestorePointType"] = 0;
            p["EventType"] = 100;
            systemRestore.InvokeMethod("CreateRestorePoint", p, null);
        }
        catch { }
    }

    // ── Partition operations ──────────────────────────────────────────────────

    /// <summary>Shrink the NTFS C: volume using diskpart.</summary>
    public static async Task<OperationResult> ShrinkNtfsAsync(int diskNumber, long shrinkMb)
    {
        // diskpart's minimum is 10240 MB below the desired size: desired=51200 gives
        // minimum=40960. diskpart then shrinks by any amount in that range.
        var script = $"select disk {diskNumber}\nselect volume C\nshrink desired={shrinkMb} minimum={shrinkMb - 10240}\n";
        // Success reflects only diskpart's exit code. On failure, Error holds diskpart's output.
        return await RunDiskpartAsync(script);
    }

    /// <summary>
    /// Create ZalriZo partitions on a GPT disk using sgdisk.
    /// </summary>
    public static async Task<PartitionResult> CreateFreezePartitionsAsync(int diskNumber, long totalMb)
    {
        var result = new PartitionResult();
        // Truncating division: 102400 MB gives 100 GB. Every size below is a whole GB.
        var totalGb = totalMb / 1024;

        // Fixed-size partitions
        long bootGb    = 1;
        long sysAGb    = 8;
        long sysBGb    = 8;
        long recoveryGb = 2;
        // Swap follows installed RAM in GB, clamped to 1..16: 32 GB RAM gives 16, and a reading of
        // 0 gives 1.
        long swapGb    = Math.Min(16, Math.Max(1, GetTotalRamGb()));

        // Example at 100 GB with 8 GB swap: remaining = 100-1-8-8-2-8 = 73, apps = max(4, 10) =
        // 10, app data = max(4, 7) = 7. Data takes whatever is left on the disk.
        var remaining = totalGb - bootGb - sysAGb - sysBGb - recoveryGb - swapGb;
        // Packages get 15% of the remaining space, minimum 4GB.
        var appsGb    = Math.Max(4, remaining * 15 / 100);
        // App data gets 10%, minimum 4GB.
        var appDataGb = Math.Max(4, remaining * 10 / 100);

        // The tool is looked up before anything touches the disk, so a missing sgdisk leaves the
        // disk unchanged.
        var sgdisk = GetBundledToolPath("sgdisk.exe");
        if (!File.Exists(sgdisk))
        {
            result.Error = "sgdisk.exe not found. Please ensure it's in the Resources directory.";
            return result;
        }

        // sgdisk's device path form for physical drive N.
        var diskPath = $"//./physicaldrive{diskNumber}";
        // Each --new=0:0:+NG takes the first free number and the first free sector. The
        // --typecode=0 and --change-name=0 after it apply to that just-created partition. The last
        // --new ends at 0, the last usable sector, so Data takes the rest. The names given here
        // are what ParsePartNumberFromSgdiskPrint matches later.
        string args =
            $"--new=0:0:+{bootGb}G --typecode=0:8300 --change-name=0:\"ZalriZo Boot\" " +
            $"--new=0:0:+{sysAGb}G --typecode=0:8300 --change-name=0:\"ZalriZo System A\" " +
            $"--new=0:0:+{sysBGb}G --typecode=0:8300 --change-name=0:\"ZalriZo System B\" " +
            $"--new=0:0:+{appsGb}G --typecode=0:8300 --change-name=0:\"ZalriZo Packages\" " +
            $"--new=0:0:+{appDataGb}G --typecode=0:8300 --change-name=0:\"ZalriZo App Data\" " +
            $"--new=0:0:+{recoveryGb}G --typecode=0:8300 --change-name=0:\"ZalriZo Recovery\" " +
            // Swap partition: type 8200 (Linux swap).
            $"--new=0:0:+{swapGb}G --typecode=0:8200 --change-name=0:\"ZalriZo Swap\" " +
            // Data fills the remaining space.
            $"--new=0:0:0 --typecode=0:8300 --change-name=0:\"ZalriZo Data\" " +
            diskPath;

        // A non-zero exit returns sgdisk's combined output as the error. The partition numbers
        // stay 0.
        var sgdiskResult = await RunProcessAsync(sgdisk, args);
        if (sgdiskResult.ExitCode != 0)
        {
            result.Error = "sgdisk failed: " + sgdiskResult.Output;
            return result;
        }

        // sgdisk numbers the new partitions from the first free number, so they are read back from
        // the print by name.
        var print = await RunProcessAsync(sgdisk, $"-p {diskPath}");
        // Success is set here and cleared below if any partition is missing from the print. The
        // exit code of the -p run is not checked; an empty print simply yields all zeros.
        result.Success = true;
        // These UUIDs are random strings made here, not read from disk. Only BootUuid is later
        // replaced with the GUID sgdisk reports.
        result.BootUuid     = Guid.NewGuid().ToString();
        result.SystemAUuid  = Guid.NewGuid().ToString();
        result.SystemBUuid  = Guid.NewGuid().ToString();
        result.AppsUuid     = Guid.NewGuid().ToString();
        result.AppDataUuid  = Guid.NewGuid().ToString();
        result.DataUuid     = Guid.NewGuid().ToString();
        result.SwapUuid     = Guid.NewGuid().ToString();

        // Partition numbers (1-indexed)
        result.BootPartNumber     = ParsePartNumberFromSgdiskPrint(print.Output, "ZalriZo Boot");
        result.SystemAPartNumber  = ParsePartNumberFromSgdiskPrint(print.Output, "ZalriZo System A");
        result.SystemBPartNumber  = ParsePartNumberFromSgdiskPrint(print.Output, "ZalriZo System B");
        result.AppsPartNumber     = ParsePartNumberFromSgdiskPrint(print.Output, "ZalriZo Packages");
        result.AppDataPartNumber  = ParsePartNumberFromSgdiskPrint(print.Output, "ZalriZo App Data");
        result.RecoveryPartNumber = ParsePartNumberFromSgdiskPrint(print.Output, "ZalriZo Recovery");
        result.SwapPartNumber     = ParsePartNumberFromSgdiskPrint(print.Output, "ZalriZo Swap");
        result.DataPartNumber     = ParsePartNumberFromSgdiskPrint(print.Output, "ZalriZo Data"); // takes remainder
        // 0 is the parser's "not found" value, and real numbers start at 1, so a single 0 marks
        // the whole result as failed.
        if (new[] { result.BootPartNumber, result.SystemAPartNumber, result.SystemBPartNumber, result.AppsPartNumber,
                    result.AppDataPartNumber, result.RecoveryPartNumber, result.SwapPartNumber, result.DataPartNumber }.Contains(0))
        {
            result.Success = false;
            result.Error = "sgdisk did not list every new partition: " + print.Output;
            return result;
        }

        // If the info output has no unique-GUID line, the generated BootUuid is kept.
        var infoResult = await RunProcessAsync(sgdisk, $"-i {result.BootPartNumber} {diskPath}");
        result.BootUuid = ParseGuidFromSgdiskInfo(infoResult.Output) ?? result.BootUuid;
        return result;
    }

    /// <summary>
    /// Create ZalriZo USB boot partitions using diskpart.
    /// </summary>
    public static async Task<PartitionResult> CreateUsbPartitionsAsync(int diskNumber, long diskSizeGb)
    {
        var result = new PartitionResult();

        // Swap = 1/16 of disk, capped at 8 GB
        long swapGb = Math.Min(8, Math.Max(1, diskSizeGb / 16));
        // 19 GB is the fixed partitions: boot 1024 + system A 8192 + system B 8192 + recovery 2048
        // MB = 19456 MB. A further 1 GB is spare, which also covers the 512 MB ESP and the 2 MB
        // partition. Example at 64 GB: swap = min(8, 4) = 4, remaining = 64-19-4-1 = 40, apps =
        // max(4, 10) = 10, app data = max(4, 6) = 6.
        long remaining  = diskSizeGb - 19 - swapGb - 1;
        var appsGb    = Math.Max(4, remaining * 25 / 100);
        var appDataGb = Math.Max(4, remaining * 15 / 100);
        // diskpart takes sizes in MB, so the GB figures are multiplied by 1024.
        long swapMb = swapGb * 1024, appsMb = appsGb * 1024, appdataMb = appDataGb * 1024;
        // Data gets the rest of remaining, at least 1 GB, so the disk keeps its spare.
        long dataMb = Math.Max(1, remaining - appsGb - appDataGb) * 1024;

        // Continuing the 64 GB example, data gets max(1, 40-10-6) = 24 GB, which is 24576 MB.
        RemoteLogger.Log($"[diskpart] Disk {diskNumber}: {diskSizeGb}GB, swap={swapGb}GB, apps={appsGb}GB, appdata={appDataGb}GB, avail={remaining}GB");

        // clean wipes the whole disk. Created order: 1 ESP, 2 boot 1G, 3 system A 8G, 4 apps, 5
        // data, 6 swap, 7 2MB, 8 system B 8G, 9 appdata, 10 recovery 2G.
        // Partition numbers assigned below depend on this order.
        var script =
            $"select disk {diskNumber}\n" +
            "clean\n" +
            "rem Force MBR first (clears residual GPT backup header), then convert to GPT\n" +
            "convert mbr\n" +
            "convert gpt\n" +
            "create partition efi size=512\n" +
            "create partition primary size=1024\n" +
            "create partition primary size=8192\n" +
            $"create partition primary size={appsMb}\n" +
            $"create partition primary size={dataMb}\n" +
            $"create partition primary size={swapMb}\n" +
            "create partition primary size=2\n" +
            "create partition primary size=8192\n" +
            $"create partition primary size={appdataMb}\n" +
            "create partition primary size=2048\n";

        RemoteLogger.Log("[diskpart] Script:\n" + script);
        // The script runs as one diskpart call, so any failing step fails the whole call.
        // diskpart's output becomes the error.
        var r = await RunDiskpartAsync(script);
        if (!r.Success)
        {
            RemoteLogger.Log("[diskpart] FAILED: " + r.Error);
            result.Error = "diskpart failed: " + r.Error;
            return result;
        }
        RemoteLogger.Log("[diskpart] All partitions created OK");

        // Format ESP as FAT32 so UEFI firmware can boot from it.
        RemoteLogger.Log("[diskpart] Formatting ESP as FAT32...");
        // The ESP needs a drive letter so format.com can target it: a free one, and the format
        // runs only once diskpart has given it to the ESP.
        var espLetter = FindFreeDriveLetter();
        // When no letter is free, assign stays null. The check below then treats this the same as
        // a failed assign.
        var assign = espLetter == null ? null
            : await RunDiskpartAsync($"select disk {diskNumber}\nselect partition 1\nassign letter={espLetter}\n");
        // `!= true` catches both a null assign and an unsuccessful one.
        if (assign?.Success != true)
        {
            result.Error = "Could not give the ESP a drive letter to format it as FAT32: " + assign?.Error;
            return result;
        }
        // Runs a quick FAT32 format with the volume label FREEZEEFI on the letter that was just
        // assigned.
        var espFmt = await RunProcessAsync(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "format.com"), $"/FS:FAT32 /Q /V:FREEZEEFI /Y {espLetter}:");
        RemoteLogger.Log($"[format] ESP format exit={espFmt.ExitCode}: {espFmt.Output.Trim()}");
        // The letter is removed before the format result is checked, so a failed format does not
        // leave the ESP mounted. The removal's own result is ignored.
        await RunDiskpartAsync($"select disk {diskNumber}\nselect partition 1\nremove letter={espLetter}\n");
        if (espFmt.ExitCode != 0)
        {
            result.Error = "Formatting the ESP as FAT32 failed: " + espFmt.Output.Trim();
            return result;
        }

        // The partition list is only logged, not parsed. The numbers below come from the script
        // order, not from this output.
        var infoResult = await RunDiskpartAsync($"select disk {diskNumber}\nlist partition\n");
        RemoteLogger.Log("[diskpart] Partition list: " + (infoResult.Success ? "OK" : infoResult.Error));

        // The numbers match the creation order: ESP is 1, and the 2 MB partition 7 has no field.
        // The UUIDs, as on the GPT path, are random strings.
        result.Success = true;
        result.BootPartNumber     = 2;  // Boot
        result.SystemAPartNumber  = 3;  // System A
        result.SystemBPartNumber  = 8;  // System B
        result.AppsPartNumber     = 4;  // Apps
        result.AppDataPartNumber  = 9;  // AppData
        result.RecoveryPartNumber = 10; // Recovery
        result.SwapPartNumber     = 6;  // Swap
        result.DataPartNumber     = 5;  // Data
        result.BootUuid     = Guid.NewGuid().ToString();
        result.SystemAUuid  = Guid.NewGuid().ToString();
        result.SystemBUuid  = Guid.NewGuid().ToString();
        result.AppsUuid     = Guid.NewGuid().ToString();
        result.AppDataUuid  = Guid.NewGuid().ToString();
        result.DataUuid     = Guid.NewGuid().ToString();
        result.SwapUuid     = Guid.NewGuid().ToString();
        return result;
    }

    /// <summary>Format boot partition as ext4.</summary>
    public static async Task<bool> FormatBootPartitionAsync(int partNumber, int diskNumber)
    {
        // A missing tool returns false with no error detail.
        var mke2fs = GetBundledToolPath("mke2fs.exe");
        if (!File.Exists(mke2fs)) return false;
        // \\.\HarddiskNPartitionM addresses a partition by disk number and 1-based partition
        // number.
        var devPath = $@"\\.\Harddisk{diskNumber}Partition{partNumber}";
        // FREEZEBOOT is the label that the GRUB template's search --label and root=LABEL= look
        // for. Success is judged only by exit code 0.
        var r = await RunProcessAsync(mke2fs, $"-t ext4 -L FREEZEBOOT \"{devPath}\"");
        return r.ExitCode == 0;
    }

    /// <summary>Write a raw image file to a partition device.</summary>
    public static async Task WriteRawToPartitionAsync(string imagePath, int partNumber, int diskNumber,
        Action<int>? onProgress = null)
    {
        // The same device path form as FormatBootPartitionAsync. partNumber must be the 1-based
        // number from PartitionResult.
        var partPath = $@"\\.\Harddisk{diskNumber}Partition{partNumber}";
        // The size is read up front for the percentages. A missing image throws here, before any
        // write.
        var fileSize = new FileInfo(imagePath).Length;

        // The blocking copy runs on a thread-pool thread, so onProgress is called from that
        // thread, not the caller's.
        await Task.Run(() =>
        {
            using var src = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
            // FileShare.None opens the partition for exclusive writing. Both streams use 1 MiB
            // buffers to match the copy chunk.
            using var dst = new FileStream(partPath, FileMode.Open, FileAccess.Write, FileShare.None, 1024 * 1024);

            var buf = new byte[1024 * 1024];
            long copied = 0;
            int read;
            while ((read = src.Read(buf, 0, buf.Length)) > 0)
            {
                dst.Write(buf, 0, read);
                copied += read;
                // The multiplication is done in long before dividing: 300 MiB copied of 1200 MiB
                // gives 25. The last chunk reports 100.
                var pct = fileSize > 0 ? (int)(copied * 100 / fileSize) : 0;
                onProgress?.Invoke(pct);
            }
            // Pushes any bytes still buffered in the stream to the device before disposal.
            dst.Flush();
        });
    }

    /// <summary>Assign a temporary drive letter to a partition and return it.</summary>
    public static string? MountPartition(int partNumber, int diskNumber)
    {
        // Find a free drive letter
        var letter = FindFreeDriveLetter();
        // null means every letter from F to Z is taken.
        if (letter == null) return null;

        var script = $"select disk {diskNumber}\nselect partition {partNumber}\nassign letter={letter}\n";
        // Blocks the calling thread on the async diskpart run.
        var r = RunDiskpartAsync(script).GetAwaiter().GetResult();
        // Returns the root path, e.g. "G:\", or null when diskpart failed.
        return r.Success ? $"{letter}:\\" : null;
    }

    public static void UnmountPartition(string mountPath)
    {
        // Only the first character is used, as in "G:\" from MountPartition. An empty string
        // throws.
        var letter = mountPath[0];
        var script = $"select volume {letter}\nremove letter={letter}\n";
        // The diskpart result is ignored, so a failed unmount goes unnoticed.
        RunDiskpartAsync(script).GetAwaiter().GetResult();
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private static string GetPartitionStyle(int diskNumber)
    {
        // Takes the first matching partition row. No rows, or a failed query, falls through to the
        // "GPT" default.
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT PartitionStyle FROM Win32_DiskPartition WHERE DiskIndex={diskNumber}");
            foreach (ManagementObject p in searcher.Get())
                return p["PartitionStyle"]?.ToString() ?? "Unknown";
        }
        catch { }
        return "GPT";
    }

    /// <summary>
    /// diskNumber is not used. The figure comes from the largest NTFS volume on the machine, so
    /// every fixed disk gets the same value. 70000 MB truncates to 68 GB.
    /// </summary>
    private static long GetShrinkableSpaceGb(int diskNumber)
    {
        var (_, _, shrinkMb) = GetLargestNtfsVolumeInfo();
        return shrinkMb / 1024;
    }

    private static long GetTotalRamGb()
    {
        // Truncating division of MB to whole GB.
        return HardwareService.GetTotalRamMb() / 1024;
    }

    /// <summary>
    /// Internal so that EfiService can assign ESP letters through it. Success means exit code 0;
    /// Error holds diskpart's full output on failure and is empty on success.
    /// </summary>
    internal static async Task<OperationResult> RunDiskpartAsync(string script)
    {
        // GetTempFileName creates the empty file that the script then overwrites.
        var tmpFile = Path.GetTempFileName();
        try
        {
            await File.WriteAllTextAsync(tmpFile, script);
            var result = await RunProcessAsync(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "diskpart.exe"), $"/s \"{tmpFile}\"");
            return new OperationResult
            {
                Success = result.ExitCode == 0,
                Error   = result.ExitCode != 0 ? result.Output : ""
            };
        }
        finally
        {
            // The finally removes the script file even when writing or launching throws. A failed
            // delete is ignored.
            try { File.Delete(tmpFile); } catch { }
        }
    }

    private static async Task<ProcessResult> RunProcessAsync(string exe, string args)
    {
        // Tools run from their own folder. For system tools this is the system directory.
        var dir = Path.GetDirectoryName(exe) ?? "";
        var psi = new ProcessStartInfo
        {
            FileName               = exe,
            Arguments              = args,
            UseShellExecute        = false,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            CreateNoWindow         = true,
            WorkingDirectory       = dir
        };
        // Prepend tool dir to PATH so DLLs found
        var env   = Environment.GetEnvironmentVariable("PATH") ?? @"C:\Windows\System32";
        // Prepending the tool's folder to PATH lets bundled exes find DLLs that sit beside them.
        // When PATH is unset, the system directory is used.
        psi.Environment["PATH"] = dir + ";" + env;
        // A launch failure, such as a missing exe, throws to the caller rather than returning a
        // result.
        using var proc = Process.Start(psi)!;
        // Both pipes are read at once, so a tool that fills one of them never blocks.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync();
        var stderrTask = proc.StandardError.ReadToEndAsync();
        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        await proc.WaitForExitAsync();
        // stderr is appended after all of stdout, on a new line, and only when non-empty. Any
        // interleaving between the two streams is lost.
        return new ProcessResult { ExitCode = proc.ExitCode, Output = stdout + (string.IsNullOrEmpty(stderr) ? "" : "\n" + stderr) };
    }

    /// <summary>
    /// Checks the extracted location first, then the app folder, then its Resources subfolder.
    /// EfiService also uses this to find the GRUB template.
    /// </summary>
    internal static string GetBundledToolPath(string filename)
    {
        // 1. Extracted from embedded resources at runtime (normal operation)
        var extracted = ToolExtractor.GetPath(filename);
        if (File.Exists(extracted)) return extracted;

        // 2. Adjacent to the app exe (if the Resources folder was copied alongside it)
        var appDir = AppDomain.CurrentDomain.BaseDirectory;
        var adjacent = Path.Combine(appDir, filename);
        if (File.Exists(adjacent)) return adjacent;

        // 3. In a Resources subfolder next to the exe
        var subFolder = Path.Combine(appDir, "Resources", filename);
        if (File.Exists(subFolder)) return subFolder;

        // 4. Return the extracted path so the caller gets a clear "file not found"
        return extracted;
    }

    /// <summary>
    /// Scans from Z down to F and returns the first letter that no current drive root uses, so A to
    /// E are never chosen. Returns null when all are taken.
    /// </summary>
    internal static char? FindFreeDriveLetter()
    {
        // DriveInfo names look like "C:\", so the first character is the letter.
        var used = new HashSet<char>(
            DriveInfo.GetDrives().Select(d => d.Name[0]));
        for (char c = 'Z'; c >= 'F'; c--)
            if (!used.Contains(c)) return c;
        return null;
    }

    /// <summary>
    /// The number of the partition named <paramref name="name"/> in sgdisk's print, whose rows read
    /// number, start, end, size and its unit, code, then the name; 0 when no row has that name.
    /// </summary>
    private static int ParsePartNumberFromSgdiskPrint(string output, string name)
    {
        // TrimEntries also removes the '\r' left by splitting on '\n'. Example: "1 2048 2099199
        // 1024.0 MiB 8300 ZalriZo Boot" gives cols[0] = "1" and cols[6..] joined = "ZalriZo Boot".
        // Header rows fail either the name or the number test.
        foreach (var line in output.Split('\n'))
        {
            var cols = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The name must match exactly, so "ZalriZo System A" never matches the System B row.
            // Runs of spaces inside a name collapse to one.
            if (cols.Length > 6 && string.Join(' ', cols[6..]) == name && int.TryParse(cols[0], out var number))
                return number;
        }
        return 0;
    }

    /// <summary>
    /// Returns the text after the first colon on the first line that carries the unique-GUID label.
    /// A GUID has no colons, so the whole value is returned. Returns null when no such line exists.
    /// </summary>
    private static string? ParseGuidFromSgdiskInfo(string output)
    {
        foreach (var line in output.Split('\n'))
        {
            if (line.Contains("Partition unique GUID:", StringComparison.OrdinalIgnoreCase))
            {
                var parts = line.Split(':');
                if (parts.Length >= 2) return parts[1].Trim();
            }
        }
        return null;
    }
}

// ── Data classes ──────────────────────────────────────────────────────────────

public class DiskInfo
{
    /// <summary>
    /// The Windows disk number, taken from Win32_DiskDrive.Index.
    /// </summary>
    public int     DiskNumber      { get; set; }
    public string  DeviceId        { get; set; } = "";
    public string  Model           { get; set; } = "";
    /// <summary>
    /// Whole GiB, truncated.
    /// </summary>
    public long    SizeGB          { get; set; }
    /// <summary>
    /// 0 for removable disks. Otherwise it is the machine-wide NTFS shrink estimate in whole GB.
    /// </summary>
    public long    ShrinkableGB    { get; set; }
    public string  PartitionStyle  { get; set; } = "";
    public bool    IsRemovable     { get; set; }
    /// <summary>
    /// "USB" for USB disks, otherwise WMI's interface type.
    /// </summary>
    public string  BusType         { get; set; } = "";
}

/// <summary>
/// Shared result shape. For diskpart runs, Error is empty on success and holds the tool output on
/// failure.
/// </summary>
public class OperationResult
{
    public bool   Success { get; set; }
    public string Error   { get; set; } = "";
}

/// <summary>
/// Partition numbers are 1-based, and 0 means not set. The UUID strings are generated by the
/// builders; only BootUuid may come from the disk.
/// </summary>
public class PartitionResult : OperationResult
{
    public string BootUuid       { get; set; } = "";
    public string SystemAUuid    { get; set; } = "";
    public string SystemBUuid    { get; set; } = "";
    public string AppsUuid       { get; set; } = "";
    public string AppDataUuid    { get; set; } = "";
    public string DataUuid       { get; set; } = "";
    public string SwapUuid       { get; set; } = "";
    public int    BootPartNumber     { get; set; }
    public int    SystemAPartNumber  { get; set; }
    public int    SystemBPartNumber  { get; set; }
    public int    AppsPartNumber     { get; set; }
    public int    AppDataPartNumber  { get; set; }
    public int    RecoveryPartNumber { get; set; }
    public int    SwapPartNumber     { get; set; }
    public int    DataPartNumber     { get; set; }
}

/// <summary>
/// Output is stdout followed by stderr.
/// </summary>
public class ProcessResult
{
    public int    ExitCode { get; set; }
    public string Output   { get; set; } = "";
}
