using System.Windows.Controls;
using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Views;

public partial class AccountPage : Page, IWizardPage
{
    private MainWindow? _wizard;
    public AccountPage() => InitializeComponent();

    public void SetWizard(MainWindow wizard)
    {
        _wizard = wizard;
        switch (wizard.State.AuthMode)
        {
            // The saved AuthMode selects the radio button, because the page is rebuilt each time
            // it is visited.
            case "login": RbExisting.IsChecked = true; break;
            case "token": RbToken.IsChecked = true; break;
            default: RbNew.IsChecked = true; break;
        }
        TxtEmail.Text = wizard.State.Email;
        TxtUsername.Text = wizard.State.Username;
        TxtToken.Text = wizard.State.EnrollmentToken;
        // In dual boot only signing in to an existing account is offered; the other choices are
        // hidden.
        if (IsAutoInstall)
        {
            RbExisting.IsChecked = true;
            RbNew.Visibility = System.Windows.Visibility.Collapsed;
            RbToken.Visibility = System.Windows.Visibility.Collapsed;
        }
        UpdateFieldVisibility();
    }

    private bool IsAutoInstall => _wizard?.State.Mode == InstallMode.DualBoot;

    private void AccountType_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // The handler can fire during InitializeComponent, before later controls exist; LblRegion
        // being null marks that case.
        if (LblRegion == null) return;
        UpdateFieldVisibility();
    }

    private string CurrentMode() =>
        RbExisting.IsChecked == true ? "login" : RbToken.IsChecked == true ? "token" : "register";

    private void UpdateFieldVisibility()
    {
        var mode = CurrentMode();
        bool token = mode == "token";
        // Both register and token modes create an account, so both need username, confirmation and
        // region.
        bool create = mode != "login";
        LblToken.Visibility = token ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        TxtToken.Visibility = token ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        LblUsername.Visibility = create ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        TxtUsername.Visibility = create ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        LblConfirmPassword.Visibility = create ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        TxtConfirmPassword.Visibility = create ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        LblRegion.Visibility = create ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        CmbRegion.Visibility = create ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private static Task<(bool Ok, string Error)> ValidateTokenAsync(string token) =>
        FleetApiService.ValidateTokenAsync(token);
}
