/*
 * Seeds a two-hour log in a temporary database and checks what ReportBuilder.Build computes from
 * it, then checks that PdfReport and CsvReport turn that data into files. xUnit creates a new
 * instance per test, so every test starts from the same minutes, events and gap. Build fixes every
 * input, including the clock, so the numbers do not depend on when the test runs. Dispose closes
 * the store first, then the folder.
 */
using OutageLog.Core.Config;
using OutageLog.Core.Detection;
using OutageLog.Core.Probing;
using OutageLog.Core.Reporting;
using OutageLog.Core.Storage;

namespace OutageLog.Tests;

/// <summary>The report files, built behind the plan gate on a log with outages, slowdowns and a gap.</summary>
public sealed class ReportTests : IDisposable
{
    readonly DataFolder _data = new();
    readonly OutageStore _store;
    static readonly DateTime From = new(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc);

    public ReportTests()
    {
        _store = OutageStore.OpenReadWrite(_data.File("outagelog.db"));
        // Two hours with a 20-minute gap, a 10-minute outage, a 5-minute outage still open at the end, and a slowdown.
        for (var m = 0; m < 120; m++)
            if (m is < 60 or >= 80) _store.SaveMinute(new MinuteStat { MinuteUtc = From.AddMinutes(m), Rounds = 12, RttSamples = 12, SumRttMs = 12 * 30, MaxRttMs = 45 });
        // The detail starts with =, so the CSV test can check that such a cell gets a leading
        // apostrophe.
        _store.InsertEvent(new EventRecord { Kind = EventKind.Outage, StartUtc = From.AddMinutes(10), EndUtc = From.AddMinutes(20), Source = FaultSource.Provider, Detail = "=cmd|' /C calc'!A0" });
        // There is no EndUtc, so this outage is still open and the report has to end it at the
        // report's own end.
        _store.InsertEvent(new EventRecord { Kind = EventKind.Outage, StartUtc = From.AddMinutes(115), Source = FaultSource.Local });
        _store.InsertEvent(new EventRecord { Kind = EventKind.Slowdown, StartUtc = From.AddMinutes(30), EndUtc = From.AddMinutes(36), Source = FaultSource.Provider, WorstRttMs = 800, Detail = "slow, \"very\"" });
        _store.AddGap(new GapRecord(From.AddMinutes(60), From.AddMinutes(80), "asleep"));
    }

    public void Dispose()
    {
        _store.Dispose();
        _data.Dispose();
    }

    /// <summary>
    /// nowUtc is two hours after From, inside the four-hour range, so the report's end is cut back
    /// to now.
    /// </summary>
    ReportData Build() => ReportBuilder.Build(_store, From, From.AddHours(4), new ReportProfile { CustomerName = "A. Customer", CompanyName = "Fixit Ltd" },
        new AppSettings(), TimeZoneInfo.Utc, branded: true, version: "9.9.9", nowUtc: From.AddHours(2));

    [Fact]
    public void The_numbers_count_outages_slowdowns_and_the_gap()
    {
        var d = Build();
        Assert.Equal(From.AddHours(2), d.ToUtc);
        Assert.Equal(2, d.OutageCount);
        // The open outage counts from minute 115 to the report's end at minute 120, so the total
        // is 600 + 300 seconds.
        Assert.Equal(15 * 60, d.DownSeconds);
        Assert.Equal(10 * 60, d.LongestOutageSeconds);
        Assert.Equal(1, d.SlowdownCount);
        Assert.Equal(20 * 60, d.GapSeconds);
        // Worked: 120 reported minutes minus the 20-minute gap leaves 100 monitored minutes, and
        // 10 + 5 minutes down gives 85 %.
        Assert.Equal(85, d.AvailabilityPercent!.Value, 6);
        Assert.Equal(30, d.AvgRttMs);
        Assert.Equal(FaultSource.Provider, d.OutageSources[0].Source);
        Assert.Equal(2, d.Days.Single().Outages);
    }

    [Fact]
    public void The_pdf_renders()
    {
        var path = _data.File("report.pdf");
        PdfReport.Write(Build(), path);
        var bytes = File.ReadAllBytes(path);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        // The length threshold only shows that real content was written.
        Assert.True(bytes.Length > 2000);
    }

    [Fact]
    public void The_csv_has_a_row_per_event_and_gap_in_time_order_with_safe_cells()
    {
        // Here now lies beyond the range, so the report runs the full four hours and the outage
        // opened at minute 115 is still open at its end.
        var d = ReportBuilder.Build(_store, From, From.AddHours(4), new ReportProfile(), new AppSettings(), TimeZoneInfo.Utc, nowUtc: From.AddHours(5));
        var lines = CsvReport.Build(d).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(CsvReport.Header, lines[0]);
        // Rows are sorted by start: minutes 10, 30, 60 and 115.
        Assert.Equal(new[] { "outage", "slowdown", "not_monitored", "outage" }, lines.Skip(1).Select(l => l.Split(',')[0]));
        // Times appear twice, as local time (UTC here) and as ISO UTC. Then come the length in
        // seconds, the source text, and the detail, whose leading = gets an apostrophe.
        Assert.Equal("outage,2026-03-02 00:10:00,2026-03-02 00:20:00,2026-03-02T00:10:00Z,2026-03-02T00:20:00Z,600,Your internet provider,'=cmd|' /C calc'!A0", lines[1]);
        // Embedded quotes are doubled, and the whole cell is quoted because it holds a comma.
        Assert.EndsWith(",\"slow, \"\"very\"\"\"", lines[2]);
        Assert.StartsWith("not_monitored,2026-03-02 01:00:00,2026-03-02 01:20:00,", lines[3]);
        Assert.Contains(",,", lines[4]); // still open: no end cells
        Assert.Contains("(still going on at the end of the report)", lines[4]);
        CsvReport.Write(d, _data.File("r.csv"));
        // Write starts the file with the UTF-8 byte order mark, so spreadsheet programs read the
        // text as UTF-8.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(_data.File("r.csv")).Take(3));
    }

    [Theory]
    [InlineData("-12", "-12")]
    [InlineData("-x", "'-x")]
    [InlineData("@SUM(A1)", "'@SUM(A1)")]
    [InlineData("a\nb", "\"a\nb\"")]
    [InlineData(null, "")]
    public void Csv_cells_are_quoted_and_formula_safe(string? value, string expected) => Assert.Equal(expected, CsvReport.Cell(value));
}
