using OutageLog.Core.Config;

using SOLMEVIO.Tools;


namespace OutageLog.Core.Licensing;

/// <summary>
/// Points the shared licensing at this product: its key, its web pages, and the public half of the
/// signing key its license files must carry. The public key is meant to be visible — a copy of it in
/// this tool does not let anyone make licenses, as only the signing key can.
/// </summary>
public static class AppLicense
{
    /// <summary>
    /// Also used as the display name.
    /// </summary>
    public const string ProductKey = "OutageLog";
    public const string PurchaseUrl = "https://www.toolmaker.example/products_services";
    public const int TrialDays = 7;

    public const string PrivacyUrl = "https://www.toolmaker.example/privacy";
    public const string SupportUrl = "https://helpdesk.example/d/tools";

    /// <summary>
    /// The public keys that license files may be signed with, by key id.
    /// </summary>
    public static Dictionary<string, string> PinnedKeys { get; } =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["0d079fbbcf121a11"] = "-----BEGIN PUBLIC KEY-----" + "\n"
                                 + "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEqEdv5AB93k0XX8uBYlKtW0KOgc3kaFyr"
                                 + "1C0Lb9Ej" + "\n"
                                 + "JcU3QwW93x/9OBFJNdaV5mUu3RCHlz4StyuNoTyh7E3vAg==" + "\n"
                                 + "-----END PUBLIC KEY-----"
        };

    /// <summary>
    /// Static initializers run in the order written, so PinnedKeys is already built here. The path
    /// is passed as a function, so an override set later still applies on each read.
    /// </summary>
    public static AppLicenseCore Core { get; } =
        new(new AppLicenseOptions
        {
            ProductKey = ProductKey,
            DisplayName = ProductKey,
            PurchaseUrl = PurchaseUrl,
            PrivacyUrl = PrivacyUrl,
            SupportUrl = SupportUrl,
            TrialDays = TrialDays,
            PinnedKeys = PinnedKeys,
            LicenseFilePath = () => LicenseFilePath
        });

    public static event Action? LicenseChanged;

    /// <summary>
    /// Runs after the initializers above, so Core exists when the handler is attached. Every change
    /// from Core is forwarded to this event.
    /// </summary>
    static AppLicense()
    {
        Core.LicenseChanged += (_, _) => LicenseChanged?.Invoke();
    }

    /// <summary>Lets the automated test suite put the license file somewhere scratch.</summary>
    public static string? LicenseFilePathOverride { get; set; }

    /// <summary>
    /// A null, empty or whitespace override falls back to the standard license location.
    /// </summary>
    public static string LicenseFilePath =>
        string.IsNullOrWhiteSpace(LicenseFilePathOverride)
            ? Paths.LicenseFile
            : LicenseFilePathOverride;

    public static AppLicenseTier Tier => Core.Tier;
    public static LicenseStatus Status => Core.Status;

    public static void Initialize() => Core.Initialize();

    public static Task RevalidateIfDueAsync() => Core.RevalidateIfDueAsync();

    public static Task<(bool Ok, string Message)> ActivateAsync(string licenseKey, string email, Action<string>? progress = null)
        => Core.ActivateAsync(licenseKey, email, progress);

    public static Task<(bool Ok, string Message)> ImportLicenseFileAsync(string path)
        => Core.ImportLicenseFileAsync(path);

    public static Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string>? progress = null)
        => Core.StartTrialAsync(email, progress);

    public static bool IsValidEmail(string? email) => AppLicenseCore.IsValidEmail(email);

    public static string StatusText() => Core.StatusText();

    public static string ExpiryWarning() => Core.ExpiryWarning();
}
