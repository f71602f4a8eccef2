/*
 * Lets the user choose between a USB installer and an install alongside Windows, and stores the
 * choice in the wizard state when Validate runs. For dual boot, the first Validate returns false
 * and starts a status probe that runs a server-provided script and reads its STATE line. When the
 * probe ends it re-enables Next and, unless ZalriZo is already installed, sets _probed and calls
 * Advance itself. _probing stops a second probe from starting while one is running.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Views;

public partial class InstallModePage : Page, IWizardPage
{
    private MainWindow? _wizard;
    /// <summary>
    /// Defaults to USB; SetWizard replaces it with the saved mode only when that mode is one of the
    /// two offered.
    /// </summary>
    private InstallMode _selected = InstallMode.BootableUsb;
    private bool _probed;
    private bool _probing;

    public InstallModePage()
    {
        InitializeComponent();
    }

    public void SetWizard(MainWindow wizard)
    {
        _wizard = wizard;
        // Keep the selection when the wizard comes back here.
        if (wizard.State.Mode == InstallMode.DualBoot || wizard.State.Mode == InstallMode.BootableUsb)
            _selected = wizard.State.Mode;
        Loaded += (_, _) => UpdateSelection();
    }

    public bool Validate()
    {
        _wizard!.State.Mode = _selected;
        // Any mode other than dual boot advances at once with Rearm cleared, since only the
        // dual-boot probe sets it.
        if (_selected != InstallMode.DualBoot)
        {
            _wizard.State.Rearm = false;
            return true;
        }
        if (_probed)
            return true;
        // The probe is started without being awaited; returning false keeps the wizard here until
        // the probe calls Advance.
        if (!_probing)
            ProbeAsync();
        return false;
    }

    /// <summary>
    /// Asks the server's handoff script what is already on this machine. When ZalriZo is
    /// installed the wizard says so and stays on this screen; a machine that is prepared and
    /// only needs the restart is offered a resume.
    /// </summary>
    private async Task ProbeAsync()
    {
        _probing = true;
        var wizard = _wizard!;
        wizard.EnableNext(false);
        // Starts as none, so a failed download, a script error or a missing STATE line all count
        // as nothing found.
        string state = "none";
        try
        {
            string script = await ServerScript.DownloadAsync("install-handoff.ps1");
            string args =
                $"-Action status -SessionId {ServerScript.Q(RemoteLogger.SessionId)} " +
                $"-AppVersion {RemoteLogger.AppVersion}";
            var result = await ServerScript.RunAsync(script, args,
                l =>
                {
                    RemoteLogger.Log("[status] " + l);
                    // l[7..] drops the seven-character prefix, e.g. "STATE: ready" gives "ready";
                    // a later STATE line overwrites an earlier one.
                    if (l.StartsWith("STATE: ", StringComparison.Ordinal))
                        state = l[7..].Trim();
                }, null);
            // A nonzero exit code discards any state the script printed.
            if (result.ExitCode != 0)
                state = "none";
        }
        catch (Exception ex)
        {
            RemoteLogger.LogError("status probe failed", ex);
        }
        _probing = false;
        wizard.EnableNext(true);
        // Reset before the result is read, so Rearm is true only when the user answers Yes to the
        // resume question.
        wizard.State.Rearm = false;

        if (state == "installed")
        {
            MessageBox.Show(
                "ZalriZo is already installed on this computer, next to Windows.\n\n" +
                "Restart the computer and choose ZalriZo in the menu that appears at start-up. " +
                "If ZalriZo does not start, press R at its start screen to open ZalriZo recovery, " +
                "which can repair or remove it.\n\n" +
                "Nothing was changed.",
                "ZalriZo is already installed", MessageBoxButton.OK, MessageBoxImage.Information);
            // Returns without setting _probed, so the next Validate probes again and the page does
            // not advance.
            return;
        }
        if (state == "ready")
        {
            var answer = MessageBox.Show(
                "ZalriZo is already prepared on this computer and only needs the restart " +
                "(for example after the Secure Boot key step).\n\n" +
                "Yes: set up the restart now. Nothing is downloaded again and your account " +
                "is not asked again.\nNo: start over and prepare everything again.",
                "Continue the ZalriZo install?", MessageBoxButton.YesNo, MessageBoxImage.Question);
            wizard.State.Rearm = answer == MessageBoxResult.Yes;
        }
        // Set before Advance, so a following Validate returns true instead of starting another
        // probe.
        _probed = true;
        wizard.Advance();
    }

    private void DualBoot_Click(object sender, MouseButtonEventArgs e)
    {
        _selected = InstallMode.DualBoot;
        UpdateSelection();
    }

    private void Usb_Click(object sender, MouseButtonEventArgs e)
    {
        _selected = InstallMode.BootableUsb;
        UpdateSelection();
    }

    private void BootableUsb_Click(object sender, MouseButtonEventArgs e)
    {
        _selected = InstallMode.BootableUsb;
        UpdateSelection();
    }

    private void RecoveryOnly_Click(object sender, MouseButtonEventArgs e)
    {
        _selected = InstallMode.DualBoot;
        UpdateSelection();
    }

    /// <summary>
    /// The selection is shown only by border brushes, looked up from resources each time.
    /// </summary>
    private void UpdateSelection()
    {
        var cyan = (System.Windows.Media.SolidColorBrush)FindResource("CyanAccentBrush");
        var dim = (System.Windows.Media.SolidColorBrush)FindResource("CyanDimBrush");
        OptBootableUsb.BorderBrush = _selected == InstallMode.BootableUsb ? cyan : dim;
        OptDualBoot.BorderBrush = _selected == InstallMode.DualBoot ? cyan : dim;
        OptUsb.BorderBrush = _selected == InstallMode.UsbDrive ? cyan : dim;
    }

}
