using System.Diagnostics;
using System.IO;
using System.Management;

namespace ZalriZo.Installer.Services;

/// <summary>
/// EFI boot management — shim+GRUB Secure Boot chain, UEFI NVRAM entry.
/// </summary>
public static class EfiService
{
    /// <summary>
    /// Copy shimx64.efi and grubx64.efi to the mounted EFI System Partition at \EFI\zalrizo\.
    /// </summary>
    public static async Task<EspResult> InstallToEspAsync(InstallerState state)
    {
        var result = new EspResult();
        // A free letter, so that no volume the user already has is taken for the ESP.
        var espLetter = DiskService.FindFreeDriveLetter()?.ToString();
        if (espLetter == null) { result.Error = "Could not mount EFI System Partition"; return result; }
        try
        {
            // mountvol /S mounts the ESP of the running system on the letter.
            var mountResult = await RunAsync(SysPath("mountvol.exe"), espLetter + ": /S");
            if (mountResult.ExitCode != 0 && GetSystemPartition() is { } esp)
            {
                // Fallback: assign the drive letter with diskpart to the partition Windows marks
                // as its system partition, the ESP
                await DiskService.RunDiskpartAsync(
                    $"select disk {esp.disk}\nselect partition {esp.part}\nassign letter={espLetter}\n");
            }

            var mountPath = espLetter + ":\\";
            if (!Directory.Exists(mountPath)) { result.Error = "Could not mount EFI System Partition"; return result; }
            // The serial number, in GRUB's FAT form, fills %%ESP_UUID%% in the GRUB template. It is
            // empty when the lookup fails.
            result.EspUuid = GetVolumeUuid(mountPath);

            var targetDir = Path.Combine(mountPath, "EFI", "zalrizo");
            Directory.CreateDirectory(targetDir);

            var toolDir  = ToolExtractor.ToolDir;
            var shimSrc  = Path.Combine(toolDir, "shimx64.efi");
            var grubSrc  = Path.Combine(toolDir, "grubx64.efi");

            if (File.Exists(shimSrc))
            {
                File.Copy(shimSrc, Path.Combine(targetDir, "shimx64.efi"), overwrite: true);
            }
            else
            {
                result.Error = "shimx64.efi not found — the ZalriZo boot entry would have nothing to start";
                return result;
            }

            if (File.Exists(grubSrc))
            {
                File.Copy(grubSrc, Path.Combine(targetDir, "grubx64.efi"), overwrite: true);
            }
            else
            {
                result.Error = "grubx64.efi not found — shim would have nothing to chain to";
                return result;
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        finally
        {
            // Always unmounts the letter, including after the diskpart fallback and on failure.
            try { await RunAsync(SysPath("mountvol.exe"), espLetter + ": /D"); } catch { }
        }
        return result;
    }

    /// <summary>
    /// Create a ZalriZo UEFI boot entry via bcdedit pointing at the shim loader
    /// and make it the next boot.
    /// </summary>
    public static bool CreateUefiBootEntry(int diskNumber)
    {
        try
        {
            // Copying {bootmgr} creates a new entry with a new GUID, which is printed in the
            // output and parsed below.
            var copyResult = RunAsync(SysPath("bcdedit.exe"), "/copy {bootmgr} /d \"ZalriZo\"").GetAwaiter().GetResult();
            if (copyResult.ExitCode != 0)
            {
                // Fallback: add current bootmgr to the end of displayorder. No ZalriZo entry exists
                // then, so the result is false either way.
                RunAsync(SysPath("bcdedit.exe"), "/set {fwbootmgr} displayorder {bootmgr} /addlast").GetAwaiter().GetResult();
                return false;
            }

            var bcdGuid = ParseBcdGuid(copyResult.Output);
            if (string.IsNullOrEmpty(bcdGuid)) return false;

            // The device is the ESP's drive letter, which only resolves while the ESP is mounted, so
            // it is mounted on a free letter for this set command and unmounted after.
            var espLetter = DiskService.FindFreeDriveLetter();
            if (espLetter == null || RunAsync(SysPath("mountvol.exe"), $"{espLetter}: /S").GetAwaiter().GetResult().ExitCode != 0)
                return false;
            try
            {
                if (RunAsync(SysPath("bcdedit.exe"), $"/set {bcdGuid} device partition={espLetter}:").GetAwaiter().GetResult().ExitCode != 0)
                    return false;
            }
            finally
            {
                RunAsync(SysPath("mountvol.exe"), $"{espLetter}: /D").GetAwaiter().GetResult();
            }
            if (RunAsync(SysPath("bcdedit.exe"), $"/set {bcdGuid} path \\EFI\\zalrizo\\shimx64.efi").GetAwaiter().GetResult().ExitCode != 0)
                return false;
            // bootsequence applies to the next boot only. The permanent display order is left
            // alone.
            return RunAsync(SysPath("bcdedit.exe"), $"/set {{fwbootmgr}} bootsequence {bcdGuid}").GetAwaiter().GetResult().ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Load the shared GRUB config template from the embedded resources.
    /// </summary>
    public static string GetGrubDualBootTemplate()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        const string resourceName = "ZalriZo.Installer.Resources.grub.cfg.template";
        using var stream = asm.GetManifestResourceStream(resourceName);
        // Lookup order is the embedded resource, then an external grub.cfg.template, then the
        // inline copy.
        if (stream != null)
        {
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        // Fallback: try external file
        var path = DiskService.GetBundledToolPath("grub.cfg.template");
        if (File.Exists(path)) return File.ReadAllText(path);
        return GetInlineGrubTemplate();
    }

    /// <summary>
    /// FREEZEBOOT must match the label that FormatBootPartitionAsync gives the ext4 boot partition.
    /// %%ESP_UUID%% is left for the caller to replace.
    /// </summary>
    private static string GetInlineGrubTemplate() =>
        "insmod all_video\ninsmod part_gpt\ninsmod fat\ninsmod ext2\ninsmod chain\ninsmod serial\n\n" +
        "serial --speed=115200 --unit=0 --word=8 --parity=no --stop=1\n" +
        "terminal_output console serial\nterminal_input console serial\n\n" +
        "search --no-floppy --label FREEZEBOOT --set=root\n\n" +
        "set timeout=5\nset timeout_style=menu\nset default=0\n\n" +
        "menuentry \"ZalriZo\" --class linux {\n" +
        "    linux  /vmlinuz root=LABEL=FREEZEBOOT rw rdinit=/init quiet loglevel=3 splash vt.handoff=7 fbcon=nodefer\n" +
        "    initrd /initramfs.img\n}\n" +
        "menuentry \"ZalriZo (verbose)\" --class linux {\n" +
        "    linux  /vmlinuz root=LABEL=FREEZEBOOT rw rdinit=/init loglevel=7 vt.handoff=7 fbcon=nodefer\n" +
        "    initrd /initramfs.img\n}\n" +
        "menuentry \"ZalriZo Network Recovery\" --class linux {\n" +
        "    linux  /vmlinuz root=LABEL=FREEZEBOOT rw rdinit=/init loglevel=7 fbcon=nodefer zalrizo.recovery=1\n" +
        "    initrd /initramfs.img\n}\n" +
        "menuentry \"Windows Boot Manager\" --class windows {\n" +
        "    insmod part_gpt\n    insmod fat\n    insmod chain\n" +
        "    search --no-floppy --fs-uuid %%ESP_UUID%% --set=root\n" +
        "    chainloader /EFI/Microsoft/Boot/bootmgfw.efi\n}\n" +
        "menuentry \"Reboot\" --class reboot { reboot }\n" +
        "menuentry \"Power Off\" --class halt { halt }";

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string GetVolumeUuid(string mountPath)
    {
        // Use the volume serial number as a pseudo-UUID for FAT32 ESP
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT SerialNumber FROM Win32_Volume WHERE DriveLetter='{mountPath[0]}:'");
            // GRUB names a FAT volume by its serial number as two groups of four hex digits.
            foreach (ManagementObject v in searcher.Get())
                return v["SerialNumber"] is uint sn ? $"{sn >> 16:x4}-{sn & 0xFFFF:x4}" : "";
        }
        catch { }
        return "";
    }

    /// <summary>Disk and partition number of the running system's ESP; null when none is found.</summary>
    private static (uint disk, uint part)? GetSystemPartition()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
                "SELECT DiskNumber, PartitionNumber FROM MSFT_Partition WHERE IsSystem = TRUE");
            foreach (ManagementObject p in searcher.Get())
                return (Convert.ToUInt32(p["DiskNumber"]), Convert.ToUInt32(p["PartitionNumber"]));
        }
        catch { }
        return null;
    }

    private static string? ParseBcdGuid(string output)
    {
        // "The entry was successfully copied to {xxxxxxxx-...}"
        int start = output.IndexOf('{');
        // start + 1 is 0 when no '{' exists, so the check below rejects it.
        int end   = output.IndexOf('}', start + 1);
        if (start >= 0 && end > start) return output.Substring(start, end - start + 1);
        return null;
    }

    private static string SysPath(string exe) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), exe);

    private static async Task<ProcessResult> RunAsync(string exe, string args)
    {
        var psi = new ProcessStartInfo
        {
            FileName               = exe,
            Arguments              = args,
            UseShellExecute        = false,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            CreateNoWindow         = true
        };
        using var proc = Process.Start(psi)!;
        var stdoutTask = proc.StandardOutput.ReadToEndAsync();
        var stderrTask = proc.StandardError.ReadToEndAsync();
        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        await proc.WaitForExitAsync();
        return new ProcessResult { ExitCode = proc.ExitCode, Output = stdout + stderr };
    }
}

public class EspResult : OperationResult
{
    public string EspUuid { get; set; } = "";
}
