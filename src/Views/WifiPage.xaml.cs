/*
 * Lists the machine's saved WiFi networks as checkable rows and records which ones the user
 * picked. When the page loads it asks WifiService for the profiles and builds one row per profile.
 * Each row's checkbox is added to a list kept in the same order as the profiles. The select-all
 * box and each row's checkbox refresh the count badge. When the wizard calls Validate, it copies
 * the checked profiles into the wizard state, so SetWizard must be called first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Views;

/// <summary>
/// Saved WiFi networks. Checkbox list (default = currently
/// connected), Select-all toggle, count badge.
///
/// On wizard exit, copies the checked profiles into InstallerState.SelectedWifiProfiles.
/// </summary>
public partial class WifiPage : Page, IWizardPage
{
    // MainWindow — wizard state container.
    private MainWindow _wizard = null!;

    /// <summary>
    /// These two lists run in parallel: BuildRow adds one checkbox per profile in list order, so
    /// the checkbox at index i belongs to the profile at index i.
    /// </summary>
    private List<WifiProfile> _profiles = new();
    private readonly List<CheckBox> _checkboxes = new();

    public WifiPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    public void SetWizard(MainWindow wizard) => _wizard = wizard;

    /// <summary>
    /// Walks both lists only up to the shorter length and keeps the profiles whose boxes are
    /// ticked. It always returns true, so this page never blocks moving on, and an empty selection
    /// is allowed.
    /// </summary>
    public bool Validate()
    {
        var selected = new List<WifiProfile>();
        for (int i = 0; i < _checkboxes.Count && i < _profiles.Count; i++)
        {
            if (_checkboxes[i].IsChecked == true)
                selected.Add(_profiles[i]);
        }
        _wizard.State.SelectedWifiProfiles = selected;
        return true;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // If enumeration throws, the message is shown and the page carries on with an empty list,
        // which takes the no-networks branch below.
        try { _profiles = WifiService.GetSavedProfiles(); }
        catch (Exception ex)
        {
            TxtError.Text = $"Could not enumerate WiFi profiles: {ex.Message}";
            _profiles = new();
        }

        // Both are cleared before rebuilding so the index pairing holds if Loaded fires again, as
        // WPF raises it each time the page rejoins the tree; ticks then reset to the connected
        // network.
        PanelNetworks.Children.Clear();
        _checkboxes.Clear();

        if (_profiles.Count == 0)
        {
            var noNet = new TextBlock
            {
                Text = "No saved WiFi networks found. You can connect to WiFi from the ZalriZo desktop after install.",
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(0, 8, 0, 8),
                TextWrapping = TextWrapping.Wrap,
            };
            PanelNetworks.Children.Add(noNet);
            // With no rows, select-all is disabled and UpdateCount blanks the badge because the
            // total is zero.
            ChkSelectAll.IsEnabled = false;
            UpdateCount();
            return;
        }

        ChkSelectAll.IsEnabled = true;
        foreach (var p in _profiles)
            PanelNetworks.Children.Add(BuildRow(p));
        UpdateCount();
    }

    private FrameworkElement BuildRow(WifiProfile p)
    {
        var border = new Border
        {
            Margin = new Thickness(0, 4, 0, 4),
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(3),
            Background = (Brush)FindResource("PrimaryBgBrush"),
            BorderBrush = (Brush)FindResource("CyanDimBrush"),
            BorderThickness = new Thickness(1),
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var cb = new CheckBox
        {
            IsChecked = p.IsCurrent, // default-select the network the user's connected to
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        // Only user clicks raise Click, so the badge refreshes here for single toggles.
        cb.Click += (_, _) => UpdateCount();
        Grid.SetColumn(cb, 0);
        _checkboxes.Add(cb);

        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
        };
        stack.Children.Add(new TextBlock
        {
            Text = p.Ssid,
            Foreground = (Brush)FindResource("TextPrimaryBrush"),
            FontSize = 13,
            FontWeight = p.IsCurrent ? FontWeights.Bold : FontWeights.Normal,
        });

        var meta = new List<string>();
        if (p.IsCurrent) meta.Add("connected");
        if (p.IsHidden) meta.Add("hidden");
        // Known key-management values get friendly labels and others are shown as they are, e.g. a
        // connected wpa-psk profile without a password reads "connected · WPA/WPA2 · no password
        // (run installer as admin)".
        meta.Add(p.KeyMgmt switch
        {
            "wpa-psk" => "WPA/WPA2",
            "sae"     => "WPA3",
            "none"    => "open",
            _         => p.KeyMgmt,
        });
        if (p.KeyMgmt != "none" && !p.HasPassword)
            meta.Add("no password (run installer as admin)");

        stack.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", meta),
            Foreground = (Brush)FindResource("TextSecondaryBrush"),
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0),
        });
        Grid.SetColumn(stack, 1);

        var lockIcon = new TextBlock
        {
            Text = p.KeyMgmt == "none" ? "" : "🔒",
            Foreground = (Brush)FindResource("CyanDimBrush"),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(lockIcon, 2);

        grid.Children.Add(cb);
        grid.Children.Add(stack);
        grid.Children.Add(lockIcon);

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Setting IsChecked from code does not raise the rows' Click handlers, so the count is
    /// refreshed once here instead.
    /// </summary>
    private void ChkSelectAll_Click(object sender, RoutedEventArgs e)
    {
        bool allOn = ChkSelectAll.IsChecked == true;
        foreach (var cb in _checkboxes) cb.IsChecked = allOn;
        UpdateCount();
    }

    private void UpdateCount()
    {
        int n = _checkboxes.Count(cb => cb.IsChecked == true);
        int total = _checkboxes.Count;
        // For example, 2 ticked out of 5 shows "2 of 5 selected".
        TxtCount.Text = total == 0 ? "" : $"{n} of {total} selected";
    }
}
