/*
 * Lets the user pick the target disk in one of two modes: in USB mode, a removable or USB drive
 * that will be erased; otherwise, the Windows disk plus a slider for how many GB ZalriZo gets. On
 * Loaded the mode is read from the wizard state, so SetWizard has to come first. RefreshDiskList
 * then fills _disks and the list box in the same order, so SelectedIndex indexes _disks directly.
 * Changing the selection sets the slider range and redraws the partition preview grid. Validate
 * writes the chosen disk, size and software profile into the wizard state.
 */
using System.Windows;
using System.Windows.Controls;
using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Views;

public partial class DiskPage : Page, IWizardPage
{
    private MainWindow? _wizard;
    private List<DiskInfo>? _disks;
    /// <summary>
    /// Set on each Loaded from IsBootableUsbMode; it decides the disk filter, the preview and what
    /// Validate stores.
    /// </summary>
    private bool _isUsbMode;

    public DiskPage()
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
        if (LstDisks.SelectedIndex < 0 || _disks == null)
        {
            TxtDiskWarning.Text = "Please select a disk.";
            return false;
        }

        var disk = _disks[LstDisks.SelectedIndex];
        var state = _wizard!.State;
        // Falls back to basic when neither bare nor full is ticked. This also runs in USB mode,
        // where the profile buttons are hidden.
        state.SoftwareProfile = RbProfileBare.IsChecked == true ? "bare" :
                                RbProfileFull.IsChecked == true ? "full" : "basic";

        if (_isUsbMode)
        {
            if (disk.SizeGB < 4)
            {
                TxtDiskWarning.Text = "USB drive must be at least 4 GB.";
                return false;
            }
            var result = MessageBox.Show(
                $"WARNING: ALL DATA on Disk {disk.DiskNumber} ({disk.Model}, {disk.SizeGB} GB) will be ERASED.\n\n" +
                $"This cannot be undone. Are you sure?",
                "Confirm USB Write", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Answering No keeps the user on this page with the disk fields unchanged, though
            // SoftwareProfile has already been written above.
            if (result != MessageBoxResult.Yes) return false;

            state.UsbDiskNumber = disk.DiskNumber;
            state.UsbDiskPath = disk.DeviceId;
            state.UsbDiskSizeGB = disk.SizeGB;
            // The shared Selected* fields are filled too. ShrinkSizeMB is 0 and FreeSpaceGB is the
            // whole drive, since nothing is shrunk in USB mode.
            state.SelectedDiskNumber = disk.DiskNumber;
            state.SelectedDiskPath = disk.DeviceId;
            state.DiskTotalGB = disk.SizeGB;
            state.FreeSpaceGB = disk.SizeGB;
            state.ShrinkSizeMB = 0;
        }
        else
        {
            state.SelectedDiskNumber = disk.DiskNumber;
            state.SelectedDiskPath = disk.DeviceId;
            // Converts the slider's GB to MB: 128 becomes 131072, which the confirmation page
            // divides back to 128.
            state.ShrinkSizeMB = (long)SldSize.Value * 1024L;
            state.DiskTotalGB = disk.SizeGB;
            // In alongside mode FreeSpaceGB holds the chosen ZalriZo size, not the disk's real
            // free space.
            state.FreeSpaceGB = (long)SldSize.Value;
        }

        return true;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var state = _wizard?.State;
        // With no wizard set this is false, so the page falls back to alongside mode.
        _isUsbMode = state?.IsBootableUsbMode == true;

        // Adjust UI
        if (_isUsbMode)
        {
            SldSize.Visibility = Visibility.Collapsed;
            TxtSizeLabel.Visibility = Visibility.Collapsed;
            TxtProfileHdr.Visibility = Visibility.Collapsed;
            RbProfileBare.Visibility = Visibility.Collapsed;
            RbProfileBasic.Visibility = Visibility.Collapsed;
            RbProfileFull.Visibility = Visibility.Collapsed;
        }
        else
        {
            SldSize.Visibility = Visibility.Visible;
            TxtSizeLabel.Visibility = Visibility.Visible;
            TxtProfileHdr.Visibility = Visibility.Visible;
            RbProfileBare.Visibility = Visibility.Visible;
            RbProfileBasic.Visibility = Visibility.Visible;
            RbProfileFull.Visibility = Visibility.Visible;
        }

        RefreshDiskList();
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshDiskList();
    }

