/*
 * Shows the final summary of the install target, taken from the wizard state, and keeps Next
 * locked until the user ticks the confirmation box. SetWizard must be called before anything else,
 * because Populate and the check both read the wizard's state. In DualBoot mode, a script from the
 * server is downloaded and run with a check action, and only exit code 0 sets _checkOk. In USB
 * mode _checkOk stays true. UpdateNext and Validate both require _checkOk and the ticked box.
 */
using System.Windows;
using System.Windows.Controls;
using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Views;

public partial class ConfirmPage : Page, IWizardPage
{
    private MainWindow? _wizard;
    // Alongside mode: true once the server says "Install now is possible".
    // USB mode has no server check, so it starts true.
    private bool _checkOk = true;

    public ConfirmPage() => InitializeComponent();

    public void SetWizard(MainWindow wizard)
    {
        _wizard = wizard;
        Populate();
        // Next is disabled here and the check waits for Loaded, so it runs once the page is shown
        // and again on every later Loaded event.
        if (wizard.State.Mode == InstallMode.DualBoot)
        {
            // "Install now" stays locked until the disk/BitLocker check passed.
            _checkOk = false;
            wizard.EnableNext(false);
            Loaded += async (_, _) => await RunCheckAsync();
        }
        else
        {
            UpdateNext();
        }
    }

    private void UpdateNext() =>
        _wizard?.EnableNext(_checkOk && (CbConfirm.IsChecked == true));

    private void Populate()
    {
        var s = _wizard!.State;
        PnlAccount.Visibility = Visibility.Collapsed;

        switch (s.Mode)
        {
            case InstallMode.DualBoot:
            {
                // Integer division drops any part of a GB: ShrinkSizeMB 131072 gives 128, and the
                // text then reads about 134 GB once the 6 GB partition is added.
                var gb = s.ShrinkSizeMB / 1024;
                TxtTargetSummary.Text = $"This computer — Disk {s.SelectedDiskNumber}, next to Windows";
                const int hiddenGb = 6; // FREEZEINST partition
                TxtTargetDetail.Text =
                    $"Drive C: is made about {gb + hiddenGb} GB smaller: {gb} GB of free space for ZalriZo and a 6 GB " +
                    "partition (FREEZEINST) holding the ZalriZo installer and the system it installs. After the restart ZalriZo installs by itself, " +
                    "with no more questions. Fast Startup is turned off.";
                TxtEraseWarning.Text = "Windows and your files are kept. Nothing is erased.";
                TxtEraseWarning.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
                CbConfirm.Content = "I have saved my work. Make room on drive C: and set up the ZalriZo installer.";
                break;
            }
            default:
                TxtTargetSummary.Text = $"USB drive — Disk {s.SelectedDiskNumber} ({s.UsbDiskSizeGB} GB)";
                TxtTargetDetail.Text = "Becomes the ZalriZo installer: one FAT32 partition with the installer files. " +
                                       "Every file is checked after copying.";
                CbConfirm.Content = "I understand this USB drive will be erased.";
                break;
        }
    }

    // The server decides whether alongside installation is possible (BitLocker
    // off, Secure Boot off, enough room).
    private async Task RunCheckAsync()
    {
        var s = _wizard!.State;
        // Reset first so that Next stays locked while a repeated check is still running.
        _checkOk = false;
        _wizard.EnableNext(false);
        TxtCheck.Visibility = Visibility.Visible;
        TxtCheck.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
        TxtCheck.Text = "Checking this computer (BitLocker, Secure Boot, free space)…";
        try
        {
            var script = await ServerScript.DownloadAsync("install-handoff.ps1");
            // FreezeGB uses the same whole-GB value shown in Populate, and AutoMB 6144 is the 6 GB
            // FREEZEINST size in MB.
            var args = $"-Action check -FreezeGB {s.ShrinkSizeMB / 1024} -DiskNumber {s.SelectedDiskNumber} -AutoMB 6144 " +
                       $"-SessionId {ServerScript.Q(RemoteLogger.SessionId)} -AppVersion {RemoteLogger.AppVersion}";
            var r = await ServerScript.RunAsync(script, args, l => RemoteLogger.Log("[check] " + l), null);

            // On any non-zero exit _checkOk stays false, so Next stays disabled until a later
            // check succeeds. The script's user messages are shown in preference to the generic
            // text with the code.
            if (r.ExitCode == 0)
            {
                _checkOk = true;
                TxtCheck.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
                TxtCheck.Text = "✓ This computer is ready.\n" +
                                string.Join("\n", r.Infos.Concat(r.Notices));
                UpdateNext();
            }
            else
            {
                TxtCheck.Foreground = (System.Windows.Media.Brush)FindResource("ErrorBrush");
                TxtCheck.Text = r.UserMessages.Count > 0
                    ? string.Join("\n\n", r.UserMessages)
                    : $"The check could not be completed (code {r.ExitCode}). The log was sent to ZalriZo support.";
            }
        }
        catch (Exception ex)
        {
            // Download or run failures end up here, leaving _checkOk false.
            RemoteLogger.LogError("alongside check failed", ex);
            TxtCheck.Foreground = (System.Windows.Media.Brush)FindResource("ErrorBrush");
            TxtCheck.Text = "Could not reach the ZalriZo server to check this computer. " +
                            "Check the internet connection and press Back, then Next to try again.";
        }
    }

    private void CbConfirm_Toggled(object sender, RoutedEventArgs e) => UpdateNext();

    /// <summary>
    /// Repeats the condition used by UpdateNext.
    /// </summary>
    public bool Validate() => _checkOk && CbConfirm.IsChecked == true;
}
