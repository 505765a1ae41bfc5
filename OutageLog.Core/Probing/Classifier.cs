/*
 * Turns one probing round's results (internet pings, router ping, DNS and HTTP outcomes, link
 * state) into a state, a likely fault source and a note. Checks run in a fixed order: no link,
 * then no internet answer, then failed name lookup, then slowness or heavy loss. The first check
 * that matches returns. Every result carries the same measured figures through the local Make
 * helper.
 */
namespace OutageLog.Core.Probing;

/// <summary>
/// Pure classification of a probing round into online / slow / down and its likely source.
/// </summary>
public static class Classifier
{
    /// <summary>Classifies one round. Local checks win over network ones.</summary>
    public static RoundResult Classify(RoundInput r, ClassifierOptions? options = null)
    {
        options ??= new ClassifierOptions();
        var pingsTotal = r.Internet.Count;
        var okPings = r.Internet.Where(p => p.RttMs is not null).Select(p => p.RttMs!.Value).OrderBy(x => x).ToList();
        // Median of the successful round-trip times; with an even count it takes the upper middle,
        // so [20, 30, 40, 50] gives index 2, which is 40.
        var internetRtt = okPings.Count > 0 ? okPings[okPings.Count / 2] : (int?)null;
        var gatewayRtt = r.Gateway is { Ok: true, RttMs: { } g } ? g : (int?)null;

        RoundResult Make(RoundState s, FaultSource f, string note) => new(
            r.TimeUtc, s, f, internetRtt, gatewayRtt, r.DnsMs, r.HttpMs, okPings.Count, pingsTotal, r.HasLink, note);

        if (!r.HasLink)
            return Make(RoundState.Down, FaultSource.Local,
                "No network connection: no adapter with an address and a gateway.");

        var gatewayOk = r.Gateway?.Ok == true;

        // A successful web fetch counts as reachability even when every ping failed, so such a
        // round is not down.
        if (okPings.Count == 0 && r.HttpOk != true)
        {
            if (gatewayOk) return Make(RoundState.Down, FaultSource.Provider, "The router answers; no internet address answers.");
            // GatewayEverAnswered separates a router that stopped answering from one that never
            // answers ping at all.
            if (r.GatewayEverAnswered) return Make(RoundState.Down, FaultSource.Local, "The router stopped answering.");
            return Make(RoundState.Down, FaultSource.Unknown, "No internet address answers and the router does not answer ping.");
        }

        if (r.DnsOk == false && r.HttpOk != true)
            return Make(RoundState.Down, FaultSource.Dns, "Internet addresses answer but names cannot be looked up.");

        var lostPings = pingsTotal - okPings.Count;
        // Needs at least 3 pings and at least two thirds lost: 2 of 3 lost gives 6 >= 6, which is
        // true; 1 of 3 lost gives 3 >= 6, which is false.
        var mostlyLost = pingsTotal >= 3 && lostPings * 3 >= pingsTotal * 2;
        // internetRtt can be null here when only HTTP succeeded; the lifted comparison then yields
        // false.
        var slow = internetRtt > options.SlowRttMs;
        if (slow || mostlyLost)
        {
            // && binds tighter than ||, so the source is local if the router stopped answering
            // after having answered, or if its ping exceeds GatewaySlowMs.
            var localProblem = r.Gateway is { Ok: false } && r.GatewayEverAnswered
                || gatewayRtt > options.GatewaySlowMs;
            var note = slow
                ? $"Slow: ping {internetRtt} ms."
                : $"Slow: {lostPings} of {pingsTotal} pings lost.";
            return Make(RoundState.Slow, localProblem ? FaultSource.Local : FaultSource.Provider, note);
        }

        return Make(RoundState.Online, FaultSource.None, "");
    }
}
