using System;
using System.IO;
using System.Text.Json;
using OutageLog.Core.Config;

namespace OutageLog.Core.Reporting;

/// <summary>
/// Who asks, and which company fronts the report. Saved as JSON in the
/// user profile file.
/// </summary>
public sealed class ReportProfile
{
    /// <summary>
    /// A missing file, unreadable file, malformed JSON or a literal JSON null all yield a default
    /// profile. Other exceptions still propagate.
    /// </summary>
    public static ReportProfile Load(string? path = null)
    {
        path ??= Paths.UserProfileFile;
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ReportProfile>(File.ReadAllText(path)) ?? new()
                : new ReportProfile();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new ReportProfile();
        }
    }

    public void Save(string? path = null)
    {
        path ??= Paths.UserProfileFile;
        // The folder is created so the first save works on a fresh profile.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The whole file is rewritten each time; there is no merging with what was there.
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The person who asks for the report.</summary>
    public string CustomerName { get; set; } = "";
    /// <summary>Who they asked to fix it.</summary>
    public string ProviderName { get; set; } = "";
    /// <summary>
    /// An empty string here and in the fields below means the line is left out of the report.
    /// </summary>
    public string AccountNumber { get; set; } = "";
    public string Notes { get; set; } = "";

    // The vendor stamp, used only on branded reports.
    public string CompanyName { get; set; } = "";
    /// <summary>
    /// The path is checked only when a branded report is built; it is not checked on save.
    /// </summary>
    public string LogoPath { get; set; } = "";
}
