// Stand-in for the ZalriZo fleet server, which can't be had outside ZalriZo. It serves the
// endpoints that the installer calls, from its own data folder: fleet.json (accounts, enrollment
// tokens, the release version), media/ (the files it describes and serves) and logs/ (the session
// logs it writes). Its certificate authority is made at start; it runs no tunnel and commands no
// machine.
// Start: dotnet run --project stubs/FleetServer -- --urls http://127.0.0.1:5080 [--data <folder>]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ZalriZo.Installer.Services;

namespace ZalriZo.FleetServer;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// The stand-in, ready to start. <c>--data</c> names its data folder; a relative one is taken
    /// from the working directory, which dotnet run sets to this project's folder, where the
    /// sample <c>data</c> is the default.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var dataDir = builder.Configuration["data"] ?? "data";
        var fleet = new Fleet(Path.GetFullPath(dataDir));
        var app = builder.Build();

        // ── Accounts and enrollment ───────────────────────────────────────────

        app.MapPost("/api/fleet/install/supported-models", (JsonElement body) =>
        {
            var id = Str(body, "username") is { Length: > 0 } u ? u : Str(body, "email");
            return fleet.FindAccount(id, Str(body, "password")) is null
                ? Results.Json(new { ok = false, error = "unknown account or wrong password" }, statusCode: 401)
                : Results.Json(new { ok = true, models = fleet.Data.Models });
        });

        app.MapPost("/api/fleet/login-enroll", (JsonElement body, HttpRequest req) =>
        {
            var id = Str(body, "username") is { Length: > 0 } u ? u : Str(body, "email");
            var account = fleet.FindAccount(id, Str(body, "password"));
            return account is null
                ? Results.Json(new { ok = false, error = "unknown account or wrong password" }, statusCode: 401)
                : Results.Json(fleet.Enroll(account, Str(body, "wg_public_key"), req.Host.Host));
        });

        app.MapPost("/api/fleet/enroll", (JsonElement body, HttpRequest req) =>
        {
            var account = new Account
            {
                Email = Str(body, "email").Trim(),
                Username = Str(body, "username").Trim(),
                Password = Str(body, "password"),
                Region = Str(body, "region"),
            };
            var error = fleet.Register(account, Str(body, "enrollment_token"));
            return error != null
                ? Results.Json(new { ok = false, error }, statusCode: 409)
                : Results.Json(fleet.Enroll(account, Str(body, "wg_public_key"), req.Host.Host));
        });

        app.MapPost("/api/fleet/enroll-token-validate", (JsonElement body) =>
            fleet.IsListedToken(Str(body, "token"))
                ? Results.Json(new { ok = true })
                : Results.Json(new { ok = false, error = "this enrollment token is not known" }));

        // ── Media ─────────────────────────────────────────────────────────────

        app.MapGet("/api/fleet/installer/latest", () => fleet.Describe("installer.iso"));
        app.MapGet("/api/fleet/images/latest", (string? node_id) => fleet.Describe("system.img"));
        app.MapGet("/api/fleet/recovery/latest", () => fleet.Describe("recovery.img.gz"));
        app.MapGet("/api/fleet/recovery-kernel/latest", () => fleet.Describe("vmlinuz.recovery"));
        app.MapGet("/api/fleet/kernel/latest", () => fleet.Describe("vmlinuz"));

        app.MapGet("/media/{file}", (string file) =>
            fleet.MediaPath(file) is { } path
                ? Results.File(path, "application/octet-stream")
                : Results.NotFound());

        // ── Install scripts and session logs ──────────────────────────────────

        app.MapGet("/api/fleet/install/scripts/{name}", (string name) =>
        {
            var path = Path.Combine(AppContext.BaseDirectory, "scripts", name);
            return IsPlainName(name) && File.Exists(path)
                ? Results.File(path, "text/plain")
                : Results.NotFound();
        });

        app.MapPost("/api/fleet/install/logs", (JsonElement body) =>
        {
            var session = Str(body, "session_id");
            if (!IsPlainName(session) || !body.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array)
                return Results.BadRequest(new { ok = false, error = "session_id and lines are required" });
            fleet.AppendLog(session, lines.EnumerateArray().Select(l => l.GetString() ?? ""));
            return Results.Json(new { ok = true });
        });

        return app;
    }

    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? "" : "";

    /// <summary>A file name with no folder part, so a request can't leave its folder.</summary>
    internal static bool IsPlainName(string name) =>
        name != "" && name != "." && name != ".." && name.IndexOfAny(['/', '\\']) < 0;
}

// ── The fleet's state ─────────────────────────────────────────────────────────

public sealed class FleetData
{
    public string Version { get; set; } = "";
    public List<string> Models { get; set; } = [];
    public List<Account> Accounts { get; set; } = [];
    public List<string> EnrollmentTokens { get; set; } = [];
}

