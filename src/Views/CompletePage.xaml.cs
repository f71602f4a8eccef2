using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Views;

public partial class CompletePage : Page, IWizardPage
{
    private MainWindow? _wizard;
    public CompletePage() => InitializeComponent();

    public void SetWizard(MainWindow wizard)
    {
        _wizard = wizard;
        // This page is the last step, so Next acts as Close.
        _wizard.SetNextText("Close");

        var s = wizard.State;
        string[] steps;
        if (s.Mode == InstallMode.DualBoot)
        {
            TxtTitle.Text = "Ready to restart into the ZalriZo installer";
            // Integer division rounds down, so 1500 MB shows as 1 GB.
            var gb = s.ShrinkSizeMB / 1024;
            TxtDescription.Text = (s.Rearm
                    ? "The prepared ZalriZo install is on this computer and the restart is set up again. "
                    : $"{gb} GB next to Windows is free for ZalriZo and the installer is on this computer. ")
                + "The next start goes into the installer once; later starts go to Windows as usual until ZalriZo is installed.";
            // AutoPrepared means the install runs without user input, so it has fewer and
            // different steps.
            steps = s.AutoPrepared
                ? ["1. Save your work and press the button below.",
                   "2. ZalriZo installs by itself (15 to 30 minutes). Keep the computer plugged in.",
                   "3. It restarts again when it is done. Sign in with your ZalriZo account.",
                   "4. From then on a menu at every start offers ZalriZo and Windows."]
                : ["1. Save your work and press the button below.",
                   "2. In the ZalriZo menu, Install ZalriZo starts by itself.",
                   $"3. In the installer: Advanced → Install alongside Windows, keep {gb} GB.",
                   "4. Sign in with your ZalriZo account and start the install.",
                   "5. Afterwards a menu at every start offers ZalriZo and Windows."];
            BtnReboot.Visibility = Visibility.Visible;
        }
        else
        {
            TxtTitle.Text = "The USB installer is ready";
            TxtDescription.Text = "Remove the USB stick and start the computer you want ZalriZo on from it.";
            steps = ["1. Plug the stick into the computer for ZalriZo.",
                     "2. Start it from the stick (boot menu: often F12, F11, F9 or Esc).",
                     "3. Choose Install ZalriZo and follow the installer.",
                     "4. Sign in with your ZalriZo account there."];
            BtnReboot.Visibility = Visibility.Collapsed;
            TxtFootNote.Text = "Nothing on this computer was changed.";
        }

        StepsList.Children.Clear();
        StepsList.Children.Add(new TextBlock
        {
            Text = "Next steps:", FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource("CyanAccentBrush"),
            Margin = new Thickness(0, 0, 0, 8)
        });
        foreach (var line in steps) StepsList.Children.Add(Line(line, "TextPrimaryBrush"));
        // Notices come after the fixed steps and use the warning colour.
        foreach (var n in s.Notices) StepsList.Children.Add(Line("• " + n, "WarningBrush"));

        // A security key can be written once this PC is enrolled.
        BtnKeyWriter.Visibility = string.IsNullOrEmpty(s.NodeId)
            ? Visibility.Collapsed : Visibility.Visible;

        RemoteLogger.Log($"[complete] mode={s.Mode} notices={s.Notices.Count}");
    }

    private void BtnKeyWriter_Click(object sender, RoutedEventArgs e) =>
        NavigationService.Navigate(new KeyWriterPage
        {
            UserId = _wizard!.State.Username,
            NodeIds = [_wizard.State.NodeId],
        });

    private TextBlock Line(string text, string brush) => new()
    {
        Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap,
        Foreground = (System.Windows.Media.Brush)FindResource(brush),
        Margin = new Thickness(0, 2, 0, 2)
    };

    public bool Validate() => true;

    private void BtnReboot_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show("Restart now into the ZalriZo installer?\n\nSave any open work first.",
            "Restart", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm == MessageBoxResult.Yes)
        {
            RemoteLogger.Log("[complete] user restarts into the installer");
            // The log is flushed before the restart so the last entry reaches the server.
            RemoteLogger.FlushAsync().GetAwaiter().GetResult();
            // The 5-second delay gives Application.Current.Shutdown time to run OnExit, which
            // removes secrets and stops the logger.
            Process.Start(new ProcessStartInfo("shutdown", "/r /t 5 /c \"Restarting into the ZalriZo installer\"") { UseShellExecute = true });
            Application.Current.Shutdown();
        }
    }
}
