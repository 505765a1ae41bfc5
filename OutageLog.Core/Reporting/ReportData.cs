/*
 * Holds every figure and list for one report period so PdfReport can render without querying
 * storage or detection. Times are kept in UTC and converted to Zone only for display through
 * Local, which marks the input as UTC so unspecified values are read as UTC.
 */
using System;
using System.Collections.Generic;
using OutageLog.Core.Detection;
using OutageLog.Core.Probing;
using OutageLog.Core.Storage;

namespace OutageLog.Core.Reporting;

/// <summary>One line of "likely place" totals.</summary>
public sealed record SourceSummary(FaultSource Source, int Count, double Seconds);

/// <summary>
/// A null AvgRttMs is printed as "-" in the by-day table.
/// </summary>
public sealed record DayRow(
    DateOnly Day,
    double MonitoredSeconds,
    double DownSeconds,
    int Outages,
    int Slowdowns,
    double? AvgRttMs);

/// <summary>
/// Everything the report needs, already computed so the renderer stays free
/// of storage and detection logic.
/// </summary>
public sealed class ReportData
{
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }
    public DateTime GeneratedUtc { get; set; }

    /// <summary>
    /// Defaults to the zone of the machine running the code.
    /// </summary>
    public TimeZoneInfo Zone { get; set; } = TimeZoneInfo.Local;

    public double PeriodSeconds { get; set; }
    public double MonitoredSeconds { get; set; }
    public double GapSeconds { get; set; }
    public double DownSeconds { get; set; }
    /// <summary>
    /// Null means there was not enough data to compute a percentage.
    /// </summary>
    public double? AvailabilityPercent { get; set; }
    public int OutageCount { get; set; }
    public double LongestOutageSeconds { get; set; }
    public int SlowdownCount { get; set; }
    public double SlowdownSeconds { get; set; }
    public double? AvgRttMs { get; set; }
    public int? MaxRttMs { get; set; }
    public double? AvgDnsMs { get; set; }

    /// <summary>
    /// The lists start empty, so the renderer can loop over them without null checks.
    /// </summary>
    public List<SourceSummary> OutageSources { get; set; } = new();
    public List<EventRecord> Events { get; set; } = new();
    public List<GapRecord> Gaps { get; set; } = new();
    public List<DayRow> Days { get; set; } = new();
    public List<string> Method { get; set; } = new();

    public ReportProfile Profile { get; set; } = new();
    /// <summary>
    /// Switches on the letterhead and the company footer.
    /// </summary>
    public bool Branded { get; set; }
    public string Version { get; set; } = "";
    public string ComputerName { get; set; } = "";

    /// <summary>Times are stored in UTC; the report shows them in Zone.</summary>
    public DateTime Local(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Zone);

    /// <summary>
    /// Decided from FromUtc only: a period that starts in winter and ends in summer shows the
    /// standard name.
    /// </summary>
    public string ZoneName =>
        Zone.IsDaylightSavingTime(Local(FromUtc)) ? Zone.DaylightName : Zone.StandardName;
}
