internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // This overrides the PerMonitorV2 mode requested just before Initialize is called.
        System.Windows.Forms.Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
