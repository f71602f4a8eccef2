/*
 * Runs the wizard's download step when the page loads. It asks the server for the latest installer
 * image and uses a cached copy only if its size and SHA-256 match; otherwise it downloads the
 * image and hashes it. The image details go into the wizard's shared state. In dual-boot mode it
 * then registers the computer and downloads the extra payload through AutoInstall, reusing a
 * bundle left from an earlier pass. Every failure writes a message to the error text and returns
 * early, leaving Next disabled and Validate false.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Views;

public partial class DownloadPage : Page, IWizardPage
{
    private MainWindow? _wizard;
    /// <summary>
    /// Cleared at the start of each load and set only at the end of a fully successful run;
    /// Validate returns it, so a failed or unfinished run keeps the wizard on this page.
    /// </summary>
    private bool _completed;

    public DownloadPage()
    {
        InitializeComponent();
        // The work starts on Loaded, and RunEnrollmentAndDownload dereferences _wizard, so
        // SetWizard must be called before the page loads.
        Loaded += OnLoaded;
    }

    public void SetWizard(MainWindow wizard) => _wizard = wizard;

    public bool Validate() => _completed;

    /// <summary>
    /// An async void event handler has no caller to receive exceptions, so every failure has to be
    /// caught here, where it is logged and shown while Next stays disabled.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _completed = false;
            _wizard?.EnableNext(false);
            await RunEnrollmentAndDownload();
        }
        catch (Exception ex)
        {
            RemoteLogger.LogError("Download/enrollment failed", ex);
            TxtError.Text = $"Error: {ex.Message}";
            _wizard?.EnableNext(false);
        }
    }

    /// <summary>
    /// Checks whether a previously downloaded file is still valid.
    /// Returns true if the file exists, is the right size, and SHA-256 matches.
    /// </summary>
    private async Task<bool> TryUseCachedAsync(string path, string expectedSha256, long expectedSize, string label)
    {
        try
        {
            // An empty expected hash makes verification impossible, so the cache is not used; a
            // missing file just leads to a fresh download.
            if (string.IsNullOrEmpty(expectedSha256) || !File.Exists(path)) return false;
            // A size of zero or less means the server gave none, so the quick length check is
            // skipped and only the hash decides.
            if (expectedSize > 0)
            {
                var actualSize = new FileInfo(path).Length;
                if (actualSize != expectedSize)
                {
                    TxtDownloadStatus.Text = $"Cached {label} size mismatch — will re-download";
                    return false;
                }
            }

            TxtDownloadStatus.Text = $"Verifying cached {label} (SHA-256)...";
            PrgDownload.IsIndeterminate = true;
            // Hashing runs on the thread pool so the UI keeps repainting; the await resumes on the
            // UI thread, which the control updates after it need.
            string actualHash = await Task.Run(() => FleetApiService.ComputeSha256(path));
            PrgDownload.IsIndeterminate = false;
            // Hex digests can differ only in letter case, so the comparison ignores case.
            if (string.Equals(actualHash, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                TxtDownloadStatus.Text = $"Cached {label} matches — skipping download";
                PrgDownload.Value = 100;
                TxtDownloadPct.Text = "100%";
                return true;
            }
            TxtDownloadStatus.Text = $"Cached {label} hash mismatch — will re-download";
            return false;
        }
        catch (Exception ex)
        {
            // Any I/O or hashing error counts as a cache miss, so the caller downloads again.
            RemoteLogger.LogError($"TryUseCachedAsync({label}) failed", ex);
            return false;
        }
        finally
        {
            // Also clears the spinning bar on the early-return and exception paths.
            PrgDownload.IsIndeterminate = false;
        }
    }

    private async Task RunEnrollmentAndDownload()
    {
        var state = _wizard!.State;

        // Only the USB and dual-boot modes are handled; any other mode stops here with Next still
        // disabled.
        if (state.Mode != InstallMode.BootableUsb && state.Mode != InstallMode.DualBoot)
        {
            TxtError.Text =
                "This install method has been retired. Go back and choose 'Make a USB installer' " +
                "or 'Install alongside Windows'.";
            return;
        }

        TxtEnrollStatus.Text = state.Mode == InstallMode.DualBoot
            ? "Your account is used to register this computer once the downloads start."
            : "Nothing to do here: the ZalriZo installer asks for your account when it starts.";

        // ---- Download the installer ----
        var fleetApi = new FleetApiService();
        TxtDownloadStatus.Text = "Asking the ZalriZo server for the current installer...";
        var isoInfo = await fleetApi.GetLatestIsoAsync();
        if (isoInfo == null || string.IsNullOrEmpty(isoInfo.DownloadUrl))
        {
            TxtError.Text = "Could not get the installer information from the ZalriZo server. " +
                            "Check the internet connection, then go Back and Next to try again.";
            return;
        }
        if (string.IsNullOrEmpty(isoInfo.Sha256))
        {
            // An unverifiable image is never trusted: the server must publish the checksum first.
            TxtError.Text = "The ZalriZo server did not give a checksum for the installer, so it " +
                            "cannot be verified. Try again later.";
            RemoteLogger.Log("[download] installer/latest has no sha256 - refusing");
            return;
        }
        // Copied into the wizard's shared state so the path, hash and size outlive this page.
        state.ImageVersion = isoInfo.Version;
        state.IsoSha256 = isoInfo.Sha256;
        state.IsoDownloadUrl = isoInfo.DownloadUrl;
        state.IsoSizeBytes = isoInfo.SizeBytes;
        RemoteLogger.Log($"[download] installer v{isoInfo.Version} {isoInfo.SizeBytes} bytes " +
                         $"sha256={isoInfo.Sha256}");

        string tempDir = Path.Combine(Path.GetTempPath(), "ZalriZo-Install");
        Directory.CreateDirectory(tempDir);
        // The name carries the version, e.g. version 2.1 gives zalrizo-install-2.1.iso, so a
        // cached file is only checked against metadata for the same version.
        string isoPath = Path.Combine(tempDir, "zalrizo-install-" + isoInfo.Version + ".iso");
        state.IsoLocalPath = isoPath;
        // 1048576 bytes per MB: a 3221225472-byte image shows a total of 3072 MB.
        double isoTotalMb = isoInfo.SizeBytes / 1048576.0;

        if (!await TryUseCachedAsync(isoPath, isoInfo.Sha256, isoInfo.SizeBytes, "installer"))
        {
            TxtDownloadStatus.Text = $"Downloading the ZalriZo installer v{isoInfo.Version}...";
            await fleetApi.DownloadFileAsync(
                isoInfo.DownloadUrl,
                isoPath,
                (bytesReceived, totalBytes) =>
                {
                    // Dispatcher.Invoke moves the control updates onto the UI thread, whichever
                    // thread raises the progress callback.
                    Dispatcher.Invoke(() =>
                    {
                        // Multiplying before dividing keeps the integer result exact: 536870912 of
                        // 2147483648 bytes gives 25; an unknown total leaves the bar at 0 instead
                        // of dividing by zero.
                        int pct = totalBytes > 0 ? (int)(bytesReceived * 100 / totalBytes) : 0;
                        PrgDownload.Value = pct;
                        TxtDownloadPct.Text = $"{pct}%";
                        TxtDownloadSize.Text = $"{bytesReceived / 1048576.0:F0} / {isoTotalMb:F0} MB";
                    });
                });

            TxtDownloadStatus.Text = "Checking the download (SHA-256)...";
            PrgDownload.IsIndeterminate = true;
            string actualIsoHash = await Task.Run(() => FleetApiService.ComputeSha256(isoPath));
            PrgDownload.IsIndeterminate = false;
            if (!string.Equals(actualIsoHash, state.IsoSha256, StringComparison.OrdinalIgnoreCase))
            {
                RemoteLogger.Log("[download] SHA-256 mismatch: got " + actualIsoHash);
                // The corrupt file is removed so the next attempt cannot treat it as a cache hit;
                // a failed delete is ignored and the error is shown regardless.
                try { File.Delete(isoPath); } catch { }
                TxtError.Text = "The download was damaged (checksum does not match). " +
                                "Go Back and Next to download it again.";
                return;
            }
        }

        if (state.Mode == InstallMode.DualBoot)
        {
            // The run completes only if the dual-boot payload step also succeeds; on failure that
            // method has already written its own error text.
            if (!await PrepareAutoInstallAsync(state))
                return;
            TxtDownloadStatus.Text = $"Everything ZalriZo needs is downloaded and verified " +
                                     $"(installer v{isoInfo.Version})";
        }
        else
        {
            TxtDownloadStatus.Text = $"Installer v{isoInfo.Version} downloaded and verified";
        }
        PrgDownload.Value = 100;
        TxtDownloadPct.Text = "100%";

        // Reached only after every check has passed; the Next caption then depends on the mode.
        _completed = true;
        _wizard?.EnableNext(true);
        _wizard?.SetNextText(state.Mode == InstallMode.DualBoot ? "Set up →" : "Write USB →");
    }

    /// <summary>
    /// Registers this computer with the account and downloads the ZalriZo software for the
    /// install alongside Windows. Returns false when something failed; the message is in the
    /// screen's error text already.
    /// </summary>
    private async Task<bool> PrepareAutoInstallAsync(InstallerState state)
    {
        // A fixed folder, so a later pass in the same session can find the bundle again.
        string bundleDir = Path.Combine(Path.GetTempPath(), "ZalriZo-Install", "auto");
        var auto = new AutoInstall(bundleDir);
        try
        {
            // Reuse a bundle prepared earlier in this session (going Back and Next again).
            bool reusable = state.AutoBundleDir == bundleDir
                            && File.Exists(Path.Combine(bundleDir, "install.json"))
                            && File.Exists(Path.Combine(bundleDir, "creds", "node.json"));
            // Reuse needs state pointing at this folder plus both install.json and
            // creds/node.json; otherwise state is cleared first so a failure midway never leaves
            // it pointing at a half-written bundle.
            if (!reusable)
            {
                state.AutoBundleDir = "";
                // Register this computer with the account.
                if (string.IsNullOrEmpty(state.Password))
                {
                    TxtError.Text = "Go Back to the Account step and sign in again.";
                    return false;
                }
                TxtEnrollStatus.Text = "Registering this computer with your ZalriZo account...";
                PrgDownload.IsIndeterminate = true;
                // The size is ShrinkSizeMB divided by 1024 and truncated, e.g. 51200 gives 50 and
                // 51199 gives 49.
                await auto.EnrollAndWriteAsync(
                    state.Email, state.Password,
                    (int)(state.ShrinkSizeMB / 1024),
                    state.SoftwareProfile,
                    RemoteLogger.AppVersion);
                PrgDownload.IsIndeterminate = false;
                state.NodeId = auto.NodeId;
                state.Username = auto.Username;
                // The password and PIN are blanked once registration succeeds; a later pass reuses
                // the bundle and does not need them.
                state.Password = "";
                state.Pin = "";
                // The registered bundle is kept for a retry, which then downloads the payload again.
                state.AutoBundleDir = bundleDir;
            }
            else
            {
                // A reused bundle goes through AdoptAsync instead of enrolling again; both paths
                // then read auto.Username.
                await auto.AdoptAsync();
            }
            TxtEnrollStatus.Text = $"This computer is registered to {auto.Username}.";

            // The payload is downloaded on every pass, including with a reused bundle, and
            // CancellationToken.None means it runs to the end or fails.
            await auto.DownloadPayloadAsync((text, done, total) => Dispatcher.Invoke(() =>
            {
                int pct = total > 0 ? (int)(done * 100 / total) : 0;
                TxtDownloadStatus.Text = text + "...";
                PrgDownload.Value = pct;
                TxtDownloadPct.Text = $"{pct}%";
                TxtDownloadSize.Text = $"{done / 1048576.0:F0} / {total / 1048576.0:F0} MB";
            }), CancellationToken.None);
            RemoteLogger.Log($"[auto] bundle ready: {auto.BundleBytes() / 1048576} MB, " +
                             $"image {auto.ImageVersion}");
            return true;
        }
        catch (AutoInstall.Failure ex)
        {
            // The bar is cleared here because enrolment may have thrown while it was spinning;
            // AutoInstall.Failure messages are shown as they are, other exceptions get a prefix
            // and a full error log.
            PrgDownload.IsIndeterminate = false;
            TxtError.Text = $"{ex.Message} Go Back and Next to try again.";
            RemoteLogger.Log("[auto] failed: " + ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            PrgDownload.IsIndeterminate = false;
            TxtError.Text = $"Preparing the install failed: {ex.Message} Go Back and Next to try again.";
            RemoteLogger.LogError("[auto] prepare failed", ex);
            return false;
        }
    }

}
