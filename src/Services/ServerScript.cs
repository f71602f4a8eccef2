using System.Diagnostics;
using System.IO;
using System.Text;

namespace ZalriZo.Installer.Services;

/// <summary>
/// Runs the install scripts that the fleet serves. Each script talks back in lines:
/// <c>PROGRESS: &lt;percent&gt; &lt;step&gt;</c>, <c>INFO: …</c>, <c>NOTICE: …</c> and
/// <c>USER: …</c> (what the user is shown when the script fails). Its exit code is the verdict.
/// </summary>
public static class ServerScript
{
    /// <summary>What a script run left behind.</summary>
    public sealed class Result
    {
        public int ExitCode { get; set; }
        public List<string> Infos { get; } = [];
        public List<string> Notices { get; } = [];
        public List<string> UserMessages { get; } = [];
    }

    // ── Download ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Fetches a script from the fleet into the temp folder's ZalriZo-Install and returns its
    /// path. Throws when the download fails.
    /// </summary>
    public static async Task<string> DownloadAsync(string name)
    {
        using var http = FleetApiService.CreateHttpClient();
        using var resp = await http.GetAsync("/api/fleet/install/scripts/" + Uri.EscapeDataString(name))
            .ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var dir = Path.Combine(Path.GetTempPath(), "ZalriZo-Install");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        await File.WriteAllBytesAsync(path, await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false))
            .ConfigureAwait(false);
        return path;
    }

    // ── Run ───────────────────────────────────────────────────────────────────

    /// <summary>
    /// The value as one command-line argument in double quotes. Quotes inside it, and backslashes
    /// before a quote or the end, are escaped as the Windows argument rules ask.
    /// </summary>
    public static string Q(string value)
    {
        var sb = new StringBuilder("\"");
        int backslashes = 0;
        foreach (var c in value)
        {
            if (c == '\\') { backslashes++; continue; }
            sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            sb.Append(c);
        }
        sb.Append('\\', backslashes * 2);
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Runs the script with Windows PowerShell, reading standard output and standard error at once
    /// so neither pipe blocks the other. Every line goes to <paramref name="onLine"/>; PROGRESS
    /// lines also go to <paramref name="onProgress"/>.
    /// </summary>
    public static async Task<Result> RunAsync(string scriptPath, string args, Action<string> onLine,
                                              Action<int, string>? onProgress)
    {
        var psi = new ProcessStartInfo
        {
            FileName               = "powershell.exe",
            Arguments              = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File {Q(scriptPath)} {args}",
            UseShellExecute        = false,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            CreateNoWindow         = true,
        };
        var result = new Result();
        var gate = new object();
        using var proc = Process.Start(psi)!;

        async Task Pump(StreamReader reader)
        {
            string? line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                lock (gate) Handle(line, result, onLine, onProgress);
            }
        }

        await Task.WhenAll(Pump(proc.StandardOutput), Pump(proc.StandardError)).ConfigureAwait(false);
        await proc.WaitForExitAsync().ConfigureAwait(false);
        result.ExitCode = proc.ExitCode;
        return result;
    }

    private static void Handle(string line, Result result, Action<string> onLine, Action<int, string>? onProgress)
    {
        onLine(line);
        if (line.StartsWith("PROGRESS: ", StringComparison.Ordinal))
        {
            var rest = line["PROGRESS: ".Length..].Trim();
            var space = rest.IndexOf(' ');
            var number = space < 0 ? rest : rest[..space];
            if (int.TryParse(number, out var pct))
                onProgress?.Invoke(pct, space < 0 ? "" : rest[(space + 1)..].Trim());
        }
        else if (line.StartsWith("INFO: ", StringComparison.Ordinal))
            result.Infos.Add(line["INFO: ".Length..].Trim());
        else if (line.StartsWith("NOTICE: ", StringComparison.Ordinal))
            result.Notices.Add(line["NOTICE: ".Length..].Trim());
        else if (line.StartsWith("USER: ", StringComparison.Ordinal))
            result.UserMessages.Add(line["USER: ".Length..].Trim());
    }
}
