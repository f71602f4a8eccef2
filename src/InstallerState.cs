namespace ZalriZo.Installer;

public enum InstallMode
{
    /// <summary>Dual boot: free space next to Windows, shared data with Windows.</summary>
    DualBoot,
    /// <summary>Start from USB: whole disk, ZalriZo only, no Windows.</summary>
    BootableUsb,
    /// <summary>Create a ZalriZo installer on a USB stick (no disk wizard).</summary>
    UsbDrive,
}

public class InstallerState
{
    public List<ZalriZo.Installer.Services.WifiProfile> SelectedWifiProfiles { get; set; } = [];
    /// <summary>
    /// BootableUsb is the default, so Account is skipped until DualBoot is chosen.
    /// </summary>
    public InstallMode Mode { get; set; } = InstallMode.BootableUsb; // bootable USB by default

    public string Email { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Pin { get; set; } = "";
    public string Region { get; set; } = "US";
    public bool IsNewAccount { get; set; } = true;
    /// <summary>
    /// In megabytes; CompletePage shows it as whole gigabytes (for example, 51200 MB shows as 50
    /// GB).
    /// </summary>
    public long ShrinkSizeMB { get; set; }

    // Account mode + enrollment
    public string AuthMode { get; set; } = "register";   // register | login | token
    public string EnrollmentToken { get; set; } = "";
    public string NodeId { get; set; } = "";             // from the enrollment token
    public string SystemToken { get; set; } = "";        // downloaded
    public string AppsToken { get; set; } = "";
    public string ClientCert { get; set; } = "";         // downloaded
    public string ClientKey { get; set; } = "";
    public string CaCert { get; set; } = "";
    public string NodeJson { get; set; } = "";
    public string ShadowHash { get; set; } = "";

    // Disk & partitions
    public long DiskTotalGB { get; set; }
    public long FreeSpaceGB { get; set; }
    /// <summary>
    /// -1 means no disk has been chosen yet; UsbDiskNumber uses the same convention.
    /// </summary>
    public int SelectedDiskNumber { get; set; } = -1;
    public string SelectedDiskPath { get; set; } = "";

    // GPT partition PartitionGuids (assigned at install time, written to /etc/fstab)
    public string BootPartUuid { get; set; } = "";
    public string SystemAPartUuid { get; set; } = "";
    public string SystemBPartUuid { get; set; } = "";
    public string AppsPartUuid { get; set; } = "";
    public string AppDataPartUuid { get; set; } = "";
    public string DataPartUuid { get; set; } = "";
    public string SwapPartUuid { get; set; } = "";
    public string EspUuid { get; set; } = "";            // dual-boot only

    // Image
    public string ImageVersion { get; set; } = "";
    public string ImageSha256 { get; set; } = "";
    public string ImageDownloadUrl { get; set; } = "";
    public string ImageLocalPath { get; set; } = "";
    public long ImageSizeBytes { get; set; }
    public string RecoveryDownloadUrl { get; set; } = "";
    public string RecoveryLocalPath { get; set; } = "";
    public string KernelDownloadUrl { get; set; } = "";   // gleiche Version wie die ISO
    public string KernelLocalPath { get; set; } = "";

    // USB installer (repair environment on a stick)
    public int UsbDiskNumber { get; set; } = -1;
    public string UsbDiskPath { get; set; } = "";
    public long UsbDiskSizeGB { get; set; }
    /// <summary>
    /// Only UsbDrive counts as USB mode here; BootableUsb has its own flag.
    /// </summary>
    public bool IsUsbMode => Mode == InstallMode.UsbDrive;

    // Everything happens automatically: the setup file was written by the
    // previous Windows session, repair installs ZalriZo on its own, arms Windows
    // boot loader entries and restarts into Windows. Two restarts, no clicking.
    public bool AutoPrepared { get; set; } = false;

    public bool IsBootableUsbMode => Mode == InstallMode.BootableUsb;
    // Repair as arming tool: it downloads the ISO to Windows/BOOT, writes its
    // boot loader entries and restarts into Windows. Without ZalriZo or Setup
    // in the ISO it stops there and only reports what is missing.
    public bool Rearm { get; set; } = false;

    public long IsoSizeBytes { get; set; }
    public string IsoDownloadUrl { get; set; } = "";
    public string IsoLocalPath { get; set; } = "";
    // Automatik-Setup auf dem eigenen Datentraeger (Windows/BOOT/FREEZE): von
    // RepairEnvironmentService geschrieben, von repair erkannt; Ausweg zum
    // alten USB-/bootbaren-ISO-Ablauf bleibt in beiden Modi.
    public string AutoBundleDir { get; set; } = "";
    public string SoftwareProfile { get; set; } = "basic";
    public string IsoSha256 { get; set; } = "";
    // Hinweise fuer Windows/repair/verify (Boot-Eintrag fehlt, WLAN kommt nach dem ersten Start)
    public List<string> Notices { get; } = [];
}
