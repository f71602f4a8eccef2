/*
 * Runs preflight checks each time the page loads: UEFI boot, Secure Boot, space on the largest
 * NTFS volume, installed RAM and BitLocker. Each check writes a coloured ✓/✗ line, and the
 * limiting findings are collected into a warning panel. The checks only inform: _passedChecks is
 * set true at the end and Next is enabled whatever they found.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Views;

public partial class WelcomePage : Page, IWizardPage
{
    private MainWindow? _wizard;
    private bool _passedChecks = true;

    public WelcomePage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    public void SetWizard(MainWindow wizard)
    {
        _wizard = wizard;
    }

    public bool Validate()
    {
        return _passedChecks;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        RunPreflightChecks();
    }

    private void RunPreflightChecks()
    {
        var warnings = new StringBuilder();

        var isUefi = HardwareService.IsUefiBoot();
        SetStatus(TxtUefiStatus, "UEFI Boot Mode", isUefi, isUefi ? "Detected" : "NOT DETECTED — Legacy BIOS");
        if (!isUefi)
            warnings.AppendLine("This computer starts in legacy BIOS mode: Install alongside Windows is not possible here. A USB installer can still be made.");

        var secureBoot = HardwareService.IsSecureBootEnabled();
        // Secure Boot is shown as passing either way; only the detail text changes.
        SetStatus(TxtSecureBoot, "Secure Boot", true, secureBoot ? "Enabled (compatible — signed shim included)" : "Disabled (OK)");

        // For example, 68608 MB shrinkable gives 67 GB, which meets the 66 GB threshold for
        // installing alongside Windows.
        var (_, freeMb, shrinkableMb) = DiskService.GetLargestNtfsVolumeInfo();
        var shrinkableGb = shrinkableMb / 1024;
        var freeGb = freeMb / 1024;
        var enoughSpace = shrinkableGb >= 66;
        SetStatus(TxtDiskSpace, "Disk Space", enoughSpace,
            enoughSpace ? $"{freeGb}GB free, ~{shrinkableGb}GB shrinkable"
                        : $"{freeGb}GB free (alongside Windows needs 66 GB+ — a USB installer still works)");

        // Divided by 1024.0 so the fraction is kept, e.g. 3686 MB gives 3.6 GB, which passes the
        // 3.5 threshold.
        var ramGb = HardwareService.GetTotalRamMb() / 1024.0;
        SetStatus(TxtRam, "RAM", ramGb >= 3.5, $"{ramGb:F1} GB (4 GB needed for alongside Windows)");
        if (ramGb < 3.5)
            warnings.AppendLine("The ZalriZo installer needs at least 4 GB of RAM on the computer it runs on.");

        var bitLocker = DiskService.IsBitLockerActive();
        SetStatus(TxtBitLocker, "BitLocker", !bitLocker,
            bitLocker ? "ACTIVE — turn off before Install alongside Windows (USB installer still works)" : "Not active");
        if (bitLocker)
            warnings.AppendLine("BitLocker / Device encryption is on. Install alongside Windows needs it turned OFF (and fully decrypted) first. Making a USB installer is not affected.");

        // The panel is made visible only when at least one warning was collected. TrimEnd drops
        // the final line break left by AppendLine.
        if (warnings.Length > 0)
        {
            WarningPanel.Visibility = Visibility.Visible;
            TxtWarnings.Text = warnings.ToString().TrimEnd();
        }

        _passedChecks = true;
        _wizard?.EnableNext(_passedChecks);
    }

    /// <summary>
    /// The colour is read from the application resources SuccessColor or ErrorColor, which must be
    /// Color values for the cast to succeed.
    /// </summary>
    private static void SetStatus(TextBlock tb, string label, bool ok, string detail)
    {
        var symbol = ok ? "✓" : "✗";
        tb.Text = $"  {symbol}  {label}: {detail}";
        tb.Foreground = new SolidColorBrush((Color)Application.Current.FindResource(ok ? "SuccessColor" : "ErrorColor"));
    }
}