    private void RefreshDiskList()
    {
        var allDisks = DiskService.GetPhysicalDisks();

        if (_isUsbMode)
        {
            // When no drive reports as removable or USB, every disk except number 0 is offered
            // instead.
            _disks = allDisks.Where(d => d.IsRemovable || d.BusType == "USB").ToList();
            if (_disks.Count == 0)
                _disks = allDisks.Where(d => d.DiskNumber > 0).ToList();
            TxtDiskWarning.Text = "The selected USB drive will be completely erased. Minimum 4 GB.";
            TxtDiskWarning.Foreground = (System.Windows.Media.Brush)FindResource("WarningBrush");
        }
        else
        {
            var winDisk = DiskService.GetWindowsDiskNumber();
            // Only the disk holding Windows is listed. If it is not among the physical disks, all
            // non-removable disks are offered.
            _disks = allDisks.Where(d => d.DiskNumber == winDisk).ToList();
            if (_disks.Count == 0)
                _disks = allDisks.Where(d => !d.IsRemovable).ToList();
            TxtDiskWarning.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
            TxtDiskWarning.Text =
                "ZalriZo is installed next to Windows on the disk Windows is on. " +
                "Windows and your files stay. Choose how much space ZalriZo gets (at least 64 GB).";
        }

        // Clearing the items drops the selection to -1, which the selection handler ignores.
        // Selecting index 0 below then raises the handler again with the first disk.
        LstDisks.Items.Clear();
        foreach (var disk in _disks)
        {
            var info = _isUsbMode ? $"{disk.BusType}{(disk.IsRemovable ? " (removable)" : "")}" : disk.PartitionStyle;
            LstDisks.Items.Add($"Disk {disk.DiskNumber}: {disk.Model} ({disk.SizeGB} GB) — {info}");
        }

        if (_disks.Count > 0)
            LstDisks.SelectedIndex = 0;
        else
            TxtDiskWarning.Text = _isUsbMode ? "No USB drives detected. Insert a USB drive and click Refresh." : "No suitable disks found.";
    }

    private void LstDisks_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LstDisks.SelectedIndex < 0 || _disks == null) return;
        var disk = _disks[LstDisks.SelectedIndex];

        if (_isUsbMode)
        {
            UpdateUsbPreview(disk);
        }
        else
        {
            // The upper bound leaves 22 GB of the shrinkable space and 40 GB of the disk unused,
            // but never goes below the 64 GB minimum. Example: ShrinkableGB 300 and SizeGB 500
            // give min(278, 460) = 278; ShrinkableGB 80 and SizeGB 100 give 58, which is raised to
            // 64.
            var maxShrink = Math.Max(64, Math.Min(disk.ShrinkableGB - 22, disk.SizeGB - 40));
            SldSize.Minimum = 64;
            SldSize.Maximum = maxShrink;
            // Starts at half the maximum, held between 64 and 128 and never above the maximum:
            // with a maximum of 278 it starts at 128, and with 64 it starts at 64.
            SldSize.Value = Math.Min(Math.Max(64, Math.Min(128, maxShrink / 2)), SldSize.Maximum);
            UpdatePreview();
        }
    }

    private void SldSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The handler can fire while the XAML is still loading, before the label field is
        // assigned.
        if (TxtSizeLabel == null) return;
        TxtSizeLabel.Text = $"{(int)SldSize.Value} GB";
        UpdatePreview();
    }

    private void UpdateUsbPreview(DiskInfo disk)
    {
        PartitionPreview.ColumnDefinitions.Clear();
        PartitionPreview.Children.Clear();
        // A single star column, so the one bar fills the whole preview.
        PartitionPreview.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var bar = new Border
        {
            Background = (System.Windows.Media.Brush)FindResource("CyanAccentBrush"),
            Child = new TextBlock { Text = $"ZalriZo installer ({disk.SizeGB} GB drive, erased)", Foreground = System.Windows.Media.Brushes.Black,
                FontSize = 10, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        Grid.SetColumn(bar, 0);
        PartitionPreview.Children.Add(bar);
        TxtPartitionDetail.Text = "One FAT32 partition (label ZALRIZO) with the ZalriZo installer files. Everything else on the drive is erased.";
    }

    private void UpdatePreview()
    {
        if (_disks == null || LstDisks.SelectedIndex < 0) return;
        var disk = _disks[LstDisks.SelectedIndex];
        var freeze = (int)SldSize.Value;
        // Held at 0 for a disk smaller than the slider's 64 GB floor, as a column can't be negative.
        var remaining = (int)Math.Max(0, disk.SizeGB - freeze);

        PartitionPreview.ColumnDefinitions.Clear();
        PartitionPreview.Children.Clear();

        // Star widths only need the right ratio: a 500 GB disk with 128 GB for ZalriZo gives
        // 372/500 and 128/500, roughly 74% and 26% of the bar.
        var winWidth = (double)remaining / disk.SizeGB;
        var freezeWidth = (double)freeze / disk.SizeGB;
        PartitionPreview.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(winWidth, GridUnitType.Star) });
        PartitionPreview.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(freezeWidth, GridUnitType.Star) });

        var winBar = new Border { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x78, 0xD4)),
            Child = new TextBlock { Text = $"Windows ({remaining}GB)", Foreground = System.Windows.Media.Brushes.White,
                FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        Grid.SetColumn(winBar, 0);

        var freezeBar = new Border { Background = (System.Windows.Media.Brush)FindResource("CyanAccentBrush"),
            Child = new TextBlock { Text = $"ZalriZo ({freeze}GB)", Foreground = System.Windows.Media.Brushes.Black,
                FontSize = 10, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        Grid.SetColumn(freezeBar, 1);

        PartitionPreview.Children.Add(winBar);
        PartitionPreview.Children.Add(freezeBar);
        // The extra 6 GB is the FREEZEINST partition, matching the figure on the confirmation page
        // and the 6144 MB passed to the server check.
        TxtPartitionDetail.Text =
            $"Drive C: becomes about {freeze + 6} GB smaller: {freeze} GB of free space for ZalriZo " +
            "plus a 6 GB partition (FREEZEINST) that holds the ZalriZo installer and the system it installs. " +
            "The installer creates ZalriZo's own partitions in the free space after the restart.";
    }
}
