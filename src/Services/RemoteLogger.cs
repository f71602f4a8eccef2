using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace ZalriZo.Installer.Services;

/// <summary>
/// The session log. Lines are stamped and queued, and a background loop sends them to the fleet
/// every few seconds, so ZalriZo support can follow a run. A failed send never throws into its
/// caller: its lines stay queued for the next send.
/// </summary>
public static class RemoteLogger
{
    private static readonly TimeSpan SendInterval = TimeSpan.FromSeconds(5);
    private static readonly ConcurrentQueue<string> Pending = new();
    private static readonly SemaphoreSlim SendLock = new(1, 1);
    private static CancellationTokenSource? _loop;
    private static Task? _loopTask;

    /// <summary>Made once per run. It goes onto script command lines, so it holds no space.</summary>
    public static string SessionId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>The assembly's version, passed unquoted to the server scripts.</summary>
    public static string AppVersion { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";

    // ── Logging ───────────────────────────────────────────────────────────────

    public static void Log(string message) =>
        Pending.Enqueue($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}Z {message}");

    public static void LogError(string message, Exception ex) =>
        Log($"ERROR {message}: {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}");

    // ── Sending ───────────────────────────────────────────────────────────────

    /// <summary>Starts the background loop that sends the queued lines; a second call does nothing.</summary>
    public static void Start()
    {
        if (_loop != null) return;
        var loop = new CancellationTokenSource();
        _loop = loop;
        _loopTask = Task.Run(async () =>
        {
            while (!loop.IsCancellationRequested)
            {
                try { await Task.Delay(SendInterval, loop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                await FlushAsync().ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Ends the loop and sends what is left. Every await leaves the caller's context, because App
    /// waits on this synchronously on the UI thread.
    /// </summary>
    public static async Task StopAsync()
    {
        var loop = _loop;
        _loop = null;
        if (loop != null)
        {
            loop.Cancel();
            if (_loopTask != null) await _loopTask.ConfigureAwait(false);
            loop.Dispose();
        }
        await FlushAsync().ConfigureAwait(false);
    }

    /// <summary>Sends the lines queued now. The lines leave the queue only once the fleet took them.</summary>
    public static async Task FlushAsync()
    {
        await SendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var lines = Pending.ToArray();
            if (lines.Length == 0) return;
            var json = JsonSerializer.Serialize(new { session_id = SessionId, app_version = AppVersion, lines });
            using var http = FleetApiService.CreateHttpClient();
            using var resp = await http.PostAsync("/api/fleet/install/logs",
                new StringContent(json, Encoding.UTF8, "application/json")).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return;
            // Only this method takes lines off the queue, under SendLock, so the first ones are
            // those just sent.
            for (int i = 0; i < lines.Length; i++) Pending.TryDequeue(out _);
        }
        catch
        {
            // The fleet is unreachable: the lines wait for the next send.
        }
        finally
        {
            SendLock.Release();
        }
    }
}
