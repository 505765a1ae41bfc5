using System.Reflection;

using Serilog;
using Serilog.Events;

using Serilog.Debugging;
using Serilog.Sinks.AutoTicket;

using OutageLog.Core.Config;
using System.Linq;



namespace OutageLog.Core.Logging;

/// <summary>
/// Error reports go out only when a key with the project prefix is found. Any failure leaves
/// logging as it was.
/// </summary>
public static class AutoTicketLogging
{
    /// <summary>
    /// The environment variable that can take the place of the key baked into the
    /// release.
    /// </summary>
    public const string KeyEnvironmentVariable = "OUTAGELOG_AUTOTICKET_KEY";

    /// <summary>
    /// The assembly-metadata name that the release builds stamp the project key
    /// into at compile time (read back as the key).
    /// </summary>
    public const string KeyMetadataName = "AutoTicketIngestKey";

    /// <summary>The environment every report from this release is labelled with.</summary>
    public const string EnvironmentName = "customer";

    internal const string KeyPrefix = "at_";

    /// <summary>
    /// Adds the AutoTicket sink, or nothing at all when there is no key to use — the sink
    /// can never take the tool down with it.
    /// </summary>
    public static LoggerConfiguration AddAutoTicket(
        this LoggerConfiguration configuration, string appName, string appVersion)
    {
        try
        {
            // Whether the sink was added is not needed here, so the flag is discarded.
            _ = AddAutoTicket(configuration, appName, appVersion,
                EmbeddedKey(), TestKeyOverride(),
                null, out _);
            return configuration;
        }
        catch (Exception ex) // a logging sink that cannot come up must never take the tool down with it
        {
            Report(ex);
            return configuration;
        }
    }

    /// <param name="embeddedKey">The key baked into the release, or null.</param>
    /// <param name="environmentKey">The key overriding it for this process, or null.</param>
    /// <param name="extraOptions">A place to set anything else on the sink's options.</param>
    /// <param name="added">True when error reports are now being sent.</param>
    public static LoggerConfiguration AddAutoTicket(
        LoggerConfiguration configuration,
        string appName, string appVersion,
        string? embeddedKey, string? environmentKey,
        Action<AutoTicketSinkOptions>? extraOptions,
        out bool added)
    {
        added = false;
        try
        {
            // The override is checked first. A blank or malformed override falls back to the
            // embedded key.
            var key = ResolveKey(embeddedKey, environmentKey);
            // No usable key means no sink, with added left false.
            if (key is null)
                return configuration;

            configuration.WriteTo.AutoTicket(key, options =>
            {
                options.AppName = appName;
                options.AppVersion = appVersion;
                options.Environment = EnvironmentName;
                options.IncludeProperties = false;
                extraOptions?.Invoke(options);
            }, LogEventLevel.Error);
            added = true;
            return configuration;
        }
        catch (Exception ex) // a key in the wrong shape is a release problem, not something to crash over
        {
            added = false;
            Report(ex);
            return configuration;
        }
    }

    // Test builds may use an alternate key for their own ingest, and releases never set it.
    public static string? TestKeyOverride()
        => null;

    /// <summary>
    /// The key to actually use: the override wins over the baked one, and a
    /// value that is not a project key (wrong prefix, or too short to be one) is treated
    /// as no key at all.
    /// </summary>
    public static string? ResolveKey(string? embeddedKey, string? environmentKey)
        => Normalize(environmentKey) ?? Normalize(embeddedKey);

    public static string? Normalize(string? key)
    {
        var trimmed = key?.Trim();
        // Length above 3 means at least one character after the prefix: "at_x" passes and "at_"
        // fails. Surrounding whitespace is removed first.
        return trimmed is { Length: > 3 } && trimmed.StartsWith(KeyPrefix, StringComparison.Ordinal)
            ? trimmed
            : null;
    }

    /// <summary>
    /// Three parts, such as "1.2.3". With no entry assembly or version, this returns "0.0.0".
    /// </summary>
    public static string CurrentVersion()
        => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The key the release build baked into this assembly. Builds without such
    /// assembly metadata get null and no reports rather than a guessed key.
    /// </summary>
    public static string? EmbeddedKey()
        => typeof(AutoTicketLogging).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, KeyMetadataName, StringComparison.Ordinal))
            ?.Value;

    static void Report(Exception ex)
    {
        try
        {
            // Only the exception type name is written. SelfLog output appears only when a SelfLog
            // listener is enabled.
            SelfLog.WriteLine("OutageLog: AutoTicket error reports are off ({0})",
                ex.GetType().Name);
        }
        catch
        {
            // There is nowhere safe left to report a problem with reporting. Dropping it is the point.
        }
    }
}
