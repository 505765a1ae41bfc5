// STAND-IN for the maker's shared licensing library (SOLMEVIO.Tools), which no package registry serves.
// Only the members OutageLog calls. A license file is accepted only when its signature checks against the
// pinned public key its key id names, its product matches and it has not expired; anything else is Free.
// The licence server is not rebuilt: activation and trials always refuse, and revalidation runs the local
// check again. The file format is this stand-in's own: JSON {"keyId", "payload" (base64 of the license
// JSON), "signature" (base64 ECDSA P-256 / SHA-256 over the payload bytes, r and s side by side)}, checked
// with BouncyCastle on both targets.
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace SOLMEVIO.Tools;

public enum AppLicenseTier
{
    Free,
    Trial,
    Licensed,
}

public enum LicenseStatus
{
    None,
    Valid,
    Invalid,
    Expired,
}

public sealed class AppLicenseOptions
{
    public string ProductKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PurchaseUrl { get; set; } = "";
    public string PrivacyUrl { get; set; } = "";
    public string SupportUrl { get; set; } = "";
    public int TrialDays { get; set; }
    public Dictionary<string, string> PinnedKeys { get; set; } = new();
    public Func<string> LicenseFilePath { get; set; } = () => "";
}

/// <summary>What a verified license file says.</summary>
public sealed class LicenseInfo
{
    public string Product { get; set; } = "";
    public string Tier { get; set; } = "";
    public string Email { get; set; } = "";
    public DateTime ExpiresUtc { get; set; }
    public Dictionary<string, string> Features { get; set; } = new();
}

public sealed class AppLicenseCore
{
    readonly AppLicenseOptions _o;
    LicenseInfo? _license;

    public AppLicenseCore(AppLicenseOptions options) => _o = options;

    public AppLicenseTier Tier { get; private set; } = AppLicenseTier.Free;
    public LicenseStatus Status { get; private set; } = LicenseStatus.None;
    public event EventHandler? LicenseChanged;

    /// <summary>Reads the installed license file; the tier is Free unless it verifies.</summary>
    public void Initialize()
    {
        var path = _o.LicenseFilePath();
        var (status, license, _) = File.Exists(path) ? Verify(path) : (LicenseStatus.None, null, "");
        Status = status;
        _license = license;
        Tier = license is null ? AppLicenseTier.Free
            : license.Tier.Equals("trial", StringComparison.OrdinalIgnoreCase) ? AppLicenseTier.Trial : AppLicenseTier.Licensed;
        LicenseManager.Current = license;
    }

    /// <summary>No licence server: the installed file is checked again, so an end date that passed counts.</summary>
    public Task RevalidateIfDueAsync()
    {
        Initialize();
        return Task.CompletedTask;
    }

    public Task<(bool Ok, string Message)> ActivateAsync(string licenseKey, string email, Action<string>? progress = null) =>
        Task.FromResult((false, "The license server could not be reached, so the key was not activated."));

    public Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string>? progress = null) =>
        Task.FromResult(IsValidEmail(email)
            ? (false, "The license server could not be reached, so the trial was not started.")
            : (false, "Enter a valid email address."));

    public Task<(bool Ok, string Message)> ImportLicenseFileAsync(string path)
    {
        if (!File.Exists(path)) return Task.FromResult((false, "The file does not exist."));
        var (_, license, why) = Verify(path);
        if (license is null) return Task.FromResult((false, why));
        var target = _o.LicenseFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(path, target, overwrite: true);
        Initialize();
        LicenseChanged?.Invoke(this, EventArgs.Empty);
        return Task.FromResult((true, "The license was imported."));
    }

    public static bool IsValidEmail(string? email)
    {
        var e = email?.Trim() ?? "";
        var at = e.IndexOf('@');
        return at > 0 && at == e.LastIndexOf('@') && e.IndexOf('.', at) > at + 1 && !e.EndsWith(".") && !e.Any(char.IsWhiteSpace);
    }

    public string StatusText() => _license is { } l
        ? $"{_o.DisplayName} {Tier} license for {l.Email}, valid until {l.ExpiresUtc:yyyy-MM-dd}."
        : Status switch
        {
            LicenseStatus.Expired => $"{_o.DisplayName}: the license has expired. Free plan.",
            LicenseStatus.Invalid => $"{_o.DisplayName}: the license file is not valid. Free plan.",
            _ => $"{_o.DisplayName}: no license installed. Free plan.",
        };

    /// <summary>A warning in the last 14 days of a license, else empty.</summary>
    public string ExpiryWarning() =>
        _license is { } l && l.ExpiresUtc - DateTime.UtcNow < TimeSpan.FromDays(14)
            ? $"The license ends on {l.ExpiresUtc:yyyy-MM-dd}."
            : "";

    (LicenseStatus Status, LicenseInfo? License, string Why) Verify(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            var keyId = root.GetProperty("keyId").GetString() ?? "";
            var payload = Convert.FromBase64String(root.GetProperty("payload").GetString() ?? "");
            var signature = Convert.FromBase64String(root.GetProperty("signature").GetString() ?? "");
            if (!_o.PinnedKeys.TryGetValue(keyId, out var pem))
                return (LicenseStatus.Invalid, null, "The license file is signed with an unknown key.");
            if (!SignatureValid(pem, payload, signature))
                return (LicenseStatus.Invalid, null, "The license file's signature does not match.");
            var license = JsonSerializer.Deserialize<LicenseInfo>(payload, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            if (!string.Equals(license.Product, _o.ProductKey, StringComparison.OrdinalIgnoreCase))
                return (LicenseStatus.Invalid, null, "The license file is for another product.");
            if (license.ExpiresUtc <= DateTime.UtcNow)
                return (LicenseStatus.Expired, null, "The license has expired.");
            return (LicenseStatus.Valid, license, "");
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return (LicenseStatus.Invalid, null, "The file is not a license file.");
        }
    }

    static bool SignatureValid(string pem, byte[] payload, byte[] signature)
    {
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(false, (AsymmetricKeyParameter)new PemReader(new StringReader(pem)).ReadObject());
        signer.BlockUpdate(payload, 0, payload.Length);
        return signer.VerifySignature(signature);
    }
}

/// <summary>The features of the verified license.</summary>
public static class LicenseManager
{
    internal static LicenseInfo? Current { get; set; }

    /// <summary>The license's value for a feature, or null when absent or when no license is installed.</summary>
    public static string? GetFeature(string name) =>
        Current is { } l && l.Features.TryGetValue(name, out var v) ? v : null;
}
