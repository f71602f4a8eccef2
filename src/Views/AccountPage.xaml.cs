using System.Windows.Controls;
using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Views;

public partial class AccountPage : Page, IWizardPage
{
    private MainWindow? _wizard;
    private bool _checked;
    private bool _checking;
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

    /// <summary>
    /// Stores the page into State and refuses missing or mismatched fields. Signing in and a token
    /// are checked with the fleet: that returns false at first, and the check calls Advance itself
    /// when it passes, so the next Validate passes because _checked is set.
    /// </summary>
    public bool Validate()
    {
        if (_checked) return true;
        // Stops a second Next click from starting another check while one is already running.
        if (_checking) return false;

        var s = _wizard!.State;
        var mode = CurrentMode();
        s.AuthMode = mode;
        s.Email = TxtEmail.Text.Trim();
        s.Username = TxtUsername.Text.Trim();
        s.Password = TxtPassword.Password;
        s.EnrollmentToken = TxtToken.Text.Trim();
        s.Region = (CmbRegion.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "US";

        TxtError.Text =
            s.Email == "" ? "Enter your e-mail address or user name." :
            s.Password == "" ? "Enter your password." :
            mode != "login" && s.Username == "" ? "Choose a user name." :
            mode != "login" && TxtConfirmPassword.Password != s.Password ? "The passwords do not match." :
            mode == "token" && s.EnrollmentToken == "" ? "Enter your enrollment token." : "";
        if (TxtError.Text != "") return false;
        if (mode == "register") return true;

        _ = CheckAsync(mode, s.Email, s.Password, s.EnrollmentToken);
        return false;
    }

    private async Task CheckAsync(string mode, string email, string password, string token)
    {
        _checking = true;
        var wizard = _wizard!;
        wizard.EnableNext(false);
        string? error;
        if (mode == "login")
        {
            error = await AutoInstall.CheckCredentialsAsync(email, password);
        }
        else
        {
            var (ok, tokenError) = await ValidateTokenAsync(token);
            error = ok ? null : tokenError;
        }
        _checking = false;
        wizard.EnableNext(true);
        if (error != null)
        {
            TxtError.Text = error;
            return;
        }
        _checked = true;
        wizard.Advance();
    }

    private static Task<(bool Ok, string Error)> ValidateTokenAsync(string token) =>
        FleetApiService.ValidateTokenAsync(token);
}
