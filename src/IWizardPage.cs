namespace ZalriZo.Installer;

/// <summary>
/// A step of the wizard. MainWindow hands itself to each page it builds, and asks the page before
/// it moves on.
/// </summary>
public interface IWizardPage
{
    void SetWizard(MainWindow wizard);

    /// <summary>False keeps the wizard on this page.</summary>
    bool Validate();
}
