using System.IO;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalriZo.Installer.Services;

/// <summary>
/// The whole of the simple install as the app sees it. The computer signs in by itself. The
/// *operating system* image is then downloaded by itself. So are the RECOVERY image
/// (`recovery.img.gz`) and the recovery kernel (`vmlinuz.recovery`), straight off the same server.
///
/// Everything gathered is laid out as a bundle directory. It holds image\image.json and the image
/// parts, payload\recovery.json with the recovery image, and payload\recovery-kernel.json with the
/// recovery kernel. Credentials go under creds\, and install.json sits beside them. This class
/// does not write the bundle to a disk.
/// </summary>
public sealed class AutoInstall
{
    /// <summary>The one ZalriZo fleet endpoint; the ZALRIZO_FLEET_URL setting points it elsewhere.</summary>
    public static readonly string FleetBaseUrl =
        Environment.GetEnvironmentVariable("ZALRIZO_FLEET_URL") ?? "https://os.fleet.example";

    /// <summary>1 GiB - the size of each part the system image is stored in.</summary>
    private const long PartBytes = 1024L * 1024 * 1024;

    private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
    {
        BaseAddress = new Uri(FleetBaseUrl),
        Timeout = Timeout.InfiniteTimeSpan,   // per-request cancellation is used instead
    };

    /// <summary>The directory the installer assembles.</summary>
    public string BundleDir { get; }

    public string NodeId { get; private set; } = "";
    public string Username { get; private set; } = "";
    /// <summary>The version the downloaded system image describes itself as.</summary>
    public string ImageVersion { get; private set; } = "";

    public AutoInstall(string bundleDir) => BundleDir = bundleDir;

    // ------------------------------------------------------------------------------ credential check

    /// <summary>
    /// Checks an email/username + password without changing anything at ZalriZo. It does this by
    /// asking for the supported-models list, which needs exactly those credentials. Returns null
    /// when they are right; otherwise it returns the message to show.
    /// </summary>
    public static async Task<string?> CheckCredentialsAsync(string identifier, string password)
    {
        try
        {
            // The identifier goes out as both username and email, so the server can match it
            // either way without the client deciding which one the user typed.
            var body = new { username = identifier, email = identifier, password };
            var json = JsonSerializer.Serialize(body);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var resp = await Http.PostAsync("/api/fleet/install/supported-models",
                new StringContent(json, Encoding.UTF8, "application/json"), cts.Token).ConfigureAwait(false);
            // Any 2xx answer counts as valid credentials. The response body is never read.
            if (resp.IsSuccessStatusCode) return null;
            if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                return "That email/username and password do not match a ZalriZo account.";
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                return "Too many attempts. Wait a few minutes and try again.";
            return $"The ZalriZo server answered with an error ({(int)resp.StatusCode}). Try again in a moment.";
        }
        catch (Exception e)
        {
            // Every exception lands here, including the 30-second timeout surfacing as a
            // cancellation. The user only sees the generic reachability message.
            RemoteLogger.Log("[auto] credential check failed: " + e.Message);
            return "Could not reach ZalriZo (os.fleet.example). Check the internet connection and try again.";
        }
    }

    // ------------------------------------------------------------------------------------ enrollment

