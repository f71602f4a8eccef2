using System.Text.Json;
using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Tests;

/// <summary>The stand-in server scripts run through ServerScript, with the arguments the pages pass.</summary>
public class ServerScriptTests
{
    private static string Script(string name) => Path.Combine(TestEnvironment.ScriptsDir, name);

    /// <summary>
    /// Every run passes the session id and app version, as the pages do. The id goes through Q.
    /// </summary>
    private static string Session =>
        $" -SessionId {ServerScript.Q(RemoteLogger.SessionId)} -AppVersion {RemoteLogger.AppVersion}";

    [Fact]
    public async Task StatusProbe_TurnsReadyAfterAPrepare_WithProgressInfosAndNotices()
    {
        var marker = Path.Combine(Path.GetTempPath(), "zalrizo-handoff-stand-in.prepared");
        File.Delete(marker);

        async Task<string> Probe()
        {
            var state = "";
            var r = await ServerScript.RunAsync(Script("install-handoff.ps1"), "-Action status" + Session,
                l => { if (l.StartsWith("STATE: ")) state = l[7..]; }, null);
            Assert.Equal(0, r.ExitCode);
            return state;
        }

        Assert.Equal("none", await Probe());

        // As InstallPage passes a prepare alongside Windows: paths with spaces, quoted by Q.
        var dir = TestEnvironment.NewTempDir();
        var iso = Path.Combine(dir, "zalrizo-install-1.0.iso");
        File.WriteAllText(iso, "iso");
        var auto = Path.Combine(dir, "auto");
        Directory.CreateDirectory(auto);
        File.WriteAllText(Path.Combine(auto, "install.json"), JsonSerializer.Serialize(new { node_id = "node-42" }));
        var progress = new List<(int, string)>();
        var lines = new List<string>();
        var result = await ServerScript.RunAsync(Script("install-handoff.ps1"),
            $"-Action prepare -FreezeGB 80 -DiskNumber 0 -IsoPath {ServerScript.Q(iso)} -AutoDir {ServerScript.Q(auto)}" + Session,
            lines.Add, (p, s) => progress.Add((p, s)));

        Assert.Equal(0, result.ExitCode);
        // PROGRESS lines reach the progress callback as (percent, text) and still reach the line
        // callback unchanged.
        Assert.Contains((100, "Ready to restart"), progress);
        Assert.Contains(lines, l => l.StartsWith("PROGRESS: 100"));
        Assert.Contains(result.Infos, i => i.Contains("node-42"));
        Assert.Single(result.Notices);
        Assert.Empty(result.UserMessages);
        Assert.Equal("ready", await Probe());
    }

    [Fact]
    public async Task Check_RefusesTooLittleRoom_WithExitCodeTwoAndItsUserMessage()
    {
        var result = await ServerScript.RunAsync(Script("install-handoff.ps1"),
            "-Action check -FreezeGB 32 -DiskNumber 0 -AutoMB 6144" + Session, _ => { }, null);

        // Exit code 2 is a refusal: exactly one user message naming the size, and no infos.
        Assert.Equal(2, result.ExitCode);
        Assert.Contains("32 GB", Assert.Single(result.UserMessages));
        Assert.Empty(result.Infos);
    }

    [Fact]
    public async Task UsbInstaller_ReadsTheWifiPresetAndFailsWithoutTheDownload()
    {
        var dir = TestEnvironment.NewTempDir();
        var iso = Path.Combine(dir, "installer.iso");
        File.WriteAllText(iso, "iso");
        var preset = Path.Combine(dir, "preset.json");
        // Non-ASCII letters and embedded quotes must come through the JSON preset and into the
        // script's output unchanged.
        File.WriteAllText(preset, JsonSerializer.Serialize(new { wifi = new { ssid = "Café \"Home\"", psk = "secret" } }));

        var ok = await ServerScript.RunAsync(Script("install-usb-v2.ps1"),
            $"-DiskNumber 3 -IsoPath {ServerScript.Q(iso)} -PresetFile {ServerScript.Q(preset)}" + Session, _ => { }, null);
        Assert.Equal(0, ok.ExitCode);
        Assert.Contains(ok.Infos, i => i.Contains("Café \"Home\""));

        // Without the ISO the script refuses with exit code 2 and one user message.
        var missing = await ServerScript.RunAsync(Script("install-usb-v2.ps1"),
            $"-DiskNumber 3 -IsoPath {ServerScript.Q(Path.Combine(dir, "gone.iso"))}" + Session, _ => { }, null);
        Assert.Equal(2, missing.ExitCode);
        Assert.Single(missing.UserMessages);
    }

    [Fact]
    public async Task Q_KeepsQuotesAndTrailingBackslashesInsideOneArgument()
    {
        var dir = TestEnvironment.NewTempDir();
        // The space in the script's own path tests how RunAsync quotes it.
        var script = Path.Combine(dir, "echo args.ps1");
        File.WriteAllText(script, "foreach ($a in $args) { \"ARG: [$a]\" }");
        var lines = new List<string>();

        var r = await ServerScript.RunAsync(script,
            $"{ServerScript.Q("say \"hi\"")} {ServerScript.Q(@"C:\dir\")} {ServerScript.Q("")}", lines.Add, null);

        Assert.Equal(0, r.ExitCode);
        Assert.Equal(["ARG: [say \"hi\"]", @"ARG: [C:\dir\]", "ARG: []"], lines);
    }
}
