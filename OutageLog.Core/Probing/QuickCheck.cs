/*
 * Runs one probe round with the web request forced, classifies it against the given slow
 * threshold, and turns the measured facts into labelled display lines and a one-sentence summary.
 * Nothing here records the result; the classifier's state and source are returned alongside the
 * text.
 */
namespace OutageLog.Core.Probing;

/// <summary>The result of a one-off check: one line per check, the classified state and a summary. It is not logged.</summary>
public sealed record QuickCheckResult(
    IReadOnlyList<(string Label, string Value)> Lines,
    RoundState State,
    FaultSource Source,
    string Summary);

public static class QuickCheck
{
    public static async Task<QuickCheckResult> RunAsync(
        IRoundProbe probe, int slowRttMs, CancellationToken ct)
    {
        // forceWeb asks the probe for the web request even on a round where it would normally skip
        // it.
        var input = await probe.MeasureAsync(DateTime.UtcNow, forceWeb: true, ct)
            .ConfigureAwait(false);
        var r = Classifier.Classify(input, new ClassifierOptions { SlowRttMs = slowRttMs });

        var lines = new List<(string, string)>
        {
            ("Network adapter", input.HasLink ? $"{input.AdapterName} (router {input.GatewayAddress})" : "No connection to a network"),
            ("Router (your Wi-Fi / cable)", input.Gateway is { Ok: true } g ? $"{g.RttMs} ms" : "no answer (or the router does not answer ping)"),
        };
        foreach (var p in input.Internet)
            lines.Add(($"Ping {p.Target}", p.Ok ? $"{p.RttMs} ms" : "no answer"));
        // A null DnsOk means no lookup ran, for example with no link or no DNS server, and is
        // shown as "not asked".
        lines.Add(("Name lookup (DNS)", input.DnsOk switch { true => $"{input.DnsMs} ms", false => "no answer", _ => "not asked" }));
        lines.Add(("Web request", input.HttpOk switch { true => $"{input.HttpMs} ms", false => "no answer", _ => "not asked" }));

        // TrimEnd drops the trailing space when Note is empty, so "Online, but slow. " becomes
        // "Online, but slow.".
        var summary = r.State switch
        {
            RoundState.Online => "Online: every check answered normally.",
            RoundState.Slow   => ("Online, but slow. " + r.Note).TrimEnd(),
            _                 => ("Down. Most likely place: " + FaultSourceText.Plain(r.Source) + ". " + r.Note).TrimEnd(),
        };
        return new QuickCheckResult(lines, r.State, r.Source, summary + " (This check was not logged.)");
    }
}
