/*
 * Talks to the fleet server over HTTP: enrolls the machine, checks enrollment tokens, looks up the
 * latest image, recovery, installer and kernel builds, and downloads and hashes files. Instance
 * methods share one long-timeout HttpClient rooted at FleetBaseUrl, while the static token check
 * builds its own short-timeout client through CreateHttpClient. Both enrollment paths attach the
 * WMI machine serial and the parsed hardware profile, then hand off to PostEnrollAsync, which
 * turns server and parsing failures into an EnrollResult instead of throwing. The lookup methods
 * return null on any failure.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalriZo.Installer.Services;

public class FleetApiService
{
    /// <summary>
    /// Every instance call goes through this base address. Relative download paths are also joined
    /// to it, and it is recorded in the NodeJson returned on enrollment. The ZALRIZO_FLEET_URL
    /// setting points it elsewhere.
    /// </summary>
    private static readonly string FleetBaseUrl =
        Environment.GetEnvironmentVariable("ZALRIZO_FLEET_URL") ?? "https://fleet.example";
    private readonly HttpClient _http;

    public FleetApiService()
    {
        // new Uri throws UriFormatException if ZALRIZO_FLEET_URL is not an absolute URI, so a bad
        // setting fails as soon as the service is constructed.
        _http = new HttpClient(new HttpClientHandler())
        {
            BaseAddress = new Uri(FleetBaseUrl),
            Timeout     = TimeSpan.FromMinutes(5),
        };
    }

    public async Task<EnrollResult> EnrollAsync(
        string email, string username, string password,
        string region, string hardwareProfile,
        string enrollmentToken = "")
    {
        // hardwareProfile must be JSON text; parsing it into a JsonElement embeds it as a nested
        // object in the payload rather than as an escaped string. Invalid JSON throws
        // JsonException here, before PostEnrollAsync's catch, so it reaches the caller instead of
        // becoming a failed EnrollResult.
        var hw = JsonSerializer.Deserialize<JsonElement>(hardwareProfile);
        // Anonymous-type member names are serialized as written, so these snake_case names are the
        // wire field names; an omitted token goes out as an empty string.
        var payload = new
        {
            email            = email,
            username         = username,
            password         = password,
            region           = region,
            serial           = GetMachineSerial(),
            hardware_profile = hw,
            enrollment_token = enrollmentToken,
        };
        return await PostEnrollAsync("/api/fleet/enroll", payload);
    }

    // ── enrollment-token validation ─────────────────────────────────
    //
    // POST /api/fleet/enroll-token-validate { token } → { ok: true } | { ok: false, error }
    //
    // Errors are returned as (Valid=false, Error) rather than thrown.
    /// <summary>
    /// Validate an enrollment token against the fleet without enrolling.
    /// </summary>
    public static async Task<(bool Valid, string Error)> ValidateTokenAsync(string token)
    {
        // The client is disposed when the method returns; this line sits outside the try, so a
        // malformed ZALRIZO_FLEET_URL throws to the caller instead of returning a tuple.
        using var http = CreateHttpClient();
        try
        {
            var payload = JsonSerializer.Serialize(new { token });
            var content = new StringContent(payload, Encoding.UTF8, "application/json");
            var response = await http.PostAsync("/api/fleet/enroll-token-validate", content);
            // The status code is not checked: the body is parsed for ok either way, and a non-JSON
            // body throws JsonException, which the general catch turns into its message.
            var body     = await response.Content.ReadAsStringAsync();
            using var doc  = JsonDocument.Parse(body);
            // A missing ok counts as rejection; a non-boolean ok makes GetBoolean throw into the
            // general catch.
            var ok = doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
            var err = doc.RootElement.TryGetProperty("error", out var errEl) ? errEl.GetString() ?? "" : "";
            // Example: {"ok":false} with no error yields (false, "unknown"), while
            // {"ok":true,"error":"x"} still yields (true, "").
            return ok ? (true, "") : (false, string.IsNullOrEmpty(err) ? "unknown" : err);
        }
        catch (HttpRequestException ex)
        {
            // A network failure is reported apart from a rejected token.
            return (false, $"could not reach fleet ({ex.Message})");
        }
        catch (Exception ex)
        {
            // Timeouts land here too, since they surface as TaskCanceledException rather than
            // HttpRequestException, and report only the exception message.
            return (false, ex.Message);
        }
    }

    // Shared factory for short interactive calls: 15s timeout.
    public static HttpClient CreateHttpClient()
    {
        // Each call returns a new client that the caller owns and must dispose, as
        // ValidateTokenAsync does with using.
        return new HttpClient(new HttpClientHandler())
        {
            BaseAddress = new Uri(FleetBaseUrl),
            Timeout     = TimeSpan.FromSeconds(15),
        };
    }

    /// <summary>
    /// Sends only credentials, serial and hardware profile; unlike EnrollAsync there is no
    /// username, region or token, so any username comes back from the server through
    /// PostEnrollAsync. As in EnrollAsync, invalid hardwareProfile JSON throws before the request
    /// is made.
    /// </summary>
    public async Task<EnrollResult> LoginEnrollAsync(string email, string password, string hardwareProfile)
    {
        var hw = JsonSerializer.Deserialize<JsonElement>(hardwareProfile);
        var payload = new
        {
            email            = email,
            password         = password,
            serial           = GetMachineSerial(),
            hardware_profile = hw,
        };
        return await PostEnrollAsync("/api/fleet/login-enroll", payload);
    }

    /// <summary>
    /// Failures come out in three tiers: a non-2xx status reports the body's error or text such as
    /// "HTTP 503", a 2xx body without ok:true reports its error or "Enrollment failed", and any
    /// exception, including a missing required field, becomes Success=false with the exception
    /// message.
    /// </summary>
    private async Task<EnrollResult> PostEnrollAsync(string endpoint, object body)
    {
        try
        {
            var content  = new StringContent(
                JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(endpoint, content);
            var json     = await response.Content.ReadAsStringAsync();

            // Error bodies need not be JSON; TryExtractError then returns null and the numeric
            // status code is reported instead.
            if (!response.IsSuccessStatusCode)
            {
                var err = TryExtractError(json) ?? $"HTTP {(int)response.StatusCode}";
                return new EnrollResult { Success = false, Error = err };
            }

            using var doc = JsonDocument.Parse(json);
            var root   = doc.RootElement;
            // ok must be present and true; an error property that is JSON null gives "Unknown
            // error".
            if (!root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            {
                return new EnrollResult
                {
                    Success = false,
                    Error = root.TryGetProperty("error", out var errEl)
                        ? errEl.GetString() ?? "Unknown error" : "Enrollment failed"
                };
            }

            // node_id, system_token, apps_token, client_cert, client_key and ca_cert are required:
            // GetProperty throws KeyNotFoundException when one is absent, and the catch below
            // turns that into a failed result.
            var nodeIdEl = root.GetProperty("node_id");
            // NodeJson is built locally, not copied from the response: it records the node id, the
            // base URL this client used and the UTC enrollment time in round-trip "O" format.
            var nodeJson = JsonSerializer.Serialize(new
            {
                node_id    = nodeIdEl.GetString(),
                api_url    = FleetBaseUrl,
                enrolled_at = DateTime.UtcNow.ToString("O"),
            });

            // username and shadow_hash are optional and default to empty strings.
            var username = root.TryGetProperty("username", out var unEl)
                ? unEl.GetString() ?? "" : "";

            return new EnrollResult
            {
                Success      = true,
                NodeId       = nodeIdEl.GetString() ?? "",
                Username     = username,
                SystemToken  = root.GetProperty("system_token").GetString() ?? "",
                AppsToken    = root.GetProperty("apps_token").GetString() ?? "",
                ClientCert   = root.GetProperty("client_cert").GetString() ?? "",
                ClientKey    = root.GetProperty("client_key").GetString() ?? "",
                CaCert       = root.GetProperty("ca_cert").GetString() ?? "",
                ShadowHash   = root.TryGetProperty("shadow_hash", out var shEl)
                                   ? shEl.GetString() ?? "" : "",
                NodeJson     = nodeJson,
            };
        }
        catch (Exception ex)
        {
            return new EnrollResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// version, sha256 and download_url are required; a missing one, a non-2xx status
    /// (GetStringAsync throws) or unparsable JSON all yield null, while a missing size_bytes gives
    /// 0.
    /// </summary>
    public async Task<ImageInfo?> GetLatestImageAsync()
    {
        try
        {
            var json = await _http.GetStringAsync("/api/fleet/images/latest");
            using var doc  = JsonDocument.Parse(json);
            var root = doc.RootElement;
            return new ImageInfo
            {
                Version     = root.GetProperty("version").GetString() ?? "",
                Sha256      = root.GetProperty("sha256").GetString() ?? "",
                DownloadUrl = root.GetProperty("download_url").GetString() ?? "",
                SizeBytes   = root.TryGetProperty("size_bytes", out var szEl) ? szEl.GetInt64() : 0,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Works like GetLatestImageAsync except that sha256 is optional and becomes an empty string
    /// when absent.
    /// </summary>
    public async Task<ImageInfo?> GetLatestRecoveryAsync()
    {
        try
        {
            var json = await _http.GetStringAsync("/api/fleet/recovery/latest");
            using var doc  = JsonDocument.Parse(json);
            var root = doc.RootElement;
            return new ImageInfo
            {
                Version     = root.GetProperty("version").GetString() ?? "",
                Sha256      = root.TryGetProperty("sha256", out var shEl)
                                  ? shEl.GetString() ?? "" : "",
                DownloadUrl = root.GetProperty("download_url").GetString() ?? "",
                SizeBytes   = root.TryGetProperty("size_bytes", out var szEl) ? szEl.GetInt64() : 0,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// GET /api/fleet/installer/latest → { version, url, sha256, size_bytes }.
    /// Falls back to download_url when url is absent. Null when the request
    /// or parsing fails.
    /// </summary>
    public async Task<ImageInfo?> GetLatestIsoAsync()
    {
        try
        {
            var json = await _http.GetStringAsync("/api/fleet/installer/latest");
            using var doc  = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only version is required; with neither url nor download_url present, DownloadUrl is
            // an empty string.
            return new ImageInfo
            {
                Version     = root.GetProperty("version").GetString() ?? "",
                Sha256      = root.TryGetProperty("sha256", out var shEl)
                                  ? shEl.GetString() ?? "" : "",
                DownloadUrl = root.TryGetProperty("url", out var u)
                                  ? u.GetString() ?? ""
                                  : (root.TryGetProperty("download_url", out var du) ? du.GetString() ?? "" : ""),
                SizeBytes   = root.TryGetProperty("size_bytes", out var szEl) ? szEl.GetInt64() : 0,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// GET /api/fleet/kernel/latest → { version, sha256, size_bytes, download_url }.
    /// </summary>
    public async Task<ImageInfo?> GetLatestKernelAsync()
    {
        try
        {
            var json = await _http.GetStringAsync("/api/fleet/kernel/latest");
            using var doc  = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only version and download_url are required; a missing sha256 gives an empty string
            // and a missing size_bytes gives 0.
            return new ImageInfo
            {
                Version     = root.GetProperty("version").GetString() ?? "",
                Sha256      = root.TryGetProperty("sha256", out var shEl)
                                  ? shEl.GetString() ?? "" : "",
                DownloadUrl = root.GetProperty("download_url").GetString() ?? "",
                SizeBytes   = root.TryGetProperty("size_bytes", out var szEl) ? szEl.GetInt64() : 0,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Streams the response into destPath, creating or truncating the file, without holding the
    /// whole body in memory; ResponseHeadersRead returns once headers arrive so the body is read
    /// chunk by chunk. A non-2xx status throws HttpRequestException before the file is opened.
    /// </summary>
    public async Task DownloadFileAsync(string url, string destPath,
        Action<long, long>? onProgress = null)
    {
        // Paths not starting with "http" (which also covers https) are joined by string
        // concatenation, e.g. "/files/a.img" becomes FleetBaseUrl + "/files/a.img".
        if (!url.StartsWith("http")) url = FleetBaseUrl + url;

        using var response   = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // Without a Content-Length header the total is 0, so onProgress receives a total of 0 and
        // callers must not divide by it.
        var totalBytes       = response.Content.Headers.ContentLength ?? 0;
        await using var stream     = await response.Content.ReadAsStreamAsync();
        await using var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920);

        var buffer    = new byte[81920];
        var bytesRead = 0L;
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, read));
            bytesRead += read;
            // Reports the running total after each read of at most 81,920 bytes, e.g. reads of
            // 81,920 then 40,000 bytes report 81920 then 121920.
            onProgress?.Invoke(bytesRead, totalBytes);
        }
    }

    /// <summary>
    /// Hashes the file as a stream so large images are not loaded into memory; the 32-byte digest
    /// becomes 64 hex characters, lowered because ToHexString yields uppercase.
    /// </summary>
    public static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        var hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash).ToLower();
    }

    /// <summary>
    /// Takes the IdentifyingNumber of the first Win32_ComputerSystemProduct row; no rows, a null
    /// value or any WMI error yields "UNKNOWN", so enrollment still sends a serial field.
    /// </summary>
    private static string GetMachineSerial()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct");
            foreach (System.Management.ManagementObject obj in searcher.Get())
            {
                return obj["IdentifyingNumber"]?.ToString() ?? "UNKNOWN";
            }
        }
        catch { }
        return "UNKNOWN";
    }

    /// <summary>
    /// Null when the body is not JSON, has no error property, holds a JSON null error, or its error
    /// is not a string (GetString throws and is caught).
    /// </summary>
    private static string? TryExtractError(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("error", out var el) ? el.GetString() : null;
        }
        catch { return null; }
    }
}

// ── Supporting types ──────────────────────────────────────────────

public class EnrollResult
{
    /// <summary>
    /// PostEnrollAsync sets this true only after every required field parsed; when it is false only
    /// Error is filled and the other properties stay empty.
    /// </summary>
    public bool   Success     { get; set; }
    public string Error       { get; set; } = "";
    public string NodeId      { get; set; } = "";
    public string Username    { get; set; } = "";
    public string SystemToken { get; set; } = "";
    public string AppsToken   { get; set; } = "";
    public string ClientCert  { get; set; } = "";
    public string ClientKey   { get; set; } = "";
    public string CaCert      { get; set; } = "";
    public string ShadowHash  { get; set; } = "";
    /// <summary>
    /// Holds node_id, api_url and enrolled_at serialized by PostEnrollAsync, not the server's
    /// response body.
    /// </summary>
    public string NodeJson    { get; set; } = "";
}

/// <summary>
/// Filled by the four GetLatest methods; Sha256 and DownloadUrl may be empty strings when the
/// response omits them.
/// </summary>
public class ImageInfo
{
    public string Version     { get; set; } = "";
    public string Sha256      { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    /// <summary>
    /// 0 when the response has no size_bytes.
    /// </summary>
    public long   SizeBytes   { get; set; }
}
