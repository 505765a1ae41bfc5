using SOLMEVIO.Tools;

namespace OutageLog.Core.Licensing;

/// <summary>What the installed licence entitles, reduced to the things the app levers on.</summary>
/// <remarks>
/// The tier is the gate: Free means Free, Trial means everything, and any other tier hands its licence's features through.
/// Under that gate, the project's feature switches decide.
/// </remarks>
/// <param name="Name">What the screen says: "Home", "Business", "Trial" or "Free".</param>
/// <param name="HistoryDays">How far back the log reaches; <see langword="null"/> means it is kept for ever.</param>
/// <param name="Reports">Whether daily, weekly and monthly reports can be sent.</param>
/// <param name="Branding">Whether the report can carry the owner's own name, logo and colours.</param>
/// <param name="Alerts">Whether e-mail alarms can be sent.</param>
/// <param name="CustomTargets">Whether the places that get pinged can be changed.</param>
public sealed record Plan(string Name, int? HistoryDays, bool Reports, bool Branding, bool Alerts, bool CustomTargets)
{
    /// <summary>Free: a week of history and nothing else.</summary>
    public static Plan Free { get; } = new("Free", PlanPolicy.FreeHistoryDays, false, false, false, false);

    /// <summary>A plan with every feature, for a trial.</summary>
    public static Plan Everything(string name) => new(name, null, true, true, true, true);
}

/// <summary>Turns the installed licence into a <see cref="Plan"/>: first what tier, then which features that tier has.</summary>
public static class PlanPolicy
{
    /// <summary>The licence project's name for the history window, in days. Absent or "unlimited" means kept for ever.</summary>
    public const string HistoryFeature = "historyDays";

    /// <summary>The licence project's switch for the reports.</summary>
    public const string ReportsFeature = "reports";

    /// <summary>The licence project's switch for the reports' name, logo and colours.</summary>
    public const string BrandingFeature = "branding";

    /// <summary>The licence project's switch for the e-mail alarms.</summary>
    public const string AlertsFeature = "alerts";

    /// <summary>The licence project's switch for choosing the places that get pinged.</summary>
    public const string TargetsFeature = "customTargets";

    /// <summary>Free's day count.</summary>
    public const int FreeHistoryDays = 7;

    /// <summary>The plan a tier and its features give, with <paramref name="feature"/> reading a project's value (<see langword="null"/> when absent).</summary>
    public static Plan For(AppLicenseTier tier, Func<string, string?> feature)
    {
        // The tier decides before any feature is read. Free and Trial ignore the licence's
        // switches entirely, so a feature set on a Free licence changes nothing.
        switch (tier)
        {
            case AppLicenseTier.Free:
                return Plan.Free;
            case AppLicenseTier.Trial:
                return Plan.Everything("Trial");
            default:
                // An absent switch counts as on, so an old signed licence keeps working as it does.
                var reports = Flag(feature(ReportsFeature), Plan.Free.Reports);
                var branding = Flag(feature(BrandingFeature), Plan.Free.Branding);
                var alerts = Flag(feature(AlertsFeature), Plan.Free.Alerts);
                var targets = Flag(feature(TargetsFeature), Plan.Free.CustomTargets);
                var days = Days(feature(HistoryFeature));
                // The name depends only on branding and alerts: both on gives "Business", anything
                // else gives "Home", whatever reports, targets or days say.
                return new Plan(branding & alerts ? "Business" : "Home", days, reports, branding, alerts, targets);
        }
    }

    /// <summary>A switch from the licence: "true" or "false" either way, absent counts as on, unreadable keeps <paramref name="freeValue"/>.</summary>
    public static bool Flag(string? value, bool freeValue)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }
        if (value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (value.Trim().Equals("false", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Anything other than a blank, "true" or "false" (for example "yes" or "1") is not taken
        // as on and gets Free's value.
        return freeValue;
    }

    /// <summary>A day count from the licence: absent or "unlimited" keeps it for ever, anything that is not a positive number gives Free's week.</summary>
    public static int? Days(string? value)
    {
        // Prune reads null as "delete nothing", so a blank day count keeps the whole log.
        if (string.IsNullOrWhiteSpace(value) || value.Trim().Equals("unlimited", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // "30" gives 30, while "0", "-5", "abc" and "2.5" all give 7. int.TryParse's default style
        // accepts surrounding spaces.
        return int.TryParse(value, out var days) && days > 0 ? days : FreeHistoryDays;
    }

    /// <summary>The plan the app is running on now, from whatever verified licence is installed.</summary>
    public static Plan Current() => For(AppLicense.Core.Tier, name => LicenseManager.GetFeature(name));
}
