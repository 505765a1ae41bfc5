using System.Globalization;
using System.Text;
using OutageLog.Core.Detection;
using OutageLog.Core.Probing;

namespace OutageLog.Core.Reporting;

/// <summary>
/// CSV export: one row per interesting event (outage, slowdown and not-monitored window)
/// with local time, UTC, duration and likely cause. The file carries a UTF-8 BOM so Excel
/// opens it as UTF-8.
/// </summary>
public static class CsvReport
{
    public const string Header = "type,start_local,end_local,start_utc,end_utc,duration_seconds,likely_source,detail";

    public static string Build(ReportData d)
    {
        var sb = new StringBuilder();
        // CRLF line endings as RFC 4180 requires.
        sb.Append(Header).Append("\r\n");
        var rows = new List<(DateTime Start, string Line)>();
        foreach (var e in d.Events)
        {
            var end = e.EndUtc;
            // An event still open is measured up to the report end, and its end cells stay blank.
            var to = end ?? d.ToUtc;
            rows.Add((e.StartUtc, Row(e.Kind is EventKind.Outage ? "outage" : "slowdown",
                e.StartUtc, end, (to - e.StartUtc).TotalSeconds, FaultSourceText.Plain(e.Source),
                e.Detail + (end is null ? " (still going on at the end of the report)" : ""), d)));
        }
        foreach (var g in d.Gaps)
            rows.Add((g.StartUtc, Row("not_monitored", g.StartUtc, g.EndUtc, g.Length.TotalSeconds, "", g.Reason, d)));
        // Events and gaps are merged by start time. OrderBy is stable, so at equal starts events
        // stay ahead of gaps.
        foreach (var row in rows.OrderBy(r => r.Start))
            sb.Append(row.Line).Append("\r\n");
        return sb.ToString();
    }

    public static void Write(ReportData d, string path) =>
        File.WriteAllText(path, Build(d), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

    private static string Row(string type, DateTime startUtc, DateTime? endUtc, double seconds, string source, string detail, ReportData d)
    {
        string[] cells =
        {
            Cell(type),
            Cell(Local(d, startUtc)),
            Cell(endUtc is { } en ? Local(d, en) : ""),
            Cell(Utc(startUtc)),
            Cell(endUtc is { } end ? Utc(end) : ""),
            Math.Round(seconds).ToString("0", CultureInfo.InvariantCulture),
            Cell(source),
            Cell(detail),
        };
        return string.Join(",", cells);
    }

    private static string Local(ReportData d, DateTime utc) => d.Local(utc).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    private static string Utc(DateTime utc) => utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// RFC 4180 quoting, plus CSV-injection defence: a cell that Excel would treat as a formula (starts
    /// with =, +, @ or -) gets a leading apostrophe so it is stored as text.
    /// </summary>
    public static string Cell(string? value)
    {
        var s = value ?? "";
        if (s.Length > 0 && s[0] is '=' or '+' or '@' or '-')
        {
            // a negative number ("-12") is legitimately a number; only block '-' when it is not digits
            if (s[0] != '-' || s.Length == 1 || !char.IsDigit(s[1]))
                s = "'" + s;
        }
        // Quote only when needed, doubling embedded quotes: a"b becomes "a""b".
        return s.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }
}
