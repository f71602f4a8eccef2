using System.Runtime.CompilerServices;

namespace ZalriZo.Installer.Tests;

/// <summary>
/// Where the checkout is, and the stand-ins for Windows' programs (stubs/bin) first on PATH before
/// any test runs.
/// </summary>
internal static class TestEnvironment
{
    public static string RepoRoot { get; } = FindRoot();

    public static string ScriptsDir => Path.Combine(RepoRoot, "stubs", "FleetServer", "scripts");

    [ModuleInitializer]
    internal static void PutStubsOnPath()
    {
        var bin = Path.Combine(RepoRoot, "stubs", "bin");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>A new empty folder under the temp path, with a space in its name.</summary>
    public static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "zalrizo tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string FindRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "ZalriZo.Installer.slnx"))) return dir.FullName;
        throw new InvalidOperationException("The checkout's root was not found above " + AppContext.BaseDirectory);
    }
}
