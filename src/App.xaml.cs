using System.IO;
using System.Windows;
using System.Windows.Threading;
using ZalriZo.Installer.Services;

namespace ZalriZo.Installer;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Logging starts before the exception handlers are attached, so a failure inside those
        // handlers can still be reported.
        RemoteLogger.Start();
        RemoteLogger.Log("App starting...");

        DispatcherUnhandledException += OnDispatcherException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainException;
        TaskScheduler.UnobservedTaskException += OnTaskException;

        // Extract bundled tools
        try
        {
            // Extraction failures are logged and swallowed, so the wizard still opens without the
            // bundled tools.
            ToolExtractor.ExtractAll();
            RemoteLogger.Log("Tools extracted to: " + ToolExtractor.ToolDir);
            // Log each tool
            foreach (var f in Directory.GetFiles(ToolExtractor.ToolDir))
            {
                RemoteLogger.Log($"  Tool: {Path.GetFileName(f)} ({new FileInfo(f).Length} bytes)");
            }
        }
        catch (Exception ex)
        {
            RemoteLogger.LogError("Failed to extract tools", ex);
        }

        RemoteLogger.Log("App startup complete");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        RemoteLogger.Log("App exiting");

        // Installer-Geheimnisse werden nur hier entfernt — NIE pro Schritt.
        try { new AutoInstall(Path.Combine(Path.GetTempPath(), "ZalriZo-Install", "auto")).RemoveSecrets(); }
        catch { }

        // The logger is drained synchronously, because the process ends right after OnExit
        // returns.
        RemoteLogger.StopAsync().GetAwaiter().GetResult();
        ToolExtractor.Cleanup();
        base.OnExit(e);
    }

    private void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        RemoteLogger.LogError("Unhandled UI exception", e.Exception);
        // The flush blocks the UI thread so the error reaches the server before the dialog waits
        // on the user.
        RemoteLogger.FlushAsync().GetAwaiter().GetResult();

        MessageBox.Show(
            $"An error occurred:\n\n{e.Exception.Message}\n\nLogs have been sent to the ZalriZo server.",
            "ZalriZo Installer Error",
            MessageBoxButton.OK,
            MessageBoxImage.Error);

        // Marking the exception handled keeps the application running after the dialog.
        e.Handled = true;
    }

    private static void OnDomainException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            RemoteLogger.LogError("Unhandled domain exception", ex);
            // Domain exceptions usually end the process, so the flush is awaited here.
            RemoteLogger.FlushAsync().GetAwaiter().GetResult();
        }
    }

    private static void OnTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        RemoteLogger.LogError("Unobserved task exception", e.Exception);
        // This flush is not awaited; the handler runs on the finalizer thread and must not block
        // it.
        RemoteLogger.FlushAsync();
        e.SetObserved();
    }

    private static bool IsRunningAsAdmin()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var principal = new System.Security.Principal.WindowsPrincipal(identity);
        return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }
}
