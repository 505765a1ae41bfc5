/*
 * Turns an already-computed ReportData into a PDF file. Build assembles the MigraDoc document tree
 * top to bottom: letterhead, title, period, identity lines, summary table, outage-place table,
 * method bullets, limits text and optional notes, then a page break and the detail tables for
 * events, gaps and days. Write must set up fonts before rendering, so it calls EnsureFonts first,
 * then Build, then renders and saves the result. The only shared state is the _fontsConfigured
 * flag, which is read and set under the FontGate lock so concurrent callers configure fonts once.
 * The small helpers at the end give headings, bullets and tables a common look.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using OutageLog.Core.Detection;
using OutageLog.Core.Probing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;

namespace OutageLog.Core.Reporting;

/// <summary>
/// Writes a business-ready PDF report from already-computed data.
/// </summary>
public static class PdfReport
{
    /// <summary>
    /// Once set, EnsureFonts returns at once, so the resolver is assigned at most once per process.
    /// </summary>
    private static bool _fontsConfigured;

    /// <summary>
    /// Lets PdfSharpCore find the installed fonts. The setting can only be
    /// made before the first font access, so this runs before the first Write.
    /// </summary>
    public static void EnsureFonts()
    {
        lock (FontGate)
        {
            if (_fontsConfigured) return;
            try
            {
                GlobalFontSettings.FontResolver = new FontResolver();
            }
            catch (InvalidOperationException)
            {
                // Fonts were already resolved by an earlier caller; the
                // existing setup is kept.
            }

            // Set even when the assignment threw, so later calls do not retry a setting that can
            // no longer change.
            _fontsConfigured = true;
        }
    }

    /// <summary>
    /// The renderer lays out the whole tree before Save writes the finished PDF to path.
    /// </summary>
    public static void Write(ReportData d, string path)
    {
        EnsureFonts();
        var document = Build(d);
        var renderer = new PdfDocumentRenderer { Document = document };
        renderer.RenderDocument();
        renderer.PdfDocument.Save(path);
    }

    /// <summary>
    /// The document tree, before it is rendered.
    /// </summary>
    public static Document Build(ReportData d)
    {
        var document = new Document();
        document.Info.Title = "Internet connection report";
        // An empty customer name falls back to "OutageLog" as the PDF author.
        document.Info.Author = d.Profile.CustomerName.Length > 0 ? d.Profile.CustomerName : "OutageLog";

        var normal = document.Styles["Normal"]!;
        normal.Font.Name = "Arial";
        normal.Font.Size = 10;
        normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(4);

        var section = document.AddSection();
        var setup = section.PageSetup;
        setup.PageFormat = PageFormat.A4;
        setup.LeftMargin = setup.RightMargin = Unit.FromCentimeter(2);
        setup.TopMargin = Unit.FromCentimeter(1.8);
        setup.BottomMargin = Unit.FromCentimeter(2);

        // The footer repeats on every page; the two fields are filled at render time, giving text
        // such as "Page 2 of 5".
        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Font.Size = 8;
        footer.Format.Font.Color = Colors.Gray;
        footer.AddText(FooterText(d) + "   Page ");
        footer.AddPageField();
        footer.AddText(" of ");
        footer.AddNumPagesField();

        AddLetterhead(section, d);

        var title = section.AddParagraph("Internet connection report");
        title.Format.Font.Size = 20;
        title.Format.Font.Bold = true;
        title.Format.SpaceBefore = Unit.FromPoint(6);
        title.Format.SpaceAfter = Unit.FromPoint(2);

        // Both ends are shown in d.Zone, but the zone label is taken from the period start only.
        var span = section.AddParagraph(
            $"Period: {Stamp(d, d.FromUtc)} to {Stamp(d, d.ToUtc)} ({d.ZoneName})");
        span.Format.Font.Size = 11;

        // Empty profile fields are left out; the computer line is always present.
        var identity = new List<string>();
        if (d.Profile.CustomerName.Length > 0) identity.Add("Customer: " + d.Profile.CustomerName);
        if (d.Profile.ProviderName.Length > 0) identity.Add("Internet provider: " + d.Profile.ProviderName);
        if (d.Profile.AccountNumber.Length > 0) identity.Add("Account or ticket number: " + d.Profile.AccountNumber);
        identity.Add("Measured from the computer: " + d.ComputerName);
        foreach (var line in identity) section.AddParagraph(line);

        Heading(section, "Summary");
        // Every table's widths add up to 17 cm, the A4 width of 21 cm less the two 2 cm side
        // margins.
        var summary = NewTable(section, 8.2, 8.8);
        Row2(summary, "Time monitored", ReportBuilder.Duration(d.MonitoredSeconds));
        // A null percentage means too little data; otherwise two decimals in invariant culture, so
        // 99.5 prints as "99.50 %".
        Row2(summary, "Time the connection was up",
            d.AvailabilityPercent is { } pct
                ? pct.ToString("0.00", CultureInfo.InvariantCulture) + " % of the time monitored"
                : "Not enough data yet");
        Row2(summary, "Outages (no internet)", d.OutageCount.ToString(CultureInfo.InvariantCulture));
        Row2(summary, "Total time without internet", ReportBuilder.Duration(d.DownSeconds));
        // With no outages the row reads "None" instead of a zero length.
        Row2(summary, "Longest outage",
            d.OutageCount > 0 ? ReportBuilder.Duration(d.LongestOutageSeconds) : "None");
        Row2(summary, "Slowdowns",
            $"{d.SlowdownCount} ({ReportBuilder.Duration(d.SlowdownSeconds)} in total)");
        // The average is rounded to whole milliseconds, so 23.6 shows as "24 ms".
        Row2(summary, "Average delay (ping)",
            d.AvgRttMs is { } rtt
                ? $"{rtt.ToString("0", CultureInfo.InvariantCulture)} ms (worst {d.MaxRttMs} ms)"
                : "No data");
        Row2(summary, "Time not monitored",
            d.GapSeconds > 0
                ? ReportBuilder.Duration(d.GapSeconds)
                  + " (computer off, asleep, or OutageLog not running; not counted as up or down)"
                : "None");

        Heading(section, "Where the outages most likely were");
        if (d.OutageSources.Count == 0)
        {
            section.AddParagraph("No outages were recorded in this period.");
        }
        else
        {
            // One row per source in the order given, with Short adding a plain explanation.
            var sources = NewTable(section, 6.5, 2.0, 3.5, 5.0);
            Header(sources, "Most likely place", "Outages", "Total time", "What it means");
            foreach (var s in d.OutageSources)
                Cells(sources, FaultSourceText.Plain(s.Source),
                    s.Count.ToString(CultureInfo.InvariantCulture),
                    ReportBuilder.Duration(s.Seconds), Short(s.Source));
        }

        Heading(section, "How this was measured");
        foreach (var line in d.Method) Bullet(section, line);
        Heading(section, "Limits of this report");
        section.AddParagraph(
            "This report lists what one computer measured. It cannot show by itself what " +
            "happened inside the provider's network, and it does not state or claim any credit, " +
            "refund or breach of any agreement. Times are shown in the time zone named above. A " +
            "time with no measurements is listed as not monitored and is never counted as up or down.");
        if (d.Profile.Notes.Length > 0)
        {
            Heading(section, "Notes");
            section.AddParagraph(d.Profile.Notes);
        }

        // The detail list always starts on a new page, after the summary.
        section.AddPageBreak();
        Heading(section, "Detail list: every outage and slowdown");
        // OrderBy returns a sorted copy, so d.Events keeps its own order.
        var events = d.Events.OrderBy(e => e.StartUtc).ToList();
        if (events.Count == 0)
        {
            section.AddParagraph("Nothing was recorded in this period.");
        }
        else
        {
            var detail = NewTable(section, 3.4, 3.4, 2.1, 2.1, 6.0);
            Header(detail, "Start", "End", "Length", "What", "Likely place / note");
            foreach (var e in events)
            {
                // An event with no end is measured to the end of the period: a start at 10:00 with
                // ToUtc at 12:30 gives a length of 9000 seconds, shown as "still going on".
                var end = e.EndUtc ?? d.ToUtc;
                // The worst ping is added only for slowdowns that carry a value.
                Cells(detail,
                    Stamp(d, e.StartUtc),
                    e.EndUtc is { } endTime ? Stamp(d, endTime) : "still going on",
                    ReportBuilder.Duration((end - e.StartUtc).TotalSeconds),
                    e.Kind == EventKind.Outage ? "Outage" : "Slowdown",
                    FaultSourceText.Plain(e.Source)
                    + (e.Kind == EventKind.Slowdown && e.WorstRttMs is { } w ? $" (worst ping {w} ms)" : ""));
            }
        }

        // The gaps table is left out entirely when there are no gaps.
        if (d.Gaps.Count > 0)
        {
            Heading(section, "Times when this computer was not monitored");
            var gaps = NewTable(section, 4.5, 4.5, 3.0, 5.0);
            Header(gaps, "Start", "End", "Length", "Reason");
            foreach (var g in d.Gaps.OrderBy(x => x.StartUtc))
                Cells(gaps, Stamp(d, g.StartUtc), Stamp(d, g.EndUtc),
                    ReportBuilder.Duration(g.Length.TotalSeconds), g.Reason);
        }

        // Day rows are printed in the order held in d.Days.
        if (d.Days.Count > 0)
        {
            Heading(section, "By day");
            var days = NewTable(section, 3.2, 3.0, 3.0, 2.4, 2.4, 3.0);
            Header(days, "Day", "Monitored", "Down", "Outages", "Slowdowns", "Avg ping");
            foreach (var r in d.Days)
                Cells(days, r.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ReportBuilder.Duration(r.MonitoredSeconds),
                    ReportBuilder.Duration(r.DownSeconds),
                    r.Outages.ToString(CultureInfo.InvariantCulture),
                    r.Slowdowns.ToString(CultureInfo.InvariantCulture),
                    r.AvgRttMs is { } avg ? avg.ToString("0", CultureInfo.InvariantCulture) + " ms" : "-");
        }

        return document;
    }

    /// <summary>
    /// A branded report with a company name shows that name; otherwise the footer credits OutageLog
    /// and its version.
    /// </summary>
    private static string FooterText(ReportData d) =>
        d.Branded && d.Profile.CompanyName.Length > 0
            ? d.Profile.CompanyName + "   Created " + Stamp(d, d.GeneratedUtc)
            : "Created with OutageLog " + d.Version + " on " + Stamp(d, d.GeneratedUtc);

    /// <summary>
    /// Any value not listed yields an empty cell.
    /// </summary>
    private static string Short(FaultSource s) => s switch
    {
        FaultSource.Local => "The router did not answer, or there was no link to it.",
        FaultSource.Provider => "The router answered; the internet did not.",
        FaultSource.Dns => "Addresses answered; names could not be looked up.",
        FaultSource.Unknown => "The router never answers ping, so the place could not be told.",
        _ => "",
    };

    /// <summary>
    /// Invariant culture keeps the same separators on any machine; times are shown to the second.
    /// </summary>
    private static string Stamp(ReportData d, DateTime utc) =>
        d.Local(utc).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Does nothing unless branded; the logo is added only when its path is set and the file
    /// exists, and the company name follows.
    /// </summary>
    private static void AddLetterhead(Section section, ReportData d)
    {
        if (!d.Branded) return;
        if (d.Profile.LogoPath.Length > 0 && File.Exists(d.Profile.LogoPath))
        {
            try
            {
                // The image backend is set once and then reused; FromFile needs it in place.
                ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();
                var image = section.AddImage(ImageSource.FromFile(d.Profile.LogoPath));
                image.LockAspectRatio = true;
                // With the aspect ratio locked, fixing the height at 1.6 cm lets the width follow
                // the image's proportions.
                image.Height = Unit.FromCentimeter(1.6);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or NotImplementedException or InvalidOperationException)
            {
                // An unreadable or unsupported logo must not break the report.
            }
        }
        if (d.Profile.CompanyName.Length > 0)
        {
            var company = section.AddParagraph(d.Profile.CompanyName);
            company.Format.Font.Size = 12;
            company.Format.Font.Bold = true;
        }
    }

    private static void Heading(Section section, string text)
    {
        var p = section.AddParagraph(text);
        p.Format.Font.Size = 13;
        p.Format.Font.Bold = true;
        p.Format.SpaceBefore = Unit.FromPoint(10);
        p.Format.SpaceAfter = Unit.FromPoint(4);
        // Keeps a heading on the same page as the paragraph or table after it.
        p.Format.KeepWithNext = true;
    }

    private static void Bullet(Section section, string text)
    {
        // A plain character, not a font character: the report always has a
        // bullet even if the font lacks the usual dot glyph.
        var p = section.AddParagraph("- " + text);
        p.Format.LeftIndent = Unit.FromCentimeter(0.5);
        // A negative first-line indent makes a hanging indent: the dash starts at 0.15 cm and
        // wrapped lines line up at 0.5 cm.
        p.Format.FirstLineIndent = Unit.FromCentimeter(-0.35);
        p.Format.Font.Size = 9;
    }

    /// <summary>
    /// One column is added per width, so callers of Header and Cells must pass no more strings than
    /// widths given here.
    /// </summary>
    private static Table NewTable(Section section, params double[] widthsCm)
    {
        var table = section.AddTable();
        table.Borders.Width = 0.25;
        table.Borders.Color = new Color(170, 170, 170);
        table.Format.Font.Size = 9;
        table.Rows.LeftIndent = 0;
        foreach (var w in widthsCm)
            table.AddColumn(Unit.FromCentimeter(w));
        return table;
    }

    private static void Header(Table table, params string[] cells)
    {
        var row = table.AddRow();
        // A heading row is repeated at the top of each page when the table runs over a page break.
        row.HeadingFormat = true;
        row.Shading.Color = new Color(228, 232, 238);
        row.Format.Font.Bold = true;
        for (var i = 0; i < cells.Length; i++)
            row.Cells[i].AddParagraph(cells[i]);
    }

    private static void Cells(Table table, params string[] cells)
    {
        var row = table.AddRow();
        // Passing fewer strings than columns leaves the trailing cells empty.
        for (var i = 0; i < cells.Length; i++)
            row.Cells[i].AddParagraph(cells[i]);
    }

    /// <summary>
    /// Two-column label/value row: the label cell is bold on a light shading.
    /// </summary>
    private static void Row2(Table table, string label, string value)
    {
        var row = table.AddRow();
        row.Cells[0].AddParagraph(label).Format.Font.Bold = true;
        row.Cells[0].Shading.Color = new Color(244, 246, 249);
        row.Cells[1].AddParagraph(value);
    }

    /// <summary>
    /// Lock object for EnsureFonts; being a static field, it is initialized before any method of
    /// the class runs.
    /// </summary>
    private static readonly object FontGate = new();
}
