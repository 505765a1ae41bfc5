using System.Net;

namespace OutageLog.Core.Probing;

/// <summary>
/// What this PC believes about its network right now: one active adapter (or none), its router and its
/// DNS server.
/// </summary>
public sealed record NetworkInfo(
    bool HasLink,
    string AdapterName,
    string Kind,
    IPAddress? Gateway,
    IPAddress? DnsServer);
