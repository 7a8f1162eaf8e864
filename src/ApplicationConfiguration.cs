/*
 * Enables visual styles, GDI text rendering and per-monitor DPI scaling, and must run before any
 * window exists.
 */
using Velravo;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
