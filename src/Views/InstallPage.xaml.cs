/*
 * Runs the wizard's installation step. On load it disables Next and, on a worker thread, turns the
 * wizard state into a PowerShell script name and argument string. It then downloads that script
 * from the server and runs it, streaming its output into the log box and progress bar. _running
 * stops a second run while one is in progress, and _completed stops a rerun after a success. Exit
 * code 0 stores the script's notices and re-enables Next; any other code shows the script's
 * messages and the Retry button.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Views;

public partial class InstallPage : Page, IWizardPage
{
    /// <summary>
    /// Set by SetWizard. The run reads State through it without a null check, so a run with no
    /// wizard set throws and ends in the FAILED path with Retry shown.
    /// </summary>
    private MainWindow? _wizard;
    /// <summary>
    /// Set only after the script exits with code 0. Validate reports it, and OnLoaded will not
    /// start another run once it is true.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// True while RunGuardedAsync is in progress, so showing the page again or pressing Retry
    /// cannot start a second concurrent run.
    /// </summary>
    private bool _running;

    public InstallPage()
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
        return _completed;
    }

    /// <summary>
    /// Called from the worker thread, so the text box update goes through Dispatcher.Invoke. Each
    /// message also goes to the remote log with an [Install] prefix.
    /// </summary>
    private void Log(string msg)
    {
        RemoteLogger.Log("[Install] " + msg);
        Dispatcher.Invoke(() =>
        {
            TxtLog.Text += msg + "\n";
            LogScroller.ScrollToEnd();
        });
    }

    /// <summary>
    /// Passed to the script runner as its progress callback and invoked off the UI thread. An empty
    /// step moves the bar but keeps the current step name.
    /// </summary>
    private void SetProgress(int pct, string step)
    {
        Dispatcher.Invoke(() =>
        {
            PrgInstall.Value = pct;
            TxtStepPct.Text = $"{pct}%";
            if (!string.IsNullOrEmpty(step))
                TxtStepName.Text = step;
        });
    }

    /// <summary>
    /// Loaded fires each time the page is shown, so this guard skips both a run in progress and one
    /// that already succeeded.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_running || _completed) return;
        _wizard?.EnableNext(false);
        await RunGuardedAsync();
    }

    private async void BtnRetry_Click(object sender, RoutedEventArgs e)
    {
        if (_running) return;
        BtnRetry.Visibility = Visibility.Collapsed;
        // Clears the previous attempt's output so the log shows only the new run.
        TxtLog.Text = "";
        Log("=== RETRY ===");
        await RunGuardedAsync();
    }

    /// <summary>
    /// Any exception escaping the run is logged locally and remotely, and the remote log is flushed
    /// before Retry appears. The finally clears _running in every case so Retry can start again.
    /// </summary>
    private async Task RunGuardedAsync()
    {
        _running = true;
        try
        {
            await Task.Run(RunInstallation);
        }
        catch (Exception ex)
        {
            Log("FAILED: " + ex.Message);
            RemoteLogger.LogError("Install fatal error", ex);
            await RemoteLogger.FlushAsync();
            Dispatcher.Invoke(() => BtnRetry.Visibility = Visibility.Visible);
        }
        finally
        {
            _running = false;
        }
    }

    private async Task RunInstallation()
    {
        var state = _wizard!.State;
        var presetFile = "";

        // A rearm needs no ISO. Every other run stops here if the downloaded ISO file is missing,
        // and the user is sent back to the download step.
        if (!state.Rearm)
        {
            if (string.IsNullOrEmpty(state.IsoLocalPath) || !File.Exists(state.IsoLocalPath))
            {
                Log("The installer download is missing. Go Back to the download step and try again.");
                return;
            }
        }

        string scriptName;
        string args;
        switch (state.Mode)
        {
            case InstallMode.DualBoot:
                scriptName = "install-handoff.ps1";
                if (state.Rearm)
                {
                    args = "-Action prepare -Rearm";
                }
                else
                {
                    // The shrink size is passed in GB, e.g. ShrinkSizeMB 71680 / 1024 gives
                    // -FreezeGB 70. Paths are wrapped by ServerScript.Q.
                    args = $"-Action prepare -FreezeGB {state.ShrinkSizeMB / 1024} -DiskNumber {state.SelectedDiskNumber} " +
                           $"-IsoPath {ServerScript.Q(state.IsoLocalPath)}";
                    if (!string.IsNullOrEmpty(state.AutoBundleDir))
                        args += " -AutoDir " + ServerScript.Q(state.AutoBundleDir);
                }
                break;

            case InstallMode.BootableUsb:
                scriptName = "install-usb-v2.ps1";
                args = $"-DiskNumber {state.SelectedDiskNumber} -IsoPath {ServerScript.Q(state.IsoLocalPath)}";
                // Picks the first selected Wi-Fi profile that has a password, or else the first
                // selected profile. With none selected, no preset file is written.
                var wifi = state.SelectedWifiProfiles.Find(p => p.HasPassword)
                           ?? (state.SelectedWifiProfiles.Count > 0 ? state.SelectedWifiProfiles[0] : null);
                if (wifi != null)
                {
                    // The SSID and key are handed to the script as a temporary JSON file. The
                    // finally block after the run deletes it whether the script returns or throws.
                    presetFile = Path.Combine(Path.GetTempPath(), "ZalriZo-preset-extra.json");
                    await File.WriteAllTextAsync(presetFile,
                        JsonSerializer.Serialize(new { wifi = new { ssid = wifi.Ssid, psk = wifi.Psk } }));
                    args += " -PresetFile " + ServerScript.Q(presetFile);
                    Log("Wi-Fi '" + wifi.Ssid + "' will be pre-set on the stick");
                }
                break;

            default:
                Log("This install method has been retired. Go Back and choose another one.");
                return;
        }

        // Every script, whatever the mode, also gets the remote logging session id and the app
        // version.
        args += " -SessionId " + ServerScript.Q(RemoteLogger.SessionId) + " -AppVersion " + RemoteLogger.AppVersion;

        SetProgress(1, "Downloading the setup script...");
        string scriptPath;
        try
        {
            scriptPath = await ServerScript.DownloadAsync(scriptName);
        }
        catch (Exception ex)
        {
            Log("Could not download " + scriptName + " from the ZalriZo server: " + ex.Message);
            Log("Check the internet connection and press Retry. Nothing has been changed.");
            Dispatcher.Invoke(() => BtnRetry.Visibility = Visibility.Visible);
            return;
        }

        ServerScript.Result result;
        try
        {
            result = await ServerScript.RunAsync(scriptPath, args, Log, SetProgress);
        }
        finally
        {
            if (!string.IsNullOrEmpty(presetFile))
            {
                try { File.Delete(presetFile); } catch { }
            }
        }

        // On success the auto-install bundle's secrets are removed and its path cleared, so a
        // later run sends no -AutoDir. A successful rearm also marks the machine as prepared.
        if (result.ExitCode == 0 && !string.IsNullOrEmpty(state.AutoBundleDir))
        {
            new AutoInstall(state.AutoBundleDir).RemoveSecrets();
            state.AutoBundleDir = "";
            state.AutoPrepared = true;
        }
        if (result.ExitCode == 0 && state.Rearm)
            state.AutoPrepared = true;

        if (result.ExitCode == 0)
        {
            state.Notices.Clear();
            state.Notices.AddRange(result.Notices);
            SetProgress(100, state.Mode == InstallMode.DualBoot ? "Ready to restart" : "USB installer ready");
            try { File.Delete(scriptPath); } catch { }
            _completed = true;
            // Still on the worker thread, so the button and wizard updates are dispatched to the
            // UI thread.
            Dispatcher.Invoke(() =>
            {
                BtnRetry.Visibility = Visibility.Collapsed;
                _wizard?.EnableNext(true);
                _wizard?.SetNextText("Next →");
            });
            return;
        }

        Log("");
        foreach (var message in result.UserMessages)
            Log("» " + message);
        // With no user messages from the script, a generic line with the exit code is shown. Exit
        // code 2 asks the user to fix the listed problems before retrying.
        if (result.UserMessages.Count == 0)
            Log($"The setup script stopped (code {result.ExitCode}). The log was sent to ZalriZo support.");
        Log(result.ExitCode == 2 ? "Fix the above, then press Retry." : "Press Retry to try again.");
        SetProgress(0, "Stopped");
        Dispatcher.Invoke(() => BtnRetry.Visibility = Visibility.Visible);
    }
}
