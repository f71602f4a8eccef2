using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Tests;

/// <summary>Saved Wi-Fi profiles read through stubs/bin/netsh.exe, as WifiPage lists them.</summary>
public class WifiServiceTests
{
    /// <summary>
    /// This builds the XML shape netsh exports. A null key leaves out sharedKey, as for an open
    /// network.
    /// </summary>
    private static string Profile(string name, string auth, string? key = null, bool keyProtected = false,
                                  bool hidden = false) => $"""
        <?xml version="1.0"?>
        <WLANProfile xmlns="http://www.microsoft.com/networking/WLAN/profile/v1">
          <name>{name}</name>
          <SSIDConfig>
            <SSID><hex>00</hex><name>{name}</name></SSID>
            <nonBroadcast>{(hidden ? "true" : "false")}</nonBroadcast>
          </SSIDConfig>
          <connectionType>ESS</connectionType>
          <MSM>
            <security>
              <authEncryption><authentication>{auth}</authentication><encryption>AES</encryption></authEncryption>
              {(key == null ? "" : $"<sharedKey><keyType>passPhrase</keyType><protected>{(keyProtected ? "true" : "false")}</protected><keyMaterial>{key}</keyMaterial></sharedKey>")}
            </security>
          </MSM>
        </WLANProfile>
        """;

    [Fact]
    public void GetSavedProfiles_ReadsEachExportedProfile()
    {
        var dir = TestEnvironment.NewTempDir();
        // The files are named the way netsh's export names them.
        File.WriteAllText(Path.Combine(dir, "Wi-Fi-Home.xml"), Profile("Home", "WPA2PSK", "home-secret"));
        File.WriteAllText(Path.Combine(dir, "Wi-Fi-Cafe.xml"), Profile("Cafe", "open"));
        File.WriteAllText(Path.Combine(dir, "Wi-Fi-New.xml"), Profile("New", "WPA3SAE", "sae-secret"));
        File.WriteAllText(Path.Combine(dir, "Wi-Fi-Hidden.xml"), Profile("Hidden", "WPAPSK", "hidden-secret", hidden: true));
        // protected=true marks keyMaterial as sealed to Windows, so its text must not be taken as
        // the passphrase.
        File.WriteAllText(Path.Combine(dir, "Wi-Fi-Office.xml"), Profile("Office", "WPA2", "01000000D08C9DDF", keyProtected: true));
        // These two variables steer the netsh stub and stay set for the rest of the process.
        Environment.SetEnvironmentVariable("ZALRIZO_WIFI_PROFILES", dir);
        Environment.SetEnvironmentVariable("ZALRIZO_WIFI_CONNECTED", "Home");

        var profiles = WifiService.GetSavedProfiles().ToDictionary(p => p.Ssid);

        // Keys are sorted, so the order GetSavedProfiles returns them in does not matter.
        Assert.Equal(["Cafe", "Hidden", "Home", "New", "Office"], profiles.Keys.Order());
        var home = profiles["Home"];
        Assert.True(home.IsCurrent);
        // WPA2PSK and WPAPSK both map to wpa-psk, WPA3SAE to sae and open to none.
        Assert.Equal(("wpa-psk", "home-secret", true, false), (home.KeyMgmt, home.Psk, home.HasPassword, home.IsHidden));
        Assert.Equal(("none", false), (profiles["Cafe"].KeyMgmt, profiles["Cafe"].HasPassword));
        Assert.Equal(("sae", "sae-secret"), (profiles["New"].KeyMgmt, profiles["New"].Psk));
        Assert.Equal(("wpa-psk", true), (profiles["Hidden"].KeyMgmt, profiles["Hidden"].IsHidden));
        // Another scheme is kept by name; a key sealed to Windows can't be used.
        Assert.Equal(("wpa2", "", false), (profiles["Office"].KeyMgmt, profiles["Office"].Psk, profiles["Office"].HasPassword));
        Assert.Single(profiles.Values, p => p.IsCurrent);
    }

    [Fact]
    public void GetSavedProfiles_ThrowsWhenNetshFails()
    {
        // A missing folder makes the stub fail as netsh does when there is no wireless interface.
        Environment.SetEnvironmentVariable("ZALRIZO_WIFI_PROFILES", Path.Combine(Path.GetTempPath(), "no such folder"));

        var ex = Assert.Throws<InvalidOperationException>(WifiService.GetSavedProfiles);
        Assert.Contains("wireless interface", ex.Message);
    }
}