    /// <summary>
    /// Takes the node id and user name from a bundle that has already been prepared
    /// (creds\node.json). Nothing is sent to the server.
    /// </summary>
    public Task AdoptAsync()
    {
        // A missing or unparsable node.json throws straight to the caller. A missing or non-string
        // field becomes "" through Str.
        var node = JsonDocument.Parse(File.ReadAllText(Path.Combine(BundleDir, "creds", "node.json"))).RootElement;
        NodeId = Str(node, "node_id");
        Username = Str(node, "username");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Signs the computer in to ZalriZo. It generates a WireGuard key pair and posts the
    /// credentials and the public key to /api/fleet/login-enroll. It then lays the returned
    /// material out as the credential bundle: node.crt, node.key, ca.crt, system_token.enc,
    /// apps_token.enc, node.json, data.key, data.salt and the wg\ files.
    /// </summary>
    /// <param name="softwareProfile">The installer's package profile, recorded in install.json as
    /// software_profile.</param>
    public async Task EnrollAndWriteAsync(string identifier, string password, int freezeGb, string softwareProfile,
                                          string appVersion)
    {
        // This deletes any earlier bundle, including an already downloaded image\. Reuse in
        // DownloadInPartsAsync therefore never survives a fresh enrollment.
        if (Directory.Exists(BundleDir)) Directory.Delete(BundleDir, true);
        var creds = Path.Combine(BundleDir, "creds");
        Directory.CreateDirectory(Path.Combine(creds, "wg"));

        // The key pair is generated locally and only the public half is sent. The private half is
        // written to wg\wg-privkey further down.
        var (wgPriv, wgPub) = AutoCrypto.NewWireGuardKeyPair();

        var body = new
        {
            username = identifier,
            password,
            serial_number = MachineSerial(),
            target = "stable",
            wg_public_key = wgPub,
        };
        var json = JsonSerializer.Serialize(body);
        JsonElement root;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var resp = await Http.PostAsync("/api/fleet/login-enroll",
                new StringContent(json, Encoding.UTF8, "application/json"), cts.Token).ConfigureAwait(false);
            var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // An empty body is parsed as "{}", so the failure branch can still report the HTTP
            // status code. Clone keeps the element usable after its JsonDocument is disposed.
            using (var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw)) root = doc.RootElement.Clone();
            if (!resp.IsSuccessStatusCode || !root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            {
                // GetString throws if "error" is present but not a string. That exception is then
                // reported through the generic "Could not register" path.
                var error = root.TryGetProperty("error", out var e) ? e.GetString() : null;
                throw new Failure("ZalriZo did not accept the sign-in: " + (error ?? $"error {(int)resp.StatusCode}") + ".");
            }
        }
        catch (Failure) { throw; }
        catch (Exception e)
        {
            // Timeouts, network errors and malformed JSON all end up here. Failures thrown above
            // are rethrown unchanged by the preceding catch.
            throw new Failure("Could not register this computer with ZalriZo (" + e.Message + "). Check the internet connection and try again.");
        }

        string Get(string name)
        {
            return root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        }
        var clientCert = Get("client_cert");
        // These five fields are required. ca_cert, region, hostname, username and shadow_hash may
        // be missing and are then written or used as "".
        if (clientCert == "" || Get("client_key") == "" || Get("system_token") == "" || Get("apps_token") == "" || Get("node_id") == "")
            throw new Failure("ZalriZo registered this computer but did not send its keys. Try again in a moment.");

        NodeId = Get("node_id");
        Username = Get("username");

        // Every text credential is written with LF line endings and UTF-8 without a BOM.
        void WriteText(string name, string text) => File.WriteAllText(Path.Combine(creds, name), text.Replace("\r\n", "\n"),
                                                            new UTF8Encoding(false));
        WriteText("node.crt", clientCert);
        WriteText("node.key", Get("client_key"));
        WriteText("ca.crt", Get("ca_cert"));
        WriteText("system_token.enc", Get("system_token"));
        WriteText("apps_token.enc", Get("apps_token"));
        WriteText("node.json", JsonSerializer.Serialize(new
        {
            node_id = NodeId,
            username = Username,
            region = Get("region"),
            fleet_url = FleetBaseUrl,
            hostname = Get("hostname"),
        }));
        var shadow = Get("shadow_hash");
        if (shadow != "") WriteText("shadow_hash", shadow);

        // Data-partition unlock artefacts.
        var (dataKey, saltHex) = AutoCrypto.DeriveDataKey(password, clientCert);
        // The derived key is stored as raw bytes. Only data.salt is text, as hex with a trailing
        // newline.
        File.WriteAllBytes(Path.Combine(creds, "data.key"), dataKey);
        WriteText("data.salt", saltHex + "\n");
        // This clears only the in-memory copy once data.key is on disk. The file itself is handled
        // by RemoveSecrets.
        CryptographicOperations.ZeroMemory(dataKey);

        // The tunnel keys, and the tunnel details the server returned.
        WriteText(Path.Combine("wg", "wg-privkey"), wgPriv + "\n");
        WriteText(Path.Combine("wg", "wg-pubkey"), wgPub + "\n");
        if (root.TryGetProperty("wg", out var wgObj) && wgObj.ValueKind == JsonValueKind.Object)
        {
            var state = new Dictionary<string, object?>();
            foreach (var p in wgObj.EnumerateObject())
            {
                // Numbers become double, so an integer port such as 51820 is serialized back as
                // 51820. Nested objects and arrays become null.
                state[p.Name] = p.Value.ValueKind switch
                {
                    JsonValueKind.String => p.Value.GetString(),
                    JsonValueKind.Number => p.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null,
                };
            }
            // This is set after copying the wg object, so the top-level wg_enabled always wins
            // over a key of the same name inside wg. It is false when absent or not literally
            // true.
            state["wg_enabled"] = root.TryGetProperty("wg_enabled", out var en) && en.ValueKind == JsonValueKind.True;
            WriteText(Path.Combine("wg", "wg-state.json"), JsonSerializer.Serialize(state));
        }

        // install.json sits beside creds\, not inside it. RemoveSecrets deletes it separately.
        File.WriteAllText(Path.Combine(BundleDir, "install.json"), JsonSerializer.Serialize(new
        {
            version = 1,
            installer = "windows-app " + appVersion,
            created_at_utc = DateTime.UtcNow.ToString("o"),
            freeze_gb = freezeGb,
            software_profile = softwareProfile,
            feature_selector = "stable",
            mode = "standard",
            username = Username,
            email = Get("email") is string em && em != "" ? em : (identifier.Contains('@') ? identifier.Trim() : ""),
            region = Get("region").Trim().ToUpperInvariant(),
            node_id = NodeId,
        }, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));

        RemoteLogger.Log($"[auto] enrolled node {NodeId} user {Username}; bundle at {BundleDir}");
    }

