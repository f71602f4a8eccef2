using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ZalriZo.Installer.Services;

namespace ZalriZo.Installer.Tests;

/// <summary>The jobs that talk to the fleet, run against the stand-in through the installer's own code.</summary>
[Collection("fleet")]
public class FleetTests(FleetFixture fleet)
{
    // ── Account step ──────────────────────────────────────────────────────────

    [Fact]
    public async Task CheckCredentials_AcceptsTheUserNameOrEmail_AndRefusesAWrongPassword()
    {
        // Null means the credentials were accepted; a refusal returns the message shown to the
        // user.
        Assert.Null(await AutoInstall.CheckCredentialsAsync(FleetFixture.Username, FleetFixture.Password));
        Assert.Null(await AutoInstall.CheckCredentialsAsync(FleetFixture.Email, FleetFixture.Password));
        Assert.Contains("do not match", await AutoInstall.CheckCredentialsAsync(FleetFixture.Email, "wrong"));
    }

    [Fact]
    public async Task ValidateToken_AcceptsAListedTokenOnly()
    {
        // A listed token comes back with an empty error string, not null.
        Assert.Equal((true, ""), await FleetApiService.ValidateTokenAsync(FleetFixture.Token));
        var (valid, error) = await FleetApiService.ValidateTokenAsync("ZZ-NOT-LISTED");
        Assert.False(valid);
        Assert.NotEmpty(error);
    }

    // ── Enrollment alongside Windows, as DownloadPage runs it ────────────────

