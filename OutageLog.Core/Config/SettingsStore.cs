using System.Text.Json;

namespace OutageLog.Core.Config;

/// <summary>Reads and writes <see cref="Paths.SettingsFile"/>; what comes back is always sanitized.</summary>
public static class SettingsStore
{
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>The saved settings, or the defaults when the file is missing or can't be read.</summary>
    public static AppSettings Load(string? path = null)
    {
        path ??= Paths.SettingsFile;
        try
        {
            if (File.Exists(path))
                return (JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new()).Sanitized();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning("The settings file could not be read ({Type}); the defaults are used", ex.GetType().Name);
        }
        return new AppSettings().Sanitized();
    }

    public static void Save(AppSettings settings, string? path = null)
    {
        path ??= Paths.SettingsFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings.Sanitized(), Options));
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>The settings for a loop that asks every round: the file is read again only when it changed.</summary>
public sealed class SettingsCache
{
    readonly string? _path;
    AppSettings? _settings;
    DateTime? _stamp;

    public SettingsCache(string? path = null) => _path = path;

    public AppSettings Get()
    {
        var path = _path ?? Paths.SettingsFile;
        DateTime? stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
        if (_settings is null || stamp != _stamp)
        {
            _settings = SettingsStore.Load(path);
            _stamp = stamp;
        }
        return _settings;
    }
}
