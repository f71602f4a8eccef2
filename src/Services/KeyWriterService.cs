using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalriZo.Installer.Services;

/// <summary>
/// Turns a USB drive into a ZalriZo security key: the drive is wiped, formatted as ZZKEY, and
/// given zalrizo\security-key.json with a random secret sealed under the user's PIN.
/// </summary>
public static class KeyWriterService
{
    public class UsbDriveInfo
    {
        public int    DiskNumber { get; set; }
        public string Model      { get; set; } = "";
        public long   SizeGB     { get; set; }
    }

    // ── Drives ────────────────────────────────────────────────────────────────

    /// <summary>The removable or USB disks, as DiskPage offers them for a USB installer.</summary>
    public static List<UsbDriveInfo> GetUsbDrives() =>
        DiskService.GetPhysicalDisks()
            .Where(d => d.IsRemovable || d.BusType == "USB")
            .Select(d => new UsbDriveInfo { DiskNumber = d.DiskNumber, Model = d.Model, SizeGB = d.SizeGB })
            .ToList();

    // ── Writing the key ───────────────────────────────────────────────────────

    /// <summary>
    /// Wipes the disk, formats one FAT32 partition labelled ZZKEY and writes the key file on it.
    /// A failing diskpart throws with its output.
    /// </summary>
    public static async Task CreateSecurityKeyAsync(int diskNumber, string userId, string pin, string[] nodeIds,
                                                    string? apiKey, Action<string> onStatus, Action<int> onProgress)
    {
        onStatus("Looking for a free drive letter...");
        onProgress(5);
        var letter = DiskService.FindFreeDriveLetter()
                     ?? throw new InvalidOperationException("No free drive letter for the security key.");

        onStatus($"Erasing and formatting Disk {diskNumber}...");
        onProgress(10);
        // FAT32 is formatted only up to 32 GB by diskpart, so the partition stays small; the key
        // file needs a few kilobytes.
        var script = $"select disk {diskNumber}\nclean\ncreate partition primary size=1024\n" +
                     $"format fs=fat32 quick label=ZZKEY\nassign letter={letter}\n";
        var r = await DiskService.RunDiskpartAsync(script);
        if (!r.Success) throw new InvalidOperationException("diskpart failed: " + r.Error.Trim());
        RemoteLogger.Log($"[keywriter] Disk {diskNumber} formatted as {letter}:");

        onStatus("Sealing the key with your PIN...");
        onProgress(60);
        var json = await Task.Run(() => BuildKeyJson(userId, pin, nodeIds, apiKey));

        onStatus("Writing the security key...");
        onProgress(85);
        var dir = Path.Combine($"{letter}:\\", "zalrizo");
        Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(Path.Combine(dir, "security-key.json"), json, new UTF8Encoding(false));

        onStatus("Security key written");
        onProgress(100);
    }

    /// <summary>
    /// A fresh 32-byte secret sealed with AES-GCM under PBKDF2-SHA256(PIN, random 32-byte salt,
    /// AutoCrypto.DataKeyIterations).
    /// </summary>
    private static string BuildKeyJson(string userId, string pin, string[] nodeIds, string? apiKey)
    {
        var salt = RandomNumberGenerator.GetBytes(32);
        var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, AutoCrypto.DataKeyIterations,
                                            HashAlgorithmName.SHA256, 32);
        var secret = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var sealedSecret = new byte[secret.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        using (var aes = new AesGcm(key, tag.Length))
            aes.Encrypt(nonce, secret, sealedSecret, tag);
        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(secret);

        static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
        var doc = new Dictionary<string, object>
        {
            ["version"] = 1,
            ["user_id"] = userId,
            ["node_ids"] = nodeIds,
            ["created_at_utc"] = DateTime.UtcNow.ToString("o"),
            ["salt"] = Hex(salt),
            ["nonce"] = Hex(nonce),
            ["tag"] = Hex(tag),
            ["sealed_secret"] = Hex(sealedSecret),
        };
        if (!string.IsNullOrEmpty(apiKey)) doc["api_key"] = apiKey;
        return JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
    }
}
