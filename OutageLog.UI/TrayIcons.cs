/*
 * Draws four 16×16 coloured-dot tray icons once, when the type initializes, and maps a state
 * string to one of them. Matching is exact and case-sensitive, so any other string, including
 * null, gets the grey icon.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace OutageLog.UI;

/// <summary>The runtime-drawn tray icons: a green/amber/red dot plus a neutral grey one.</summary>
internal static class TrayIcons
{
    public static readonly Icon Online  = Make(Color.FromArgb(34, 170, 84));
    public static readonly Icon Slow    = Make(Color.FromArgb(240, 170, 20));
    public static readonly Icon Down    = Make(Color.FromArgb(210, 50, 50));
    public static readonly Icon Unknown = Make(Color.FromArgb(140, 140, 140));

    public static Icon For(string state) => state switch
    {
        "Online" => Online,
        "Slow"   => Slow,
        "Down"   => Down,
        _        => Unknown,
    };

    /// <summary>
    /// Fills a 13-pixel circle at (1,1) and outlines it with a 1.5-pixel, mostly opaque white pen.
    /// </summary>
    private static Icon Make(Color color)
    {
        using Bitmap bmp = new(16, 16);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using SolidBrush brush = new(color);
            using Pen border = new(Color.FromArgb(230, 255, 255, 255), 1.5f);
            g.FillEllipse(brush, 1, 1, 13, 13);
            g.DrawEllipse(border, 1.5f, 1.5f, 12f, 12f);
        }
        // `GetHicon` creates an unmanaged handle that `FromHandle` does not own; the clone holds
        // its own copy, so the original can be destroyed in `finally` without leaking a GDI
        // handle.
        IntPtr hicon = bmp.GetHicon();
        try { return (Icon)Icon.FromHandle(hicon).Clone(); }
        finally { DestroyIcon(hicon); }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr handle);
}
