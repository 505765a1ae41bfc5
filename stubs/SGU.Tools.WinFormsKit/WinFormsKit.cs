// STAND-IN for the maker's WinForms kit (SGU.Tools.WinFormsKit), which no package registry serves: only what
// OutageLog calls. The window's own choices live in a per-user JSON file; the theme chosen there is applied to
// every form the program opens. SystemDefault keeps the system's colours.
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace SGU.Tools.WinFormsKit;

public enum ThemeChoice
{
    SystemDefault,
    Light,
    Dark,
}

public static class UiSettingsStore
{
    /// <summary>The per-user file that holds an application's window choices, e.g. {"Theme": "Dark"}.</summary>
    public static string PathFor(string app) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), app, "ui.json");
}

public static class ThemeManager
{
    static readonly HashSet<Form> Themed = new();

    public static ThemeChoice Current { get; private set; } = ThemeChoice.SystemDefault;

    /// <summary>Reads the theme chosen in <paramref name="path"/> (the fallback when there is none or it can't be read) and applies it.</summary>
    public static void Initialize(string path, ThemeChoice fallback)
    {
        Current = fallback;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty("Theme", out var t) && Enum.TryParse(t.GetString(), true, out ThemeChoice chosen))
                Current = chosen;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { }
        if (Current != ThemeChoice.SystemDefault) Application.Idle += (_, _) => ApplyToOpenForms();
    }

    static void ApplyToOpenForms()
    {
        foreach (Form f in Application.OpenForms)
            if (Themed.Add(f))
            {
                f.FormClosed += (_, _) => Themed.Remove(f);
                Paint(f, Current == ThemeChoice.Dark ? Color.FromArgb(32, 32, 32) : Color.White, Current == ThemeChoice.Dark ? Color.Gainsboro : Color.Black);
            }
    }

    static void Paint(Control c, Color back, Color fore)
    {
        c.BackColor = back;
        c.ForeColor = fore;
        foreach (Control child in c.Controls) Paint(child, back, fore);
    }
}
