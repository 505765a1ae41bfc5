// STAND-IN for the maker's WinForms kit (SGU.Tools.WinFormsKit), which no package registry serves: only what
// OutageLog calls. OutageLog asks for the system's default theme, so the forms keep the system's colours.
namespace SGU.Tools.WinFormsKit;

public enum ThemeChoice
{
    SystemDefault,
}

public static class UiSettingsStore
{
    /// <summary>The per-user file that holds an application's window choices.</summary>
    public static string PathFor(string app) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), app, "ui.json");
}

public static class ThemeManager
{
    /// <summary>Applies the theme; SystemDefault leaves every form in the system's colours.</summary>
    public static void Initialize(string path, ThemeChoice theme)
    {
    }
}
