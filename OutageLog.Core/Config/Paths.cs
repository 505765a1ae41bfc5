namespace OutageLog.Core.Config;

public static class Paths
{
    public static string Root
    {
        get
        {
            // Read on every access, so the variable redirects every path below, including the
            // status, credential and database files.
            string? overridden = Environment.GetEnvironmentVariable("OUTAGELOG_DATA");
            if (!string.IsNullOrEmpty(overridden)) return overridden;
            // A machine-wide folder, unlike UserProfileFile, which is per user.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OutageLog");
        }
    }

    public static string SettingsFile => Path.Combine(Root, "settings.json");

    /// <summary>DPAPI (machine scope) blob holding packed secrets, e.g. SMTP and Microsoft 365.</summary>
    public static string CredentialFile => Path.Combine(Root, "credentials.dat");
    public static string LogDir => Path.Combine(Root, "Logs");
    public static string DatabaseFile => Path.Combine(Root, "outagelog.db");
    public static string StatusFile => Path.Combine(Root, "status.json");
    public static string LicenseDir => Path.Combine(Root, "License");
    public static string LicenseFile => Path.Combine(LicenseDir, "license.dat");

    /// <summary>
    /// Client name and signer for the PDF letterhead. Per-user rather than ProgramData: different
    /// technicians work on different sites and each must keep their own values.
    /// </summary>
    public static string UserProfileFile
    {
        get
        {
            // Separate from OUTAGELOG_DATA; setting one doesn't move the other.
            string? overridden = Environment.GetEnvironmentVariable("OUTAGELOG_USERDATA");
            string dir = !string.IsNullOrEmpty(overridden)
                ? overridden
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OutageLog");
            return Path.Combine(dir, "report.json");
        }
    }

    public static void EnsureAll()
    {
        // Creates the machine folders only. The UserProfileFile folder is not created here.
        foreach (string dir in new[] { Root, LogDir, LicenseDir })
            Directory.CreateDirectory(dir);
    }
}