public sealed class Account
{
    public string Email { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Region { get; set; } = "";
}

/// <summary>The data folder, the certificate authority and the tunnel key of one stand-in run.</summary>
public sealed class Fleet
{
    private static readonly JsonSerializerOptions JsonOptions =
        new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, WriteIndented = true };

    private readonly string _dataDir;
    private readonly object _gate = new();
    private readonly X509Certificate2 _ca;
    private readonly string _wgPublicKey;
    private readonly ConcurrentDictionary<string, object> _descriptions = new();
    private int _nodes;

    public FleetData Data { get; }

    public Fleet(string dataDir)
    {
        _dataDir = dataDir;
        Data = JsonSerializer.Deserialize<FleetData>(File.ReadAllText(Path.Combine(dataDir, "fleet.json")), JsonOptions)
               ?? new FleetData();
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caReq = new CertificateRequest("CN=ZalriZo stand-in fleet CA", caKey, HashAlgorithmName.SHA256);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        _ca = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        _wgPublicKey = AutoCrypto.NewWireGuardKeyPair().pubB64;
    }

    // ── Accounts ──────────────────────────────────────────────────────────────

    /// <summary>The account whose user name or e-mail is <paramref name="id"/> and whose password matches.</summary>
    public Account? FindAccount(string id, string password)
    {
        lock (_gate)
            return Data.Accounts.FirstOrDefault(a =>
                id != "" && password != "" && a.Password == password &&
                (a.Username.Equals(id, StringComparison.OrdinalIgnoreCase) || a.Email.Equals(id, StringComparison.OrdinalIgnoreCase)));
    }

    public bool IsListedToken(string token)
    {
        lock (_gate) return token != "" && Data.EnrollmentTokens.Contains(token);
    }

    /// <summary>Adds the account to fleet.json; returns why it can't be, or null.</summary>
    public string? Register(Account account, string token)
    {
        lock (_gate)
        {
            if (account.Email == "" || account.Username == "" || account.Password == "")
                return "e-mail, user name and password are required";
            if (token != "" && !Data.EnrollmentTokens.Contains(token))
                return "this enrollment token is not known";
            if (Data.Accounts.Any(a => a.Email.Equals(account.Email, StringComparison.OrdinalIgnoreCase)))
                return "this e-mail address is already registered";
            if (Data.Accounts.Any(a => a.Username.Equals(account.Username, StringComparison.OrdinalIgnoreCase)))
                return "this user name is taken";
            Data.Accounts.Add(account);
            File.WriteAllText(Path.Combine(_dataDir, "fleet.json"), JsonSerializer.Serialize(Data, JsonOptions));
            return null;
        }
    }

    /// <summary>A new node for the account, with a certificate that this run's CA issues to it.</summary>
    public object Enroll(Account account, string wgPublicKey, string host)
    {
        var nodeId = Guid.NewGuid().ToString("N");
        var n = Interlocked.Increment(ref _nodes);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest($"CN={nodeId}", key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.2")], false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        using var cert = req.Create(_ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1), serial);
        return new
        {
            ok = true,
            node_id = nodeId,
            username = account.Username,
            email = account.Email,
            region = account.Region,
            hostname = "zalrizo-" + nodeId[..8],
            client_cert = cert.ExportCertificatePem(),
            client_key = key.ExportPkcs8PrivateKeyPem(),
            ca_cert = _ca.ExportCertificatePem(),
            system_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
            apps_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
            wg = new
            {
                address = $"10.77.{n / 250}.{n % 250 + 2}/32",
                endpoint = host + ":51820",
                listen_port = 51820,
                server_public_key = _wgPublicKey,
                public_key = wgPublicKey,
            },
            wg_enabled = wgPublicKey != "",
        };
    }

    // ── Media and logs ────────────────────────────────────────────────────────

    public string? MediaPath(string file)
    {
        var path = Path.Combine(_dataDir, "media", file);
        return Program.IsPlainName(file) && File.Exists(path) ? path : null;
    }

    /// <summary>
    /// The release description of a media file. It is computed from the file the first time it is
    /// asked for and then stays, as a published release does.
    /// </summary>
    public IResult Describe(string file)
    {
        if (MediaPath(file) is not { } path) return Results.NotFound(new { error = file + " is not published" });
        return Results.Json(_descriptions.GetOrAdd(file, _ =>
        {
            using var stream = File.OpenRead(path);
            return new
            {
                version = Data.Version,
                sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
                size_bytes = stream.Length,
                download_url = "/media/" + file,
            };
        }));
    }

    public void AppendLog(string session, IEnumerable<string> lines)
    {
        var dir = Path.Combine(_dataDir, "logs");
        lock (_gate)
        {
            Directory.CreateDirectory(dir);
            File.AppendAllLines(Path.Combine(dir, session + ".log"), lines);
        }
    }
}
