using System.Windows.Forms;

namespace OutageLog.UI;

/// <summary>The start-up settings that newer .NET generates; .NET Framework has no generator for them.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
