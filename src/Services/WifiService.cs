using System.Diagnostics;
using System.IO;
using System.Xml.Linq;

namespace ZalriZo.Installer.Services;

/// <summary>
/// The Wi-Fi networks that Windows has saved, read through netsh, so the USB installer can be
/// pre-set with one of them.
/// </summary>
public static class WifiService
{
    // ── Saved profiles ────────────────────────────────────────────────────────

    /// <summary>
    /// Exports every saved WLAN profile with its key in clear to a new temp folder, reads them,
    /// and deletes the folder again. A failing netsh throws with its output.
    /// </summary>
    public static List<WifiProfile> GetSavedProfiles()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ZalriZo-wlan-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            RunNetsh($"wlan export profile key=clear folder=\"{folder}\"");
            var connected = ConnectedSsids(RunNetsh("wlan show interfaces"));
            var profiles = new List<WifiProfile>();
            foreach (var file in Directory.EnumerateFiles(folder, "*.xml").Order(StringComparer.Ordinal))
            {
                var profile = ReadProfile(XDocument.Load(file));
                profile.IsCurrent = connected.Contains(profile.Ssid);
                profiles.Add(profile);
            }
            return profiles;
        }
        finally
        {
            // The keys lie in this folder in clear.
            Directory.Delete(folder, true);
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static WifiProfile ReadProfile(XDocument doc)
    {
        XNamespace ns = doc.Root!.Name.Namespace;
        var ssidConfig = doc.Root.Element(ns + "SSIDConfig");
        var security = doc.Root.Element(ns + "MSM")?.Element(ns + "security");
        var sharedKey = security?.Element(ns + "sharedKey");
        var auth = security?.Element(ns + "authEncryption")?.Element(ns + "authentication")?.Value ?? "open";
        // A protected key is sealed to this machine's account; only a clear one can be used.
        var key = sharedKey?.Element(ns + "protected")?.Value == "true"
            ? "" : sharedKey?.Element(ns + "keyMaterial")?.Value ?? "";
        return new WifiProfile
        {
            Ssid = ssidConfig?.Element(ns + "SSID")?.Element(ns + "name")?.Value
                   ?? doc.Root.Element(ns + "name")?.Value ?? "",
            IsHidden = ssidConfig?.Element(ns + "nonBroadcast")?.Value == "true",
            KeyMgmt = auth switch
            {
                "open" => "none",
                "WPAPSK" or "WPA2PSK" => "wpa-psk",
                "WPA3SAE" => "sae",
                _ => auth.ToLowerInvariant(),
            },
            Psk = key,
            HasPassword = key != "",
        };
    }

    /// <summary>The SSIDs that "netsh wlan show interfaces" names on a connected interface.</summary>
    private static HashSet<string> ConnectedSsids(string output)
    {
        var ssids = new HashSet<string>(StringComparer.Ordinal);
        bool connected = false;
        foreach (var line in output.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (name == "State") connected = value == "connected";
            else if (name == "SSID" && connected) ssids.Add(value);
        }
        return ssids;
    }

    private static string RunNetsh(string args)
    {
        var psi = new ProcessStartInfo
        {
            FileName               = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"),
            Arguments              = args,
            UseShellExecute        = false,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            CreateNoWindow         = true,
        };
        using var proc = Process.Start(psi)!;
        var stderr = proc.StandardError.ReadToEndAsync();
        var stdout = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();
        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"netsh {args.Split(' ')[1]} failed ({proc.ExitCode}): " +
                                                (stdout + stderr.Result).Trim());
        return stdout;
    }
}

// ── Data classes ──────────────────────────────────────────────────────────────

public class WifiProfile
{
    public string Ssid        { get; set; } = "";
    public string Psk         { get; set; } = "";
    public bool   HasPassword { get; set; }
    public bool   IsCurrent   { get; set; }
    public bool   IsHidden    { get; set; }
    /// <summary>"wpa-psk", "sae" or "none", or another scheme's name as netsh gives it, lower-cased.</summary>
    public string KeyMgmt     { get; set; } = "none";
}
