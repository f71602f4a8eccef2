extern alias fleet;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace ZalriZo.Installer.Tests;

/// <summary>
/// The stand-in fleet, started in this process on a free loopback port with a data folder of its
/// own. ZALRIZO_FLEET_URL points the installer at it before any test calls AutoInstall or
/// FleetApiService, which take the address once.
/// </summary>
public sealed class FleetFixture : IAsyncLifetime
{
    public const string Email = "ada@zalrizo.example";
    public const string Username = "ada";
    public const string Password = "correct horse";
    public const string Token = "ZZ-TEST-TOKEN";

    private readonly WebApplication _app;

    public string DataDir { get; } = TestEnvironment.NewTempDir();

    public FleetFixture()
    {
        // This is the only account and enrollment token the tests sign in with. Version 1.2.3 and
        // the region "eu" are what FleetTests expects back.
        File.WriteAllText(Path.Combine(DataDir, "fleet.json"), JsonSerializer.Serialize(new
        {
            version = "1.2.3",
            models = new[] { "x86_64-uefi" },
            accounts = new[] { new { email = Email, username = Username, password = Password, region = "eu" } },
            enrollment_tokens = new[] { Token },
        }));
        var media = Directory.CreateDirectory(Path.Combine(DataDir, "media")).FullName;
        // The contents are random, so any mixed-up or stale file fails the byte comparisons.
        // 300,000 is the ISO size that InstallerDownload checks.
        foreach (var (name, size) in new[] { ("installer.iso", 300_000), ("system.img", 700_000),
                                             ("recovery.img.gz", 50_000), ("vmlinuz.recovery", 20_000) })
            File.WriteAllBytes(Path.Combine(media, name), RandomBytes(size));

        // Port 0 asks the OS for a free port. Stopping the listener frees that port so the server
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var url = $"http://127.0.0.1:{port}";
        // This is set in the constructor rather than in InitializeAsync, so the address is in
        // place before any test in the collection runs.
        Environment.SetEnvironmentVariable("ZALRIZO_FLEET_URL", url);
        _app = fleet::ZalriZo.FleetServer.Program.Build(
            ["--urls", url, "--data", DataDir, "--Logging:LogLevel:Default=Warning"]);
    }

    public string MediaPath(string name) => Path.Combine(DataDir, "media", name);

    public static byte[] RandomBytes(int size)
    {
        var bytes = new byte[size];
        Random.Shared.NextBytes(bytes);
        return bytes;
    }

    public Task InitializeAsync() => _app.StartAsync();

    public async Task DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>
/// Every class in the "fleet" collection shares one server, and xUnit runs those classes one after
/// another.
/// </summary>
[CollectionDefinition("fleet")]
public class FleetCollection : ICollectionFixture<FleetFixture>;
