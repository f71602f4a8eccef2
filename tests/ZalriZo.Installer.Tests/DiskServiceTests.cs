using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Tests;

/// <summary>
/// Partitioning through DiskService, with test doubles for diskpart.exe, format.com and sgdisk.exe
/// that log what they are asked and answer as the test sets them up. Shares ToolDir with
/// ToolExtractorTests, so the two never run at once.
/// </summary>
[Collection(nameof(ToolExtractor))]
public class DiskServiceTests
{
    /// <summary>
    /// The stubs are shell scripts run through the shebang with the owner's execute bit, so these
    /// tests need a Unix host; SetUnixFileMode is not supported on Windows.
    /// </summary>
    private static void Tool(string dir, string name, string body)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>diskpart and format.com first on PATH; drive letter Y belongs to another drive.</summary>
    private static string WindowsDiskTools()
    {
        var dir = TestEnvironment.NewTempDir();
        // The stub takes its second argument as the diskpart script and appends it to the log. A
        // request for letter Y fails with diskpart's own wording, so the service has to move on to
        // another letter.
        Tool(dir, "diskpart.exe", """
            cat "$2" >> "$(dirname "$0")/diskpart.log"
            if grep -q "assign letter=Y" "$2"; then echo "The specified drive letter is not free to be assigned."; exit 1; fi
            echo "DiskPart successfully completed the operation."
            """);
        Tool(dir, "format.com", """
            echo "$@" >> "$(dirname "$0")/format.log"
            """);
        // Prepending puts these stubs ahead of stubs/bin, which TestEnvironment put on PATH
        // earlier.
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        return dir;
    }

    [Fact]
    public async Task UsbPartitions_FormatTheEspOnTheLetterItWasGiven_NotOnAnotherDrive()
    {
        var dir = WindowsDiskTools();

        var result = await DiskService.CreateUsbPartitionsAsync(3, 64);

        Assert.True(result.Success, result.Error);
        var format = File.ReadAllText(Path.Combine(dir, "format.log")).Trim();
        // format.log holds only the arguments. The drive letter and its colon come last, so
        // format[^2..] is, for example, "E:".
        Assert.StartsWith("/FS:FAT32 /Q /V:FREEZEEFI /Y ", format);
        // Y was refused, so formatting Y would mean formatting a drive that belongs to something
        // else.
        Assert.NotEqual("Y:", format[^2..]);
        // The formatted letter must be the one diskpart assigned to partition 1 of the new layout.
        Assert.Contains($"select partition 1\nassign letter={format[^2]}\n", File.ReadAllText(Path.Combine(dir, "diskpart.log")));
    }

    [Fact]
    public async Task FreezePartitions_TakeTheNumbersSgdiskGave_OnADiskWithThreePartitions()
    {
        // ExtractAll has not run in this test, so ToolDir may not exist before the stub and its
        // table go in.
        Directory.CreateDirectory(ToolExtractor.ToolDir);
        // Windows already holds partitions 1 to 3, so the service must read 4 to 11 from sgdisk's
        // listing instead of counting from 1.
        File.WriteAllText(ToolExtractor.GetPath("print.txt"), """
            Disk //./physicaldrive1: 500118192 sectors, 238.5 GiB
            Partition table holds up to 128 entries

            Number  Start (sector)    End (sector)  Size       Code  Name
               1            2048          206847   100.0 MiB   EF00  EFI system partition
               2          206848          239615   16.0 MiB    0C01  Microsoft reserved partition
               3          239616       300001279   142.9 GiB   0700  Basic data partition
               4       300001280       302098431   1024.0 MiB  8300  ZalriZo Boot
               5       302098432       318875647   8.0 GiB     8300  ZalriZo System A
               6       318875648       335652863   8.0 GiB     8300  ZalriZo System B
               7       335652864       350332927   7.0 GiB     8300  ZalriZo Packages
               8       350332928       358721535   4.0 GiB     8300  ZalriZo App Data
               9       358721536       362915839   2.0 GiB     8300  ZalriZo Recovery
              10       362915840       371304447   4.0 GiB     8200  ZalriZo Swap
              11       371304448       500118158   61.4 GiB    8300  ZalriZo Data
            """);
        Tool(ToolExtractor.ToolDir, "sgdisk.exe", """
            case "$1" in
              -p) cat "$(dirname "$0")/print.txt" ;;
              -i) [ "$2" = 4 ] && echo "Partition unique GUID: 0A1B2C3D-0000-4000-8000-000000000004" ;;
            esac
            exit 0
            """);
        try
        {
            var result = await DiskService.CreateFreezePartitionsAsync(1, 131072);

            Assert.True(result.Success, result.Error);
            Assert.Equal((4, 5, 6, 7, 8, 9, 10, 11),
                (result.BootPartNumber, result.SystemAPartNumber, result.SystemBPartNumber, result.AppsPartNumber,
                 result.AppDataPartNumber, result.RecoveryPartNumber, result.SwapPartNumber, result.DataPartNumber));
            Assert.Equal("0A1B2C3D-0000-4000-8000-000000000004", result.BootUuid);
        }
        finally
        {
            // Cleanup removes ToolDir with the stub in it, so ToolExtractorTests never finds this
            // sgdisk.exe.
            ToolExtractor.Cleanup();
        }
    }
}
