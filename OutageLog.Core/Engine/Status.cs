/*
 * ServiceStatus is a snapshot of the monitoring service that is serialized as indented JSON to one
 * file. StatusFile.Write replaces that file through a temporary file and a move, ignoring
 * IOException. Read tries twice, 100 ms apart, and gives null when the file is missing or neither
 * attempt succeeds. IsServiceAlive treats a status as live only if it is not marked Stopped and
 * its heartbeat is under a fixed 90 seconds old, whatever IntervalSeconds says.
 */
using System.Text.Json;

namespace OutageLog.Core.Engine;

/// <summary>Live picture of the service; rewritten on every round (acts as heartbeat).</summary>
public sealed class ServiceStatus
{
    /// <summary>
    /// IsServiceAlive subtracts this from the caller's nowUtc, so both must be UTC.
    /// </summary>
    public DateTime HeartbeatUtc { get; set; }
    public bool Stopped { get; set; }
    public string Version { get; set; } = "";
    public int IntervalSeconds { get; set; }
    public string State { get; set; } = "";
    public DateTime StateSinceUtc { get; set; }
    public string Source { get; set; } = "";
    public string StateNote { get; set; } = "";
    public int? InternetRttMs { get; set; }
    public int? GatewayRttMs { get; set; }
    public int? DnsMs { get; set; }
    public int? HttpMs { get; set; }
    public int PingsOk { get; set; }
    public int PingsTotal { get; set; }
    public string AdapterName { get; set; } = "";
    public string GatewayAddress { get; set; } = "";
    public DateTime? OpenOutageStartUtc { get; set; }
    public string OpenOutageSource { get; set; } = "";
    public DateTime? OpenSlowdownStartUtc { get; set; }
    public long Rounds { get; set; }
    public string? Notice { get; set; }

    // Licensing — so the interface can label itself clearly without guessing.
    public string PlanName { get; set; } = "";
    public string LicenseText { get; set; } = "";
}

public static class StatusFile
{
    /// <summary>
    /// The same options are used for writing and reading; indentation has no effect on parsing.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static void Write(ServiceStatus status, string? path = null)
    {
        path ??= Config.Paths.StatusFile;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string tmp = path + ".tmp";
            // Only IOException is swallowed below. Other exceptions from this block, such as
            // denied access, reach the caller.
            File.WriteAllText(tmp, JsonSerializer.Serialize(status, Options));
            File.Move(tmp, path, overwrite: true);
        }
        catch (IOException)
        {
            // Best-effort: a locked status file must never kill the monitoring loop.
        }
    }

    public static ServiceStatus? Read(string? path = null)
    {
        path ??= Config.Paths.StatusFile;
        // Two attempts in total, for the moment when a reader catches the file mid-replace.
        for (int i = 0; i < 2; i++)
        {
            try
            {
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<ServiceStatus>(File.ReadAllText(path), Options)
                    : null;
            }
            catch (Exception e) when (e is JsonException or IOException)
            {
                // This blocks the calling thread for the pause.
                Thread.Sleep(100); // being rewritten right now
            }
        }
        // After two failed attempts the result looks the same as a missing file.
        return null;
    }

    /// <summary>Heartbeat fresher than roughly three check cycles — and not flagged stopped.</summary>
    public static bool IsServiceAlive(ServiceStatus? s, DateTime nowUtc) =>
        s != null && !s.Stopped && (nowUtc - s.HeartbeatUtc) < TimeSpan.FromSeconds(90);
}
