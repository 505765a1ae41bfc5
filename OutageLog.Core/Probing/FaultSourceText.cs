namespace OutageLog.Core.Probing;

/// <summary>
/// Plain-language labels for where a fault lies: the local PC, the provider's network, the name lookup.
/// </summary>
public static class FaultSourceText
{
    /// <summary>
    /// Any FaultSource value not listed here, including one cast from an integer, yields an empty
    /// string instead of throwing, so the report shows a blank label. Keep this switch and Reason
    /// covering the same sources.
    /// </summary>
    public static string Plain(FaultSource s) => s switch
    {
        FaultSource.Local => "Your Wi-Fi, router or cable",
        FaultSource.Provider => "Your internet provider",
        FaultSource.Dns => "Name lookup (DNS)",
        FaultSource.Unknown => "Could not tell",
        _ => "",
    };

    /// One sentence for each source, so the report can show the reasoning.
    public static string Reason(FaultSource s) => s switch
    {
        FaultSource.Local => "This PC had no working link to its router (or the router stopped answering), so the problem is between this PC and the router.",
        FaultSource.Provider => "The router answered but nothing on the internet did, so the problem is beyond the router: the provider's line or network.",
        FaultSource.Dns => "Internet addresses answered, but names could not be looked up through this PC's DNS server.",
        FaultSource.Unknown => "The internet did not answer and the router never answers ping, so the place of the problem cannot be told.",
        _ => "",
    };
}