    static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    // -------------------------------------------------------------------------------------- download

    /// <summary>
    /// Downloads the system image for this node and lays it out in image\ as parts plus
    /// image.json. It then downloads the recovery image and the recovery kernel into payload\.
    /// Each download is checked against the sha256 the server describes.
    /// </summary>
    public async Task DownloadPayloadAsync(Action<string, long, long> progress, CancellationToken ct)
    {
        var imageDir = Path.Combine(BundleDir, "image");
        var payloadDir = Path.Combine(BundleDir, "payload");
        Directory.CreateDirectory(imageDir);
        Directory.CreateDirectory(payloadDir);

        // -------------------- the operating system image --------------------
        var image = await GetJsonAsync("/api/fleet/images/latest?node_id=" + Uri.EscapeDataString(NodeId), ct)
            .ConfigureAwait(false);
        var version = Str(image, "version");
        var imageSha = Str(image, "sha256");
        // A missing or non-integer size_bytes gives 0, which the check below rejects.
        var imageSize = image.TryGetProperty("size_bytes", out var sizeEl) && sizeEl.TryGetInt64(out var s) ? s : 0L;
        var imageUrl = Str(image, "download_url");
        if (version == "" || imageSha == "" || imageSize <= 0 || imageUrl == "")
            throw new Failure("The ZalriZo server did not describe the system image. Try again later.");
        // ImageVersion is set only once the description is complete, before the download succeeds.
        ImageVersion = version;

        var parts = await DownloadInPartsAsync(imageUrl, imageDir, "system.img.part", imageSize, imageSha,
            (d, t) => progress("Downloading ZalriZo " + version, d, t), ct).ConfigureAwait(false);
        File.WriteAllText(Path.Combine(imageDir, "image.json"), JsonSerializer.Serialize(new
        {
            version,
            sha256 = imageSha,
            size_bytes = imageSize,
            parts,
        }), new UTF8Encoding(false));

        // -------------------- the recovery image and kernel --------------------
        await DownloadDescribedAsync("/api/fleet/recovery/latest", payloadDir, "recovery.json", "recovery.img.gz",
            (d, t) => progress("Downloading the recovery image", d, t), ct).ConfigureAwait(false);
        await DownloadDescribedAsync("/api/fleet/recovery-kernel/latest", payloadDir, "recovery-kernel.json", "vmlinuz.recovery",
            (d, t) => progress("Downloading the recovery kernel", d, t), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A JSON artifact description and the file it describes, laid out together
    /// (<paramref name="jsonName"/> and <paramref name="fileName"/>). A description without
    /// version, sha256 or download_url is skipped.
    /// </summary>
    private async Task DownloadDescribedAsync(string latestPath, string dir, string jsonName, string fileName,
                                              Action<long, long> progress, CancellationToken ct)
    {
        var meta = await GetJsonAsync(latestPath, ct).ConfigureAwait(false);
        var sha = Str(meta, "sha256");
        var url = Str(meta, "download_url");
        if (Str(meta, "version") == "" || sha == "" || url == "")
        {
            RemoteLogger.Log("[auto] " + latestPath + " gave no usable description - skipped");
            return;
        }
        var dest = Path.Combine(dir, fileName);
        using (var resp = await Http.GetAsync(Abs(url), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            // Without a Content-Length header the total is reported as 0 while done keeps growing.
            var total = resp.Content.Headers.ContentLength ?? 0;
            await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
            var buf = new byte[1024 * 1024];
            long done = 0, r;
            while ((r = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, (int)r), ct).ConfigureAwait(false);
                done += r;
                progress(done, total);
            }
        }
        // Hashing happens after the whole file is written. A mismatching file is deleted, so a
        // recovery file left on disk has always passed its checksum.
        if (!string.Equals(FleetApiService.ComputeSha256(dest), sha, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(dest);
            throw new Failure("The download of " + fileName + " was damaged (checksum does not match). Try again.");
        }
        // The description is written only after verification. The presence of recovery.json
        // therefore implies a verified recovery.img.gz beside it.
        File.WriteAllText(Path.Combine(dir, jsonName), meta.GetRawText(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Downloads the system image into parts of <see cref="PartBytes"/> named
    /// <paramref name="prefix"/>00, <paramref name="prefix"/>01, and so on. It hashes the image as
    /// it arrives. An image of the wrong length or sha256 is refused and its parts are removed.
    /// A complete set already described by image.json is reused.
    /// </summary>
    private static async Task<List<string>> DownloadInPartsAsync(string url, string dir, string prefix, long size, string sha256,
                                                                 Action<long, long> progress, CancellationToken ct)
    {
        // Only a complete, matching set is reused; anything else is removed and downloaded again.
        var desc = Path.Combine(dir, "image.json");
        // A leftover image.json is trusted only when its sha256 matches and the listed parts add
        // up to exactly size bytes.
        if (File.Exists(desc))
        {
            try
            {
                var existing = JsonDocument.Parse(File.ReadAllText(desc)).RootElement;
                // A missing "parts" array or a non-string entry throws, and the catch below treats
                // that as "start again".
                var parts = existing.GetProperty("parts").EnumerateArray().Select(p => p.GetString() ?? "").ToList();
                if (string.Equals(Str(existing, "sha256"), sha256, StringComparison.OrdinalIgnoreCase)
                    && parts.Count > 0 && parts.Sum(p => File.Exists(Path.Combine(dir, p))
                        ? new FileInfo(Path.Combine(dir, p)).Length : -1L) == size)
                {
                    // Reuse reports the download as already complete. The parts are not rehashed.
                    progress(size, size);
                    return parts;
                }
            }
            catch { /* a description we do not recognise - start again */ }
        }
        // This clears every file in image\, image.json included, so a stale description can never
        // point at new parts.
        foreach (var f in Directory.EnumerateFiles(dir)) File.Delete(f);

        var newParts = new List<string>();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (var resp = await Http.GetAsync(Abs(url), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var buf = new byte[1024 * 1024];
            long done = 0, r;
            FileStream? dst = null;
            long inPart = 0;
            try
            {
                while ((r = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    // The hash covers the stream as received, before it is split. The final digest
                    // is therefore for the whole image, not per part.
                    hash.AppendData(buf, 0, (int)r);
                    var off = 0;
                    while (off < r)
                    {
                        // A new part opens lazily on the first byte that does not fit. An image of
                        // exactly 2 GiB gives two parts, not a third empty one.
                        if (dst is null || inPart >= PartBytes)
                        {
                            if (dst is not null) await dst.DisposeAsync().ConfigureAwait(false);
                            // Names are zero-padded to two digits: 00, 01, 02. A 2.5 GiB image
                            // gives three parts, and the last holds 0.5 GiB.
                            var name = $"{prefix}{newParts.Count:D2}";
                            newParts.Add(name);
                            dst = new FileStream(Path.Combine(dir, name), FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
                            inPart = 0;
                        }
                        // A 1 MiB read that crosses a boundary is split. For example, with 256 KiB
                        // left in the part, 256 KiB goes there and 768 KiB starts the next part.
                        var take = (int)Math.Min(r - off, PartBytes - inPart);
                        await dst.WriteAsync(buf.AsMemory(off, take), ct).ConfigureAwait(false);
                        off += take;
                        inPart += take;
                    }
                    done += r;
                    // Progress is always measured against the described size, not against any
                    // Content-Length.
                    progress(done, size);
                }
            }
            finally
            {
                if (dst is not null) await dst.DisposeAsync().ConfigureAwait(false);
            }
            // A short stream is refused here before hashing. The parts written so far stay on disk
            // until the next attempt clears the directory.
            if (done != size) throw new Failure("The download of ZalriZo stopped early. Check the internet connection and try again.");
        }
        // Convert.ToHexString gives uppercase hex, so the comparison ignores case to accept a
        // lowercase sha256 from the server.
        if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), sha256, StringComparison.OrdinalIgnoreCase))
        {
            // On mismatch, every file in image\ is removed, so nothing half-valid can be reused
            // later.
            foreach (var f in Directory.EnumerateFiles(dir)) File.Delete(f);
            throw new Failure("The download of ZalriZo was damaged (checksum does not match). Try again.");
        }
        return newParts;
    }

    /// <summary>Total bytes the assembled bundle occupies.</summary>
    public long BundleBytes()
    {
        // A missing bundle counts as 0 bytes rather than throwing.
        if (!Directory.Exists(BundleDir)) return 0;
        return Directory.EnumerateFiles(BundleDir, "*", SearchOption.AllDirectories)
                        .Sum(f => new FileInfo(f).Length);
    }

    /// <summary>The machine's serial number, cleaned of placeholder values.</summary>
    public static string MachineSerial()
    {
        // Three WMI sources in turn; values that are only firmware placeholders are skipped.
        var junk = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "", "unknown", "default string", "to be filled by o.e.m.", "to be filled by o.e.m",
            "not specified", "not available", "none", "system serial number", "0", "00000000", "0123456789",
            "system product name", "system manufacturer", "chassis serial number", "base board serial number" };
        // The order is BIOS, then baseboard, then enclosure. The first acceptable value found
        // wins.
        var sources = new[] { ("Win32_BIOS", "SerialNumber"), ("Win32_BaseBoard", "SerialNumber"), ("Win32_SystemEnclosure", "SerialNumber") };
        foreach (var (cls, prop) in sources)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls);
                foreach (var o in searcher.Get())
                {
                    // A null property becomes "" and is skipped as a placeholder. Surrounding
                    // whitespace is trimmed before the placeholder check.
                    var v = (o[prop]?.ToString() ?? "").Trim();
                    if (!junk.Contains(v)) return v;
                }
            }
            catch { /* WMI may be unavailable; the next source, then the stable fallback */ }
        }
        // "UNKNOWN" is returned when all three sources fail or give only placeholders. Every such
        // machine sends the same serial.
        return "UNKNOWN";
    }

    // -------------------------------------------------------------------------------- clean up

    /// <summary>
    /// Removes the credentials this client wrote into the bundle: creds\ and install.json.
    /// A failure to remove is logged, never thrown.
    /// </summary>
    public void RemoveSecrets()
    {
        try
        {
            var creds = Path.Combine(BundleDir, "creds");
            if (!Directory.Exists(creds)) return;
            // Each file is overwritten with zeros before it is deleted, so the device key does
            // not linger on disk after the run.
            foreach (var f in Directory.EnumerateFiles(creds, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var len = new FileInfo(f).Length;
                    // Opening with FileMode.Open and writing from position 0 overwrites the
                    // existing bytes in place without changing the length.
                    using (var fs = new FileStream(f, FileMode.Open, FileAccess.Write))
                    {
                        // The zero buffer is the full file size, allocated in one piece. The
                        // credential files written above are small.
                        fs.Write(new byte[len]);
                        fs.Flush(flushToDisk: true);
                    }
                    File.Delete(f);
                }
                catch { /* an unwritable/locked file is still removed with the tree below */ }
            }
            // This removes the wg\ subdirectory and any file whose overwrite or delete failed
            // above.
            Directory.Delete(creds, true);
            var installJson = Path.Combine(BundleDir, "install.json");
            // install.json is deleted only after creds\ has gone. If the creds\ removal throws,
            // install.json stays and the error is only logged.
            if (File.Exists(installJson)) File.Delete(installJson);
        }
        catch (Exception e)
        {
            RemoteLogger.Log("[auto] secret clean-up: " + e.Message);
        }
    }

    public sealed class Failure : Exception
    {
        public Failure(string message) : base(message) { }
    }

    // ------------------------------------------------------------------------ helpers

    /// <summary>GET a ZalriZo JSON endpoint and parse it.</summary>
    private static async Task<JsonElement> GetJsonAsync(string path, CancellationToken ct)
    {
        try
        {
            // The 60-second limit is linked to the caller's token, so either one cancels the
            // request.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(60));
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(path, cts.Token).ConfigureAwait(false));
            return doc.RootElement.Clone();
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A cancellation requested by the caller passes through as OperationCanceledException.
            // Only the internal timeout, network and parse errors become a Failure.
            throw new Failure("Could not reach ZalriZo (" + e.Message + "). Check the internet connection and try again.");
        }
    }

    /// <summary>An absolute URL as given, or a relative one resolved against the fleet base URL.</summary>
    private static Uri Abs(string url)
        => url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? new Uri(url) : new Uri(new Uri(FleetBaseUrl), url);
}
