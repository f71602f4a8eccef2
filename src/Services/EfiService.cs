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
        try
        {
            const string espLetter = "S";
            // mountvol /S mounts the ESP of the running system on S:.
            var mountResult = await RunAsync(SysPath("mountvol.exe"), espLetter + ": /S");
            if (mountResult.ExitCode != 0)
            {
                // Fallback: assign the drive letter with diskpart
                var script = "select disk 0\nselect partition 1\nassign letter=S\n";
                var tmpFile = Path.GetTempFileName();
                await File.WriteAllTextAsync(tmpFile, script);
                await RunAsync("diskpart", $"/s \"{tmpFile}\"");
                File.Delete(tmpFile);
            }

            var mountPath = espLetter + ":\\";
            if (!Directory.Exists(mountPath)) { result.Error = "Could not mount EFI System Partition"; return result; }
            // The serial number fills %%ESP_UUID%% in the GRUB template. It is empty when the
            // lookup fails.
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
                // A missing shim still ends in Success = true, with only the Error text set.
                result.Error = "shimx64.efi not found — Secure Boot may not work";
            }

            // A missing grubx64.efi is silently skipped.
            if (File.Exists(grubSrc))
            {
                File.Copy(grubSrc, Path.Combine(targetDir, "grubx64.efi"), overwrite: true);
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        finally
        {
            // Always unmounts S:, including after the diskpart fallback and on failure.
            try { await RunAsync(SysPath("mountvol.exe"), "S: /D"); } catch { }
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
                // Fallback: add current bootmgr to the end of displayorder
                var r = RunAsync(SysPath("bcdedit.exe"), "/set {fwbootmgr} displayorder {bootmgr} /addlast").GetAwaiter().GetResult();
                return r.ExitCode == 0;
            }

            var bcdGuid = ParseBcdGuid(copyResult.Output);
            if (string.IsNullOrEmpty(bcdGuid)) return false;

            // The device is partition=S:, which only resolves while the ESP is mounted on S:. The
            // results of these set commands are not checked.
            RunAsync(SysPath("bcdedit.exe"), $"/set {bcdGuid} device partition=S:").GetAwaiter().GetResult();
            RunAsync(SysPath("bcdedit.exe"), $"/set {bcdGuid} path \\EFI\\zalrizo\\shimx64.efi").GetAwaiter().GetResult();
            // bootsequence applies to the next boot only. The permanent display order is left
            // alone.
            RunAsync(SysPath("bcdedit.exe"), $"/set {{fwbootmgr}} bootsequence {bcdGuid}").GetAwaiter().GetResult();
            return true;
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
            using var reader = new System.IO.StreamReader(stream);
            return reader.ReadToEnd();
        }
        // Fallback: try external file
        var path = Services.DiskService.GetBundledToolPath("grub.cfg.template");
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
            foreach (ManagementObject v in searcher.Get())
                return v["SerialNumber"]?.ToString() ?? "";
        }
        catch { }
        return "";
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
        var stdout = await proc.StandardOutput.ReadToEndAsync();
        var stderr = await proc.StandardError.ReadToEndAsync();
        await proc.WaitForExitAsync();
        return new ProcessResult { ExitCode = proc.ExitCode, Output = stdout + stderr };
    }
}

public class EspResult : OperationResult
{
    public string EspUuid { get; set; } = "";
}
