using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalriZo.Installer.Views;

namespace ZalriZo.Installer;

public partial class MainWindow : Window
{
    public InstallerState State { get; } = new();

    /// <summary>
    /// Order here defines the step indices used by ShouldSkipStep and NavigateToStep; _stepNames
    /// must stay the same length and order.
    /// </summary>
    private readonly Type[] _pages =
    [
        typeof(WelcomePage),
        typeof(InstallModePage),
        typeof(AccountPage),
        typeof(WifiPage),
        typeof(DiskPage),
        typeof(ConfirmPage),
        typeof(DownloadPage),
        typeof(InstallPage),
        typeof(CompletePage),
    ];

    private readonly string[] _stepNames =
    ["Welcome", "Mode", "Account", "WiFi", "Disk", "Confirm", "Download", "Install", "Complete"];

    private int _currentStep;

    public MainWindow()
    {
        InitializeComponent();
        BuildStepIndicators();
        NavigateToStep(0);
    }

    private void BuildStepIndicators()
    {
        StepIndicators.Children.Clear();
        for (int i = 0; i < _stepNames.Length; i++)
        {
            // The Tag holds the step index, so UpdateStepIndicators can match dots and labels to
            // the current step.
            var dot = new Border
            {
                Width = 10, Height = 10,
                CornerRadius = new CornerRadius(5),
                Background = (SolidColorBrush)FindResource("CyanDimBrush"),
                Margin = new Thickness(4, 0, 4, 0),
                Tag = i
            };
            var label = new TextBlock
            {
                Text = _stepNames[i],
                Foreground = (SolidColorBrush)FindResource("TextSecondaryBrush"),
                FontSize = 11,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = i
            };
            StepIndicators.Children.Add(dot);
            StepIndicators.Children.Add(label);
        }
    }

    private void UpdateStepIndicators()
    {
        foreach (var child in StepIndicators.Children)
        {
            if (child is Border b && b.Tag is int idx)
            {
                // Every step up to and including the current one is lit, which shows progress.
                b.Background = idx <= _currentStep
                    ? (SolidColorBrush)FindResource("CyanAccentBrush")
                    : (SolidColorBrush)FindResource("CyanDimBrush");
            }
            else if (child is TextBlock tb && tb.Tag is int tIdx)
            {
                tb.Foreground = tIdx <= _currentStep
                    ? (SolidColorBrush)FindResource("TextPrimaryBrush")
                    : (SolidColorBrush)FindResource("TextSecondaryBrush");
                tb.FontWeight = tIdx == _currentStep ? FontWeights.Bold : FontWeights.Normal;
            }
        }
    }

    public void NavigateToStep(int step)
    {
        // Out-of-range steps are ignored, so callers may pass a value past the end.
        if (step < 0 || step >= _pages.Length) return;
        _currentStep = step;
        UpdateStepIndicators();

        // A fresh page is built on each visit, so pages must read their values back from State in
        // SetWizard.
        var page = (Page)Activator.CreateInstance(_pages[step])!;
        if (page is IWizardPage wp) wp.SetWizard(this);
        ContentFrame.Navigate(page);

        BtnBack.Visibility = step > 0 ? Visibility.Visible : Visibility.Collapsed;
        BtnNext.Content = step == _pages.Length - 1 ? "Finish" : "Next →";
        BtnCancel.Visibility = step < _pages.Length - 1 ? Visibility.Visible : Visibility.Collapsed;

        // Indices 6 and 7 are Download and Install; those pages enable Next themselves through
        // EnableNext or Advance.
        BtnNext.IsEnabled = step != 6 && step != 7; // Not on download/install pages
    }

    public void EnableNext(bool enabled = true) => BtnNext.IsEnabled = enabled;
    public void SetNextText(string text) => BtnNext.Content = text;

    /// <summary>
    /// Rearm skips Account through Download (2 to 6). Otherwise DualBoot skips WiFi (3) and other
    /// modes skip Account (2).
    /// </summary>
    private bool ShouldSkipStep(int step) =>
        State.Rearm
        ? step >= 2 && step <= 6
        : step == 2 && State.Mode != InstallMode.DualBoot
          || step == 3 && State.Mode == InstallMode.DualBoot;

    /// <summary>
    /// Skipped steps are passed over in the chosen direction. The result may be -1 or
    /// _pages.Length, and callers check both.
    /// </summary>
    private int NextStep(int current, int direction)
    {
        int step = current + direction;
        while (step >= 0 && step < _pages.Length && ShouldSkipStep(step)) step += direction;
        return step;
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        int prev = NextStep(_currentStep, -1);
        if (prev >= 0) NavigateToStep(prev);
    }

    private void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        // Validate current page
        if (ContentFrame.Content is IWizardPage wp && !wp.Validate()) return;

        int next = NextStep(_currentStep, 1);
        // Moving past the last page closes the window, which is the Finish action.
        if (next >= _pages.Length)
            Close();
        else
            NavigateToStep(next);
    }

    /// <summary>Advances one wizard step, reusing the normal navigation.</summary>
    public void Advance() => BtnNext_Click(this, new RoutedEventArgs());

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Are you sure you want to cancel the ZalriZo installation?\n\nNo changes have been made to your disk yet.",
            "Cancel Installation", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes) Close();
    }
}
