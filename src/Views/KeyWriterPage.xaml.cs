/*
 * Formats a chosen USB drive into a security key protected by a numeric PIN. The drive list is an
 * observable collection bound to DriveList. It is rebuilt from KeyWriterService every three
 * seconds while the page is loaded, but not while a write runs. Write checks the selection, PIN
 * and UserId, asks for confirmation, then awaits KeyWriterService.CreateSecurityKeyAsync with
 * ApiKey, UserId and NodeIds from the public properties. Its status text and progress are relayed
 * to the page.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Views;

public partial class KeyWriterPage : Page
{
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Blocks a second write and pauses the timed drive refresh while a write is running.
    /// </summary>
    private bool _writing;
    private readonly ObservableCollection<KeyWriterService.UsbDriveInfo> _drives = new();

    public string? ApiKey { get; set; }
    public string UserId { get; set; } = "";
    public string[] NodeIds { get; set; } = Array.Empty<string>();

    public KeyWriterPage()
    {
        InitializeComponent();
        DriveList.ItemsSource = _drives;
        RefreshDrives();

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _refreshTimer.Tick += (s, e) =>
        {
            if (!_writing) RefreshDrives();
        };
        _refreshTimer.Start();
        // The poll runs only while the page is shown.
        Unloaded += (_, _) => _refreshTimer.Stop();
        Loaded += (_, _) => _refreshTimer.Start();
    }

    /// <summary>
    /// Clearing and refilling the collection drops the list selection. The selected disk number is
    /// saved first and reselected if that disk is still present; otherwise nothing stays selected.
    /// </summary>
    private void RefreshDrives()
    {
        var selectedDisk = (DriveList.SelectedItem as KeyWriterService.UsbDriveInfo)?.DiskNumber ?? -1;
        var drives = KeyWriterService.GetUsbDrives();

        _drives.Clear();
        foreach (var drive in drives)
            _drives.Add(drive);

        TxtNoDrives.Visibility = _drives.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (selectedDisk >= 0)
        {
            for (int i = 0; i < _drives.Count; i++)
            {
                if (_drives[i].DiskNumber == selectedDisk)
                {
                    DriveList.SelectedIndex = i;
                    return;
                }
            }
        }
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshDrives();
    }

    private void DriveList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private async void BtnWrite_Click(object sender, RoutedEventArgs e)
    {
        if (_writing) return;

        if (DriveList.SelectedItem is not KeyWriterService.UsbDriveInfo drive)
        {
            SetStatus("Select a USB drive first", isError: true);
            return;
        }

        var pin = TxtPin.Password.Trim();
        var pinConfirm = TxtPinConfirm.Password.Trim();

        // After trimming, the PIN must be 4 to 8 characters, all digits, and equal to the
        // confirmation, e.g. "12a4" passes the length check but fails the digit check.
        if (string.IsNullOrEmpty(pin) || pin.Length < 4 || pin.Length > 8)
        {
            SetStatus("PIN must be 4-8 digits", isError: true);
            return;
        }
        foreach (var c in pin)
        {
            if (!char.IsDigit(c))
            {
                SetStatus("PIN must be numeric", isError: true);
                return;
            }
        }
        if (pin != pinConfirm)
        {
            SetStatus("PINs do not match", isError: true);
            return;
        }
        if (string.IsNullOrEmpty(UserId))
        {
            SetStatus("No user ID configured. Complete enrollment first.", isError: true);
            return;
        }

        // Formatting erases the drive, so the write only proceeds on an explicit Yes.
        var answer = MessageBox.Show(
            $"All data on {drive.Model} (Disk {drive.DiskNumber}) will be erased.\n\nContinue?",
            "Confirm Format", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes) return;

        // The button is disabled for the duration, and the finally block re-enables it after
        // success or failure.
        _writing = true;
        BtnWrite.IsEnabled = false;
        BtnWrite.Content = "Writing...";

        try
        {
            // With no node ids, a single "unbound" entry is sent. Both callbacks wrap their UI
            // updates in Dispatcher.Invoke so the service can call them from any thread.
            await KeyWriterService.CreateSecurityKeyAsync(drive.DiskNumber, UserId, pin,
                NodeIds.Length != 0 ? NodeIds : new[] { "unbound" }, ApiKey,
                msg => Dispatcher.Invoke(() => SetStatus(msg)),
                pct => Dispatcher.Invoke(() => WriteProgress.Value = pct));

            SetStatus("Security key created successfully!", isSuccess: true);
            BtnWrite.Content = "✓ Done!";
        }
        catch (Exception ex)
        {
            SetStatus("Error: " + ex.Message, isError: true);
            BtnWrite.Content = "❄ Create Security Key";
        }
        finally
        {
            _writing = false;
            BtnWrite.IsEnabled = true;
        }
    }

    /// <summary>
    /// Error wins over success when both flags are set. With neither flag set, the neutral colour
    /// is used.
    /// </summary>
    private void SetStatus(string msg, bool isError = false, bool isSuccess = false)
    {
        TxtStatus.Text = msg;
        if (isError)
        {
            TxtStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF4455"));
            return;
        }
        if (isSuccess)
        {
            TxtStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00FF88"));
            return;
        }
        TxtStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#607088"));
    }
}
