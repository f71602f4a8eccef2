using System.IO;
using System.Reflection;

namespace ZalriZo.Installer.Services;

/// <summary>
/// Writes the tools embedded under Resources\ (sgdisk, mke2fs, the EFI loaders) to a folder of
/// their own in the temp path, where DiskService and EfiService run them.
/// </summary>
public static class ToolExtractor
{
    private const string ResourcePrefix = "ZalriZo.Installer.Resources.";

    public static string ToolDir { get; } = Path.Combine(Path.GetTempPath(), "ZalriZo-Tools");

    /// <summary>
    /// Writes each embedded resource to ToolDir under its file name. ToolDir is created even when
    /// there is none, since App lists the folder right after.
    /// </summary>
    public static void ExtractAll()
    {
        Directory.CreateDirectory(ToolDir);
        var asm = Assembly.GetExecutingAssembly();
        foreach (var resource in asm.GetManifestResourceNames())
        {
            if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal)) continue;
            using var src = asm.GetManifestResourceStream(resource)!;
            using var dst = File.Create(GetPath(resource[ResourcePrefix.Length..]));
            src.CopyTo(dst);
        }
    }

    public static string GetPath(string name) => Path.Combine(ToolDir, name);

    /// <summary>
    /// Deletes ToolDir. It runs as the app exits, after the log is sent, so a tool still in use
    /// is left in the temp folder without a word.
    /// </summary>
    public static void Cleanup()
    {
        try
        {
            if (Directory.Exists(ToolDir)) Directory.Delete(ToolDir, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