    [Fact]
    public async Task EnrollAndWrite_LaysOutTheBundle_AdoptReadsItBack_RemoveSecretsClearsIt()
    {
        var dir = TestEnvironment.NewTempDir();
        var auto = new AutoInstall(dir);
        // The 80 and "full" given here are read back from install.json below.
        await auto.EnrollAndWriteAsync(FleetFixture.Email, FleetFixture.Password, 80, "full", "1.0.0.0");

        var creds = Path.Combine(dir, "creds");
        Assert.Equal(FleetFixture.Username, auto.Username);
        // The enrollment bundle. wg/ holds the tunnel key pair beside the fleet's tunnel state.
        foreach (var f in new[] { "node.crt", "node.key", "ca.crt", "system_token.enc", "apps_token.enc", "node.json",
                                  "data.key", "data.salt", "wg/wg-privkey", "wg/wg-pubkey", "wg/wg-state.json" })
            Assert.True(File.Exists(Path.Combine(creds, f)), f + " is missing");

        // data.key is the key that the password, the node's certificate and data.salt derive.
        using var cert = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(creds, "node.crt")));
        // data.salt holds hex text and may end in a newline; data.key holds the raw 64 bytes.
        var salt = Convert.FromHexString(File.ReadAllText(Path.Combine(creds, "data.salt")).Trim());
        var dataKey = File.ReadAllBytes(Path.Combine(creds, "data.key"));
        Assert.Equal(64, dataKey.Length);
        Assert.Equal(AutoCrypto.DeriveDataKey(FleetFixture.Password, SHA256.HashData(cert.RawData), salt), dataKey);

        // The fleet's tunnel details name the key pair written beside them.
        var wg = JsonDocument.Parse(File.ReadAllText(Path.Combine(creds, "wg", "wg-state.json"))).RootElement;
        Assert.Equal(File.ReadAllText(Path.Combine(creds, "wg", "wg-pubkey")).Trim(), wg.GetProperty("public_key").GetString());
        Assert.True(wg.GetProperty("wg_enabled").GetBoolean());

        var install = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "install.json"))).RootElement;
        Assert.Equal(80, install.GetProperty("freeze_gb").GetInt32());
        Assert.Equal("full", install.GetProperty("software_profile").GetString());
        // The account's region "eu" is written upper-cased.
        Assert.Equal("EU", install.GetProperty("region").GetString());
        Assert.Equal(auto.NodeId, install.GetProperty("node_id").GetString());

        // A fresh AutoInstall on the same folder must recover the node and the user from what
        // EnrollAndWrite left there.
        var adopted = new AutoInstall(dir);
        await adopted.AdoptAsync();
        Assert.Equal((auto.NodeId, FleetFixture.Username), (adopted.NodeId, adopted.Username));

        // RemoveSecrets deletes the whole creds folder and install.json, not just the key files.
        adopted.RemoveSecrets();
        Assert.False(Directory.Exists(creds));
        Assert.False(File.Exists(Path.Combine(dir, "install.json")));
    }

    [Fact]
    public async Task EnrollAndWrite_ARefusedSignInThrowsTheFleetsError()
    {
        var auto = new AutoInstall(TestEnvironment.NewTempDir());

        var ex = await Assert.ThrowsAsync<AutoInstall.Failure>(
            () => auto.EnrollAndWriteAsync(FleetFixture.Email, "wrong", 80, "basic", "1.0.0.0"));
        // The message carries the fleet's own reason after the installer's prefix.
        Assert.Contains("did not accept the sign-in: unknown account or wrong password", ex.Message);
    }

    // ── The system download alongside Windows ────────────────────────────────

    [Fact]
    public async Task DownloadPayload_LaysOutImageAndRecovery_ReusesACompleteSet_RefusesADamagedImage()
    {
        var dir = TestEnvironment.NewTempDir();
        var auto = new AutoInstall(dir);
        // This signs in with the user name instead of the email, which the fleet also accepts.
        await auto.EnrollAndWriteAsync(FleetFixture.Username, FleetFixture.Password, 64, "basic", "1.0.0.0");

        await auto.DownloadPayloadAsync((_, _, _) => { }, CancellationToken.None);

        var image = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "image", "image.json"))).RootElement;
        Assert.Equal("1.2.3", auto.ImageVersion);
        // system.img is 700,000 bytes and comes down as a single part that is byte-for-byte the
        // served file.
        Assert.Equal("system.img.part00", Assert.Single(image.GetProperty("parts").EnumerateArray()).GetString());
        var part = Path.Combine(dir, "image", "system.img.part00");
        Assert.Equal(File.ReadAllBytes(fleet.MediaPath("system.img")), File.ReadAllBytes(part));
        Assert.Equal(File.ReadAllBytes(fleet.MediaPath("recovery.img.gz")), File.ReadAllBytes(Path.Combine(dir, "payload", "recovery.img.gz")));
        Assert.Equal(File.ReadAllBytes(fleet.MediaPath("vmlinuz.recovery")), File.ReadAllBytes(Path.Combine(dir, "payload", "vmlinuz.recovery")));
        var recovery = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "payload", "recovery-kernel.json"))).RootElement;
        Assert.Equal(FleetApiService.ComputeSha256(fleet.MediaPath("vmlinuz.recovery")), recovery.GetProperty("sha256").GetString());
        Assert.True(File.Exists(Path.Combine(dir, "payload", "recovery.json")));

        // A complete set is reused: the part is not written again.
        var stamp = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(part, stamp);
        await auto.DownloadPayloadAsync((_, _, _) => { }, CancellationToken.None);
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(part));

        // The fleet now serves other bytes than its published sha256 describes.
        var original = File.ReadAllBytes(fleet.MediaPath("system.img"));
        // Deleting image.json makes the set incomplete, so the next call downloads again. The same
        // length keeps the size right, so only the checksum can catch the change.
        File.Delete(Path.Combine(dir, "image", "image.json"));
        File.WriteAllBytes(fleet.MediaPath("system.img"), FleetFixture.RandomBytes(original.Length));
        try
        {
            var ex = await Assert.ThrowsAsync<AutoInstall.Failure>(
                () => auto.DownloadPayloadAsync((_, _, _) => { }, CancellationToken.None));
            Assert.Contains("checksum does not match", ex.Message);
            // A failed checksum must leave the image folder empty, with no partial part left to be
            // reused.
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "image")));
        }
        finally
        {
            // The fixture is shared with the other fleet tests, so the served image must be put
            // back even when an assertion fails.
            File.WriteAllBytes(fleet.MediaPath("system.img"), original);
        }
    }

    // ── The installer download, as DownloadPage runs it ──────────────────────

    [Fact]
    public async Task InstallerDownload_MatchesTheDescribedSha256()
    {
        var api = new FleetApiService();
        var iso = await api.GetLatestIsoAsync();
        Assert.NotNull(iso);
        Assert.Equal(("1.2.3", 300_000L), (iso.Version, iso.SizeBytes));

        var path = Path.Combine(TestEnvironment.NewTempDir(), "zalrizo-install-" + iso.Version + ".iso");
        long last = 0;
        // Integer percent of bytes done; the last report is 100 only when done equals total, for
        // example 300000 * 100 / 300000.
        await api.DownloadFileAsync(iso.DownloadUrl, path, (done, total) => last = done * 100 / total);

        Assert.Equal(100, last);
        Assert.Equal(iso.Sha256, FleetApiService.ComputeSha256(path));
        Assert.Null(await api.GetLatestKernelAsync());
    }

    // ── Enrollment through FleetApiService ───────────────────────────────────

    [Fact]
    public async Task FleetApiEnroll_RegistersWithAListedToken_RefusesATakenName_LoginEnrollSignsIn()
    {
        var api = new FleetApiService();
        // A random suffix keeps the name free in the shared fleet, whatever else has enrolled
        // there.
        var user = "grace" + Guid.NewGuid().ToString("N")[..6];
        var email = user + "@zalrizo.example";

        var enrolled = await api.EnrollAsync(email, user, "pw-" + user, "US",
                                             HardwareService.CollectHardwareProfile(), FleetFixture.Token);
        Assert.True(enrolled.Success, enrolled.Error);
        Assert.Equal(user, enrolled.Username);
        Assert.Contains("BEGIN CERTIFICATE", enrolled.ClientCert);
        Assert.Equal(enrolled.NodeId, JsonDocument.Parse(enrolled.NodeJson).RootElement.GetProperty("node_id").GetString());

        // The same user name under another email must be refused.
        var taken = await api.EnrollAsync("other-" + email, user, "pw", "US", "{}", FleetFixture.Token);
        Assert.False(taken.Success);
        Assert.Contains("taken", taken.Error);
        // The "x" prefixes free up both the email and the name, so only the token can be at fault.
        var badToken = await api.EnrollAsync("x" + email, "x" + user, "pw", "US", "{}", "ZZ-NOT-LISTED");
        Assert.Contains("token", badToken.Error);

        var login = await api.LoginEnrollAsync(email, "pw-" + user, "{}");
        Assert.True(login.Success, login.Error);
        // Signing in enrolls a further node instead of returning the earlier one.
        Assert.NotEqual(enrolled.NodeId, login.NodeId);
        Assert.False((await api.LoginEnrollAsync(email, "wrong", "{}")).Success);
    }

    // ── Session log and server scripts ───────────────────────────────────────

    [Fact]
    public async Task RemoteLogger_FlushedLinesArriveOnceInTheSessionLog()
    {
        // GUIDs keep these lines unique within the session log that the whole run shares.
        var first = "first line " + Guid.NewGuid();
        var second = "second line " + Guid.NewGuid();
        RemoteLogger.Log(first);
        await RemoteLogger.FlushAsync();
        RemoteLogger.Log(second);
        await RemoteLogger.FlushAsync();

        var log = File.ReadAllLines(Path.Combine(fleet.DataDir, "logs", RemoteLogger.SessionId + ".log"));
        // Each line appears exactly once, so a second flush must not send lines that were already
        // sent.
        Assert.Single(log, l => l.EndsWith(" " + first));
        Assert.Single(log, l => l.EndsWith(" " + second));
        Assert.True(Array.FindIndex(log, l => l.EndsWith(first)) < Array.FindIndex(log, l => l.EndsWith(second)));
    }

    [Fact]
    public async Task ServerScript_DownloadsAScriptThatRunAsyncRuns_AndThrowsForAnUnknownOne()
    {
        var script = await ServerScript.DownloadAsync("install-handoff.ps1");
        Assert.Equal(Path.Combine(Path.GetTempPath(), "ZalriZo-Install", "install-handoff.ps1"), script);

        var result = await ServerScript.RunAsync(script, "-Action check -FreezeGB 100 -DiskNumber 0 -AutoMB 6144", _ => { }, null);
        Assert.Equal(0, result.ExitCode);
        Assert.NotEmpty(result.Infos);

        await Assert.ThrowsAsync<HttpRequestException>(() => ServerScript.DownloadAsync("format-c.ps1"));
    }
}
