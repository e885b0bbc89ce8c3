using System.Windows.Forms;

// net48 has neither HighDpiMode nor Application.SetHighDpiMode (both came with .NET Core 3.0).
// There the DPI awareness is taken from the app manifest, so the call changes nothing and says so.
internal enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}

internal static class HighDpiModeExtensions
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
